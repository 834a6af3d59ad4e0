/*
 * A fixed store of nine flag slots; the first Count slots are in use.
 */
using System;

namespace galsaRen.Models
{
    public class FlagContainer
    {
        public static readonly int MaxFlags = 9;
        public int Count { get; set; }
        public Flag[] Flags { get; set; } = new Flag[MaxFlags];
    }
}
