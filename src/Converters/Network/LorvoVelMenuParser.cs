/*
 * Converts a menu to and from its fixed 1304-byte wire form. Fields sit at fixed offsets: five
 * float groups from 0, a 128-byte name at 36, four one-byte booleans at 164, the flag block at
 * 168, then a timestamp and layer data from 1264 up to the magic value at 1296. ConvertToMenu also
 * records each layer's application name in ApplicationNames, which TcpConnection uses to build
 * image file names.
 */
using galsaRen.Models;
using System;
using System.Text;

namespace galsaRen.Converters.Network
{
	static class LorvoVelMenuParser
	{
		public static readonly uint MenuSize = 1304;
		public static readonly int LayerIndexOffset = 1264;
		/// <summary>
		/// Indexed by layer + 1. Slot 0, for layer -1, keeps its preset name because only layers 0
		/// and up are overwritten.
		/// </summary>
		public static string[] ApplicationNames = { "Compositor", "", "", "", "", "" };

		public static LorvoVelMenu ConvertToMenu(byte[] data)
		{
			// Every parsed menu is marked connected.
			LorvoVelMenu menu = new LorvoVelMenu { IsConnected = true };
			menu.Position[0] = BitConverter.ToSingle(data, 0);
			menu.Position[1] = BitConverter.ToSingle(data, 4);
			menu.Position[2] = BitConverter.ToSingle(data, 8);
			menu.Direction[0] = BitConverter.ToSingle(data, 12);
			menu.Direction[1] = BitConverter.ToSingle(data, 16);
			menu.Direction[2] = BitConverter.ToSingle(data, 20);
			menu.Scale = BitConverter.ToSingle(data, 24);
			menu.Speed = BitConverter.ToSingle(data, 28);
			menu.BaseScale = BitConverter.ToSingle(data, 32);
			menu.ApplicationName = Encoding.UTF8.GetString(data, 36, 128);
			int textLength = menu.ApplicationName.IndexOf('\0');
			if (textLength != -1)
			{
				menu.ApplicationName = menu.ApplicationName.Substring(0, textLength);
			}
			menu.Laser = BitConverter.ToBoolean(data, 164);
			menu.ClipPlane = BitConverter.ToBoolean(data, 165);
			menu.AppView = BitConverter.ToBoolean(data, 166);
			menu.FlyMode = BitConverter.ToBoolean(data, 167);
			menu.FlagContainer = FlagParser.BytesToFlags(data, 168);
			// The timestamp sits 8 bytes past the flag count's offset, which lies 120 × MaxFlags
			// bytes after 168.
			long timestamp = BitConverter.ToInt64(data, 168 + (FlagParser.FlagSize * FlagContainer.MaxFlags) + 8);
			menu.Timestamp = ParsingUtils.TimeFromStamp(timestamp);

			menu.LayerIndex = BitConverter.ToInt16(data, LayerIndexOffset);
			if (menu.LayerIndex >= 0)
			{
				ApplicationNames[menu.LayerIndex + 1] = menu.ApplicationName;
			}
			// Signed cast, so a byte of 255 reads as -1.
			menu.ActiveLayer = unchecked((sbyte)data[1266]);
			menu.LayerVisible = BitConverter.ToBoolean(data, 1267);
			// The clip plane's six floats from 1268 are read here, but ConvertToBytes does not
			// write them, so they go out as zeros.
			menu.ClipPlaneInfo.Position[0] = BitConverter.ToSingle(data, 1268);
			menu.ClipPlaneInfo.Position[1] = BitConverter.ToSingle(data, 1272);
			menu.ClipPlaneInfo.Position[2] = BitConverter.ToSingle(data, 1276);
			menu.ClipPlaneInfo.Direction[0] = BitConverter.ToSingle(data, 1280);
			menu.ClipPlaneInfo.Direction[1] = BitConverter.ToSingle(data, 1284);
			menu.ClipPlaneInfo.Direction[2] = BitConverter.ToSingle(data, 1288);
			menu.Flags = BitConverter.ToUInt32(data, 1292);

			menu.Magic = BitConverter.ToInt16(data, 1296);

			return menu;
		}

		public static byte[] ConvertToBytes(LorvoVelMenu menu)
		{
			byte[] data = new byte[MenuSize];
			BitConverter.TryWriteBytes(new Span<byte>(data, 0, 4), menu.Position[0]);
			BitConverter.TryWriteBytes(new Span<byte>(data, 4, 4), menu.Position[1]);
			BitConverter.TryWriteBytes(new Span<byte>(data, 8, 4), menu.Position[2]);
			BitConverter.TryWriteBytes(new Span<byte>(data, 12, 4), menu.Direction[0]);
			BitConverter.TryWriteBytes(new Span<byte>(data, 16, 4), menu.Direction[1]);
			BitConverter.TryWriteBytes(new Span<byte>(data, 20, 4), menu.Direction[2]);
			BitConverter.TryWriteBytes(new Span<byte>(data, 24, 4), menu.Scale);
			BitConverter.TryWriteBytes(new Span<byte>(data, 28, 4), menu.Speed);
			BitConverter.TryWriteBytes(new Span<byte>(data, 32, 4), menu.BaseScale);

			ParsingUtils.SetTextBytes(ref data, menu.ApplicationName, 36, 128);

			BitConverter.TryWriteBytes(new Span<byte>(data, 164, 1), menu.Laser);
			BitConverter.TryWriteBytes(new Span<byte>(data, 165, 1), menu.ClipPlane);
			BitConverter.TryWriteBytes(new Span<byte>(data, 166, 1), menu.AppView);
			BitConverter.TryWriteBytes(new Span<byte>(data, 167, 1), menu.FlyMode);

			FlagParser.FlagsToBytes(menu.FlagContainer, ref data, 168);

			BitConverter.TryWriteBytes(new Span<byte>(data, 168 + (FlagParser.FlagSize * FlagContainer.MaxFlags) + 8, 8), ParsingUtils.StampFromTime(menu.Timestamp));

			BitConverter.TryWriteBytes(new Span<byte>(data, LayerIndexOffset, 2), menu.LayerIndex);
			data[1266] = unchecked((byte)menu.ActiveLayer);
			BitConverter.TryWriteBytes(new Span<byte>(data, 1267, 1), menu.LayerVisible);
			BitConverter.TryWriteBytes(new Span<byte>(data, 1292, 4), menu.Flags);
			// Writes the fixed LorvoVelMenu.MagicBabes value rather than the menu's Magic. Bytes
			// 1298 to 1303 stay zero.
			BitConverter.TryWriteBytes(new Span<byte>(data, 1296, 2), LorvoVelMenu.MagicBabes);
			return data;
		}
	}
}
