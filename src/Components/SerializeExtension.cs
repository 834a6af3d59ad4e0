/*
 * Adds extension methods that pass LorvoVelMenu-to-bytes and bytes-to-LorvoVelMenu conversion
 * straight to LorvoVelMenuParser.
 */
using galsaRen.Converters.Network;
using galsaRen.Models;

namespace galsaRen.Extensions
{
    static class SerializeExtension
    {
        public static byte[] ConvertToBytes(this LorvoVelMenu menu) => LorvoVelMenuParser.ConvertToBytes(menu);

        public static LorvoVelMenu ConvertToMenu(this byte[] data) => LorvoVelMenuParser.ConvertToMenu(data);
    }
}
