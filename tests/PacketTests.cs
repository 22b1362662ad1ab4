/*
 * Checks frame rules byte by byte with no network: the IPv4 checksum on a fixed header, the reply
 * parser on crafted payloads, and the Ethernet frames PacketBuilder makes for IPv4/UDP and ARP.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace digiVitGui.Tests
{
    //
    // Rules of the frames that every job sends and reads
    //
    public class PacketTests
    {
        [Fact]
        public void IpChecksumOfAKnownHeader()
        {
            // Bytes 10 and 11, the checksum field, are zero, as ComputeIpChecksum requires.
            byte[] header = { 0x45, 0x00, 0x00, 0x73, 0x00, 0x00, 0x40, 0x00, 0x40, 0x11,
                              0x00, 0x00, 0xC0, 0xA8, 0x00, 0x01, 0xC0, 0xA8, 0x00, 0xC7 };

            Assert.Equal(0xB861, Crc32.ComputeIpChecksum(header));
        }

        [Theory]
        [InlineData("a12345#9F", false, "12345")]   // good reply
        [InlineData("a12345#9E", true, "12345")]    // wrong checksum
        [InlineData("a12345#9", true, "12345")]     // checksum cut short
        [InlineData("a12345", true, "12345")]       // no '#'
        [InlineData("a#", true, "")]                // shorter than any reply
        public void ParserReadsOnlyWholeRepliesWithTheirChecksum(string strPayload, bool bError, string strResponse)
        {
            digiVitForm.DigiVit digiVit = new digiVitForm.DigiVit();
            // 42 zero bytes fill the Ethernet, IP and UDP header space (14 + 20 + 8), so the
            // parser finds the text at offset 42.
            digiVit.LastRxPacket = new byte[42].Concat(Encoding.ASCII.GetBytes(strPayload)).ToList();

            PacketParser.ParseResponsePackets(new List<digiVitForm.DigiVit> { digiVit }, "MD");

            // The response is the text after the first character up to '#' or the end. It is kept
            // even when the checksum is wrong, cut short or absent; only the error flag differs.
            Assert.Equal(bError, digiVit.RxPacketError);
            Assert.Equal(strResponse, digiVit.LastRxResponse);
            Assert.Equal("MD", digiVit.LastTxCommand);
        }

        private static digiVitForm.PacketInformation Info(string strEtherType)
        {
            digiVitForm.PacketInformation info = new digiVitForm.PacketInformation();
            info.EtherType = strEtherType;
            info.SourceMacAddress = "00:05:1B:B1:46:73";
            info.DestMacAddress = "02:00:00:00:00:01";
            info.SourceIpAddress = "192.168.0.10";
            info.DestIpAddress = "192.168.0.145";
            info.SequenceNumber = (byte)'z';
            info.DigiVitCommand = "A";
            return info;
        }

        [Fact]
        public void Ipv4UdpFrameCarriesTheCommand()
        {
            byte[] frame = new PacketBuilder(Info("IPv4")).BuildPacket().ToArray();

            Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 1, 0x00, 0x05, 0x1B, 0xB1, 0x46, 0x73, 0x08, 0x00 }, frame.Take(14));
            byte[] ip = frame.Skip(14).Take(20).ToArray();
            // Version 4, a five-word header, and total length 34 = 20 IP + 8 UDP + 6 payload
            // bytes.
            Assert.Equal(new byte[] { 0x45, 0, 0, 34 }, ip.Take(4));
            Assert.Equal(17, ip[9]);
            // Summing a header that already holds its checksum gives zero, which shows the stored
            // checksum is right.
            Assert.Equal(0, Crc32.ComputeIpChecksum(ip));
            Assert.Equal(new byte[] { 192, 168, 0, 10, 192, 168, 0, 145 }, ip.Skip(12));
            // Source and destination ports, UDP length 14 (8 header + 6 payload) and a zero UDP
            // checksum.
            Assert.Equal(new byte[] { 0xD9, 0x03, 0xD9, 0x04, 0, 14, 0, 0 }, frame.Skip(34).Take(8));
            // The sequence letter wraps from 'z' back to 'a'
            Assert.Equal("$aA#5D", Encoding.ASCII.GetString(frame, 42, frame.Length - 42));
        }

        [Fact]
        public void ArpFrameAsksForTheDestinationAddress()
        {
            byte[] frame = new PacketBuilder(Info("ARP")).BuildPacket().ToArray();

            // Only the 14-byte Ethernet header and the 28-byte ARP body, with no padding.
            Assert.Equal(14 + 28, frame.Length);
            Assert.Equal(new byte[] { 0x08, 0x06, 0, 1, 0x08, 0x00, 6, 4, 0, 1 }, frame.Skip(12).Take(10));
            // Sender MAC and IP, a zeroed target MAC, then the target IP being asked for.
            Assert.Equal(new byte[] { 0x00, 0x05, 0x1B, 0xB1, 0x46, 0x73, 192, 168, 0, 10, 0, 0, 0, 0, 0, 0, 192, 168, 0, 145 }, frame.Skip(22));
        }
    }
}
