/*
 * Reads and writes the flag block inside a menu byte array, starting at a caller-given offset. The
 * block holds FlagContainer.MaxFlags fixed 120-byte slots followed by a 4-byte count. BytesToFlags
 * decodes the first Count slots, while FlagsToBytes writes every slot of the array and then the
 * count.
 */
using galsaRen.Models;
using System;
using System.Text;

namespace galsaRen.Converters.Network
{
	static class FlagParser
	{
		public static readonly int FlagSize = 120;

		public static FlagContainer BytesToFlags(byte[] data, int fcOffset)
		{
			FlagContainer fc = new FlagContainer();
			// The count is read first, and slots at or beyond it are not decoded.
			fc.Count = BitConverter.ToInt32(data, fcOffset + (FlagSize * FlagContainer.MaxFlags));
			for (int index = 0; index < fc.Count; index++)
			{
				int offset = FlagSize * index;
				Flag flag = new Flag { Index = index };
				for (int i = 0; i < flag.Matrix.Length; i++)
				{
					int matrixOffset = i * 4;
					flag.Matrix[i] = BitConverter.ToSingle(data, fcOffset + offset + matrixOffset);
				}
				flag.CalculateRotation();

				// Fields after the matrix sit at fixed slot offsets: base scale at 64, a zeroed
				// word at 68 on write, the timestamp at 72, the model at 80 and 32 bytes of UTF-8
				// text at 84.
				int postMatrixOffset = fcOffset + offset + 64;
				flag.BaseScale = BitConverter.ToSingle(data, postMatrixOffset);
				long timestamp = BitConverter.ToInt64(data, postMatrixOffset + 8);
				flag.Timestamp = ParsingUtils.TimeFromStamp(timestamp);
				flag.Model = BitConverter.ToInt32(data, postMatrixOffset + 16);
				flag.Text = Encoding.UTF8.GetString(data, postMatrixOffset + 20, 32);
				// The text is cut at its first NUL.
				int textLength = flag.Text.IndexOf('\0');
				if (textLength != -1)
				{
					flag.Text = flag.Text.Substring(0, textLength);
				}
				fc.Flags[index] = flag;
			}
			return fc;
		}

		public static void FlagsToBytes(FlagContainer fc, ref byte[] data, int fcOffset)
		{
			int count = 0;
			for (int flagIndex = 0; flagIndex < fc.Flags.Length; flagIndex++)
			{
				Flag flag = fc.Flags[flagIndex];
				int offset = FlagSize * flagIndex;

				if (flag == null)
				{
					// A null flag zeroes its whole slot and is not counted, but the other flags
					// keep their positions: flags A, null, B give count 2 with B in slot 2.
					for (int i = offset + fcOffset; i < FlagSize + offset + fcOffset; i++)
					{
						data[i] = 0;
					}
					continue;
				}

				for (int i = 0; i < flag.Matrix.Length; i++)
				{
					int matrixOffset = i * 4;
					BitConverter.TryWriteBytes(new Span<byte>(data, fcOffset + offset + matrixOffset, 4), flag.Matrix[i]);
				}
				int postMatrixOffset = fcOffset + offset + 64;
				BitConverter.TryWriteBytes(new Span<byte>(data, postMatrixOffset, 4), flag.BaseScale);
				BitConverter.TryWriteBytes(new Span<byte>(data, postMatrixOffset + 4, 4), 0);
				BitConverter.TryWriteBytes(new Span<byte>(data, postMatrixOffset + 8, 8), ParsingUtils.StampFromTime(flag.Timestamp));
				BitConverter.TryWriteBytes(new Span<byte>(data, postMatrixOffset + 16, 4), flag.Model);
				ParsingUtils.SetTextBytes(ref data, flag.Text, postMatrixOffset + 20, 32);
				count++;
			}

			int countOffset = fcOffset + (FlagSize * FlagContainer.MaxFlags);
			BitConverter.TryWriteBytes(new Span<byte>(data, countOffset, 4), count);
		}
	}
}
