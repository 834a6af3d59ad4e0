using System;

namespace galsaRen
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    class MemoryLayoutAttribute : Attribute
    {
        /// <summary>
        /// Position stays 0 unless it is set by name where the attribute is used.
        /// </summary>
        public int Position { get; set; }

        public int SizeInBytes { get; set; }

        public MemoryLayoutAttribute(int sizeInBytes)
        {
            SizeInBytes = sizeInBytes;
        }
    }
}
