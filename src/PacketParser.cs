/*
 * Checks each DigiVit's captured reply against the command just sent, filling in its sequence
 * number, response text and error flag. Each reply is read from offset 42, past the 14-byte
 * Ethernet, 20-byte IPv4 and 8-byte UDP headers, as a sequence byte, then response characters up
 * to '#', then two hex checksum digits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace digiVitGui
{
    static class PacketParser
    {
        public static void ParseResponsePackets(List<digiVitForm.DigiVit> digiVits, string strDigiVitCommand)
        {
            // 48 bytes is the three headers plus at least six payload bytes; shorter packets are
            // flagged without being read.
            int minPacketLength = 14 + 20 + 8 + 6;
            foreach (digiVitForm.DigiVit digiVit in digiVits)
            {
                digiVit.LastTxCommand = strDigiVitCommand;
                digiVit.LastRxResponse = string.Empty;
                digiVit.RxPacketError = false;

                if (digiVit.LastRxPacket.Count < minPacketLength)
                {
                    digiVit.RxPacketError = true;
                    continue;
                }

                int i = 42;
                byte b = digiVit.LastRxPacket[i++];
                char c = (char)b;
                // The sequence byte is counted in the checksum, as in PacketBuilder.AddPayload;
                // '#' is not.
                byte checksum = b;
                digiVit.SequenceNumber = b;

                while (c != '#')
                {
                    // Reaching the end without finding '#' flags the packet, and the check below
                    // then skips it as well because i equals the count.
                    if (i >= digiVit.LastRxPacket.Count)
                    {
                        digiVit.RxPacketError = true;
                        break;
                    }
                    b = digiVit.LastRxPacket[i++];
                    c = (char)b;
                    if (c != '#')
                    {
                        checksum += b;
                        digiVit.LastRxResponse += c;
                    }
                }

                // Two bytes must remain after '#' to hold the checksum digits.
                if (i > digiVit.LastRxPacket.Count - 2)
                {
                    digiVit.RxPacketError = true;
                    continue;
                }

                StringBuilder sb = new StringBuilder(2);
                checksum = (byte)~(checksum);
                sb.AppendFormat("{0:X2}", checksum);
                string strChecksumHexDigits = sb.ToString();

                b = digiVit.LastRxPacket[i++];
                char c1 = (char)b;
                b = digiVit.LastRxPacket[i++];
                char c2 = (char)b;
                // The digits must exactly match the uppercase hex of the complemented 8-bit sum,
                // so lowercase digits fail.
                if (c1 != strChecksumHexDigits[0] || c2 != strChecksumHexDigits[1])
                {
                    digiVit.RxPacketError = true;
                    continue;
                }
            }
        }

    }
}
