using System;

namespace digiVitGui
{
    class Crc32
    {
        /// <summary>
        /// IPv4 header checksum: the ones'-complement sum of the header's 16-bit big-endian words,
        /// carries folded back in, then inverted. The checksum field must be zero on entry.
        /// </summary>
        public static UInt16 ComputeIpChecksum(byte[] header)
        {
            uint sum = 0;
            for (int i = 0; i + 1 < header.Length; i += 2)
            {
                sum += (uint)((header[i] << 8) | header[i + 1]);
            }
            while ((sum >> 16) != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            return (UInt16)~sum;
        }
    }
}
