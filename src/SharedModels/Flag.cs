/*
 * Stores a flag's pose as a column-major 4x4 matrix: the translation sits in cells 12 to 14, the
 * 3x3 rotation block in the upper left. Euler angles in degrees are kept separately.
 * UpdateRotation writes the angles into the matrix and CalculateRotation reads them back out. The
 * PosX, PosY and PosZ setters keep WorldPosition in step with the translation cells.
 */
using System;
using System.Numerics;

namespace galsaRen.Models
{
    public class Flag
    {
        /// <summary>
        /// OpenGL matrix.
        /// </summary>
        public float[] Matrix { get; set; } = new float[16];
        public int Index { get; set; }
        public float[] HeadPosition { get; set; } = new float[3];
        public float[] WorldPosition { get; set; } = new float[3];
        public float Scale { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Text { get; set; }

        public float BaseScale;

        // A row of the column-major matrix: its elements stand 4 apart
        Vector3 Row3(int row)
        {
            return new Vector3(
                Matrix[row],
                Matrix[row + 4],
                Matrix[row + 8]
            );
        }

        public float PosX
        {
            set
            {
                WorldPosition[0] = value;
                Matrix[12] = value;
            }

            get => Matrix[12];
        }

        public float PosY
        {
            set
            {
                WorldPosition[1] = value;
                Matrix[13] = value;
            }

            get => Matrix[13];
        }

        public float PosZ
        {
            set
            {
                WorldPosition[2] = value;
                Matrix[14] = value;
            }

            get => Matrix[14];
        }

        /// <summary>
        /// ScaleX, ScaleY and ScaleZ share cells 0, 5 and 10 with the rotation block, so
        /// UpdateRotation overwrites them.
        /// </summary>
        public float ScaleX { set => Matrix[0] = value; get => Matrix[0]; }

        public float ScaleY { set => Matrix[5] = value; get => Matrix[5]; }

        public float ScaleZ { set => Matrix[10] = value; get => Matrix[10]; }

        public float RotX { get; set; }

        public float RotY { get; set; }

        public float RotZ { get; set; }

        /// <summary>
        /// The constants are 180/π and π/180.
        /// </summary>
        float RadToDeg(double angle) => (float)(57.29577951308232 * angle);
        float DegToRad(double angle) => (float)(0.017453292519943295 * angle);

        /// <summary>
        /// Recovers the angles from the rotation block. For the identity matrix, RotX is atan2(-0,
        /// 1) = 0, the cosine term is sqrt(1) = 1, RotY is atan2(0, 1) = 0, and RotZ is atan2(0, 1)
        /// = 0.
        /// </summary>
        public void CalculateRotation()
        {
            var row1 = Row3(0);
            var row2 = Row3(1);
            var row3 = Row3(2);

            RotX = (float)Math.Atan2(-row2.Z, row3.Z);
            float cosyAngle = (float)Math.Sqrt(row1.X * row1.X + row1.Y * row1.Y);
            RotY = (float)Math.Atan2(row1.Z, cosyAngle);
            float sina = (float)Math.Sin(RotX);
            float cosa = (float)Math.Cos(RotX);
            RotZ = (float)Math.Atan2(cosa * row2.X + sina * row3.X, cosa * row2.Y + sina * row3.Y);

            RotX = RadToDeg(RotX);
            RotY = RadToDeg(RotY);
            RotZ = RadToDeg(RotZ);
        }

        public void UpdateRotation()
        {
            // Each angle about its own axis, in the order that CalculateRotation reads them back
            var mat = Matrix4x4.CreateRotationZ(DegToRad(RotZ)) * Matrix4x4.CreateRotationY(DegToRad(RotY)) * Matrix4x4.CreateRotationX(DegToRad(RotX));

            // System.Numerics uses row vectors, so each of its rows is stored as a column of the
            // OpenGL matrix; this transpose keeps the layout column-major.
            Matrix[0] = mat.M11;
            Matrix[1] = mat.M12;
            Matrix[2] = mat.M13;

            Matrix[4] = mat.M21;
            Matrix[5] = mat.M22;
            Matrix[6] = mat.M23;

            Matrix[8] = mat.M31;
            Matrix[9] = mat.M32;
            Matrix[10] = mat.M33;
        }

        public int Model
        {
            get;
            set;
        }
    }
}
