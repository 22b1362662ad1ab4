/*
 * Assembles a raw Ethernet frame as a byte list from a PacketInformation. It builds from the
 * inside out: each header is inserted at the front of the bytes built so far, so length fields can
 * count the bytes already present. For IPv4 the order is command payload, then a UDP header when
 * the protocol is UDP, then the IPv4 header, then the 14-byte Ethernet header; for ARP it is an
 * ARP request followed by the Ethernet header. Building advances the shared SequenceNumber and
 * writes the source MAC back into the PacketInformation.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;

namespace digiVitGui
{
    class PacketBuilder
    {
        private digiVitForm.PacketInformation m_packetInfo = null;
        private Crc32 m_crcCalculator;

        /// <summary>
        /// Maps the selection text to an EtherType by substring match; text naming neither IPv4 nor
        /// ARP defaults to IPv4.
        /// </summary>
        public static UInt16 GetEtherType(string strEtherType)
        {
            if (strEtherType.Contains("IPv4"))
            {
                return 0x0800;
            }
            else if (strEtherType.Contains("ARP"))
            {
                return 0x0806;
            }
            return 0x0800;
        }
        /// <summary>
        /// Text containing ICMP maps to IP protocol 1 and text containing UDP maps to 17; any other
        /// text yields 23.
        /// </summary>
        public static byte GetIpProtocol(string strIpProtocol)
        {
            if (strIpProtocol.Contains("ICMP"))
            {
                return 1;
            }
            else if (strIpProtocol.Contains("UDP"))
            {
                return 17;
            }
            return 23;
        }
        public PacketBuilder(digiVitForm.PacketInformation packetInfo)
        {
            m_packetInfo = packetInfo;
            m_crcCalculator = new Crc32();
        }

        /// <summary>
        /// Returns the complete frame: destination MAC, source MAC, big-endian EtherType, then the
        /// body. With a UDP payload the command starts at offset 14 + 20 + 8 = 42, which is where
        /// PacketParser begins reading.
        /// </summary>
        public List<byte> BuildPacket()
        {
            List<byte> packet = new List<byte>();
            List<byte> header = new List<byte>();
            UInt16 type = GetEtherType(m_packetInfo.EtherType);

            switch(type)
            {
                case 0x0800: // ipv4
                    AddPayload(packet);
                    InsertIPv4Header(packet);
                    break;

                case 0x0806: // arp
                    InsertARPHeader(packet);
                    break;
            }

            string strMacNoPunct = m_packetInfo.DestMacAddress.Replace(":", "");
            PhysicalAddress address = PhysicalAddress.Parse(strMacNoPunct);
            byte[] bytes = address.GetAddressBytes();
            foreach (byte b in bytes)
            {
                header.Add(b);
            }

            strMacNoPunct = m_packetInfo.SourceMacAddress.Replace(":", "");
            address = PhysicalAddress.Parse(strMacNoPunct);
            bytes = address.GetAddressBytes();
            foreach (byte b in bytes)
            {
                header.Add(b);
            }

            // The parsed source MAC bytes are also stored in RawSourceMac.
            m_packetInfo.RawSourceMac = bytes;

            byte b1 = (byte)(type >> 8);
            byte b2 = (byte)type;
            header.Add(b1);
            header.Add(b2);

            packet.InsertRange(0, header);

            return packet;
        }

        /// <summary>
        /// Prepends a 28-byte ARP request: Ethernet hardware type, IPv4 protocol type, address
        /// sizes 6 and 4, opcode 1, sender MAC and IP, a zeroed target MAC, and the target IP.
        /// </summary>
        private void InsertARPHeader(List<byte> packet)
        {
            List<byte> bytes = new List<byte>();

            bytes.Add(0);
            bytes.Add(1); // hardware type ethernet

            bytes.Add(0x08);
            bytes.Add(0x00); // protocol type ip

            bytes.Add(6); // hardware size
            bytes.Add(4); // protocol size

            bytes.Add(00);
            bytes.Add(01); // opcode 1 request

            string strMacNoPunct = m_packetInfo.SourceMacAddress.Replace(":", "");
            PhysicalAddress address = PhysicalAddress.Parse(strMacNoPunct);
            byte[] arrayBytes = address.GetAddressBytes();
            foreach (byte b in arrayBytes)
            {
                bytes.Add(b);
            }

            IPAddress srcIpV4 = IPAddress.Parse(m_packetInfo.SourceIpAddress);
            arrayBytes = srcIpV4.GetAddressBytes();
            foreach (byte b in arrayBytes)
            {
                bytes.Add(b);
            }

            for (int i = 0; i < 6; i++)
            {
                bytes.Add(0);
            }

            IPAddress destIpV4 = IPAddress.Parse(m_packetInfo.DestIpAddress);
            arrayBytes = destIpV4.GetAddressBytes();
            foreach (byte b in arrayBytes)
            {
                bytes.Add(b);
            }

            packet.InsertRange(0, bytes);
        }

        /// <summary>
        /// The UDP length covers the 8-byte header plus the bytes already in the list, so a 10-byte
        /// payload gives 18. The checksum field is left at 0.
        /// </summary>
        private void InsertUdpHeader(List<byte> packet)
        {
            List<byte> bytes = new List<byte>();
            byte b1, b2;
            b1 = (byte)(m_packetInfo.SourceUdpPort >> 8);
            b2 = (byte)(m_packetInfo.SourceUdpPort);
            bytes.Add(b1);
            bytes.Add(b2);

            b1 = (byte)(m_packetInfo.DestUdpPort >> 8);
            b2 = (byte)(m_packetInfo.DestUdpPort);
            bytes.Add(b1);
            bytes.Add(b2);

            UInt16 udpLength = (UInt16)(packet.Count + 8);
            b1 = (byte)(udpLength >> 8);
            b2 = (byte)(udpLength);
            bytes.Add(b1);
            bytes.Add(b2);

            bytes.Add(0);
            bytes.Add(0);


            packet.InsertRange(0, bytes);
        }
        /// <summary>
        /// Inserts the transport header first, so packet.Count already includes it when the total
        /// length is computed: a 10-byte payload behind a UDP header gives 10 + 8 + 20 = 38.
        /// Protocols other than UDP get no transport header.
        /// </summary>
        private void InsertIPv4Header(List<byte> packet)
        {
            List<byte> bytes = new List<byte>();
            byte protocol = GetIpProtocol(m_packetInfo.IpProtocol);

            switch(protocol)
            {
                case 17: // udp
                    InsertUdpHeader(packet);
                    break;

                default:
                    break;
            }

            int packetLength = packet.Count + 20;
            // 0x45 means version 4 with a header length of 5 32-bit words, which is the 20 bytes
            // built here.
            bytes.Add(0x45);
            bytes.Add(0);
            byte b1 = (byte)(packetLength >> 8);
            byte b2 = (byte)(packetLength);
            bytes.Add(b1);
            bytes.Add(b2);

            // The two-byte identification field is random for each packet.
            Random rand = new Random();
            byte[] arrayBytes = new byte[2];
            rand.NextBytes(arrayBytes);
            bytes.Add(arrayBytes[0]);
            bytes.Add(arrayBytes[1]);

            bytes.Add(0); // flags
            bytes.Add(0);

            bytes.Add(8); // time to live
            bytes.Add(protocol); // protocol

            bytes.Add(0); // checksum
            bytes.Add(0);

            IPAddress srcIpV4 = IPAddress.Parse(m_packetInfo.SourceIpAddress);
            arrayBytes = srcIpV4.GetAddressBytes();
            foreach (byte b in arrayBytes)
            {
                bytes.Add(b);
            }

            IPAddress destIpV4 = IPAddress.Parse(m_packetInfo.DestIpAddress);
            arrayBytes = destIpV4.GetAddressBytes();
            foreach (byte b in arrayBytes)
            {
                bytes.Add(b);
            }

            // The checksum is computed over the header while its checksum bytes are still zero,
            // then stored big-endian at offsets 10 and 11.
            UInt16 checksum = Crc32.ComputeIpChecksum(bytes.ToArray());

            bytes[10] = (byte)(checksum >> 8);
            bytes[11] = (byte)(checksum);

            packet.InsertRange(0, bytes);
        }

        /// <summary>
        /// Appends "$", a sequence letter, the command characters, "#", and then two uppercase hex
        /// digits of the one's complement of the 8-bit sum of the sequence and command bytes. The
        /// delimiters are not included in the sum.
        /// </summary>
        private void AddPayload(List<byte> packet)
        {
            byte b = 0;
            byte checksum = 0;

            packet.Add(0x24); // add leading start delimiter $
            m_packetInfo.SequenceNumber += 1;
            // The sequence runs from 'a' (97) to 'z' (122) and wraps: after 'z' the increment
            // gives 123, which resets to 'a'.
            if (m_packetInfo.SequenceNumber > 122)
            {
                m_packetInfo.SequenceNumber = 97;
            }
            b = m_packetInfo.SequenceNumber; // start sequence letter just for sake of client.
            packet.Add(b);
            checksum += b;

            string strCommand = m_packetInfo.DigiVitCommand;
            foreach (char c in strCommand)
            {
                // Each character is truncated to its low byte.
                b = (byte)c;
                checksum += b;
                packet.Add(b);
            }

            packet.Add(0x23); // add ending delimiter #

            StringBuilder sb = new StringBuilder(2);
            // The sum wraps at 256 because checksum is a byte. For example, sequence 'a' (0x61)
            // and command "X" (0x58) sum to 0xB9, whose complement 0x46 is sent as the characters
            // "46".
            checksum = (byte)~(checksum);
            sb.AppendFormat("{0:X2}", checksum);
            string strChecksumHexDigits = sb.ToString();
            foreach (char c in strChecksumHexDigits)
            {
                b = (byte)c;
                packet.Add(b);
            }
        }
    }
}
