/*
 * Checks LorvoVelMenuParser by writing menus to bytes and reading them back. It tests that every
 * field set on a menu and on its first flag survives the round trip, that over-long text is cut
 * rather than rejected, and that the layer index, flags and magic sit at fixed byte offsets.
 */
using System;
using galsaRen.Converters.Network;
using galsaRen.Models;
using Xunit;

namespace galsaRen.Tests
{
    public class LorvoVelMenuParserTests
    {
        [Fact]
        public void MenuKeepsEveryFieldTheFormatCarries()
        {
            // A whole-second time for the menu and one an hour earlier for the flag, so a mix-up
            // between the two timestamp fields fails the checks.
            var timestamp = new DateTime(2026, 12, 1, 10, 20, 30);
            var flag = new Flag { Index = 0, Text = "Summit", Model = 3, Timestamp = timestamp.AddHours(-1) };
            flag.PosX = 1.5f;
            flag.PosY = -2.5f;
            flag.PosZ = 7f;
            flag.Matrix[15] = 1f;
            // As MenuItem.AddFlag gives a new flag the menu's direction
            (flag.RotX, flag.RotY, flag.RotZ) = (10f, 20f, 30f);
            flag.UpdateRotation();
            var menu = new LorvoVelMenu
            {
                Position = new[] { 1f, 2f, 3f },
                Direction = new[] { 4f, 5f, 6f },
                Scale = 2.5f,
                Speed = 0.75f,
                BaseScale = 100f,
                ApplicationName = "Viewer",
                Laser = true,
                ClipPlane = true,
                AppView = true,
                FlyMode = false,
                LayerIndex = 3,
                ActiveLayer = -1,
                LayerVisible = false,
                Flags = (uint)Flags.Mask,
                Timestamp = timestamp,
            };
            // Only the first slot is filled and Count says one, so the second slot must read back
            // as null.
            menu.FlagContainer.Flags[0] = flag;
            menu.FlagContainer.Count = 1;

            byte[] bytes = LorvoVelMenuParser.ConvertToBytes(menu);
            LorvoVelMenu read = LorvoVelMenuParser.ConvertToMenu(bytes);

            // The written array has exactly MenuSize bytes.
            Assert.Equal(LorvoVelMenuParser.MenuSize, (uint)bytes.Length);
            Assert.Equal(menu.Position, read.Position);
            Assert.Equal(menu.Direction, read.Direction);
            Assert.Equal(2.5f, read.Scale);
            Assert.Equal(0.75f, read.Speed);
            Assert.Equal(100f, read.BaseScale);
            Assert.Equal("Viewer", read.ApplicationName);
            Assert.True(read.Laser && read.ClipPlane && read.AppView);
            Assert.False(read.FlyMode);
            Assert.Equal(3, read.LayerIndex);
            Assert.Equal(-1, read.ActiveLayer);
            Assert.False(read.LayerVisible);
            Assert.Equal((uint)Flags.Mask, read.Flags);
            Assert.Equal(timestamp, read.Timestamp);
            // Magic was never set on the source menu, yet it reads back as MagicBabes, so the
            // writer fills it in itself.
            Assert.Equal(LorvoVelMenu.MagicBabes, read.Magic);
            Assert.True(read.IsConnected);

            Assert.Equal(1, read.FlagContainer.Count);
            Flag readFlag = read.FlagContainer.Flags[0];
            Assert.Equal(flag.Matrix, readFlag.Matrix);
            Assert.Equal((1.5f, -2.5f, 7f), (readFlag.PosX, readFlag.PosY, readFlag.PosZ));
            // Angles are rounded to three decimals before comparing, so small floating-point
            // differences in the read-back rotation do not fail the test.
            Assert.Equal((10f, 20f, 30f), (MathF.Round(readFlag.RotX, 3), MathF.Round(readFlag.RotY, 3), MathF.Round(readFlag.RotZ, 3)));
            Assert.Equal("Summit", readFlag.Text);
            Assert.Equal(3, readFlag.Model);
            Assert.Equal(flag.Timestamp, readFlag.Timestamp);
            Assert.Null(read.FlagContainer.Flags[1]);
        }

        [Fact]
        public void TextFieldsAreCutAtTheirSize()
        {
            // Texts far longer than their fields: 40 characters for the flag, 200 for the
            // application name.
            var flag = new Flag { Text = new string('f', 40) };
            var menu = new LorvoVelMenu { ApplicationName = new string('a', 200) };
            menu.FlagContainer.Flags[0] = flag;
            menu.FlagContainer.Count = 1;

            LorvoVelMenu read = LorvoVelMenuParser.ConvertToMenu(LorvoVelMenuParser.ConvertToBytes(menu));

            // 200 characters come back as 127 and 40 as 31, so writing cuts each text to its field
            // and keeps the leading characters.
            Assert.Equal(new string('a', 127), read.ApplicationName);
            Assert.Equal(new string('f', 31), read.FlagContainer.Flags[0].Text);
        }

        [Fact]
        public void MagicAndLayerIndexStandWhereThePollingCodeWritesThem()
        {
            // Only the flags and layer index of this menu matter for the checks below.
            byte[] bytes = LorvoVelMenuParser.ConvertToBytes(new LorvoVelMenu { Flags = (uint)Flags.ReadBack, LayerIndex = -1 });

            // The poll loop overwrites the layer index in place before each request
            BitConverter.TryWriteBytes(new Span<byte>(bytes, LorvoVelMenuParser.LayerIndexOffset, 2), (short)4);

            // The literal offsets pin the format, so moving LayerIndexOffset, the flags or the
            // magic breaks these checks.
            Assert.Equal(4, BitConverter.ToInt16(bytes, 1264));
            Assert.Equal(LorvoVelMenu.MagicBabes, BitConverter.ToInt16(bytes, 1296));
            Assert.Equal((uint)Flags.ReadBack, BitConverter.ToUInt32(bytes, 1292));
            // Reading the patched bytes gives the new layer, so the parser takes the index from
            // the same offset that was overwritten.
            Assert.Equal(4, LorvoVelMenuParser.ConvertToMenu(bytes).LayerIndex);
        }
    }
}
