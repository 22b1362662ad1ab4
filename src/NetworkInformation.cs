/*
 * Discovers the machine's network adapters and derives from them what the tool needs: a logged
 * inventory, a list of Ethernet adapter descriptions, an adapter's MAC address, its capture
 * device, its status and IPv4 settings, and an address on its subnet chosen by ARP probing.
 * Adapters are identified throughout by their Description string, so a description from the
 * GetEthernetInterfaces list is the key passed to the other lookups. GetCaptureDevice records
 * whether the packet capture library failed to load, and IsWinPcapMissing reports that flag.
 * SearchForAddress relies on an Ipv4Configuration already filled by InitializeIpInformation.
 */
using System;
using System.Collections.Generic;
using SharpPcap;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Windows.Forms;

namespace digiVitGui
{
    public static class NetworkInformation
    {
        /// <summary>
        /// Logs a block for every adapter (description, underline, type, MAC) through the form's
        /// log. It returns the descriptions of adapters that are Ethernet, support IPv4 and whose
        /// description does not contain "Bluetooth", or an empty list when no interfaces exist.
        /// </summary>
        public static List<string> GetEthernetInterfaces()
        {
            List<string> adapters = new List<string>();
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            digiVitForm.GetInstance().LogMessage("");
            digiVitForm.GetInstance().LogMessage(string.Format("Interface information for {0}.{1}",
                                         computerProperties.HostName,
                                         computerProperties.DomainName));
            if (nics == null || nics.Length < 1)
            {
                digiVitForm.GetInstance().LogMessage("  No network interfaces found.");
                return adapters;
            }

            digiVitForm.GetInstance().LogMessage(string.Format("  Number of interfaces .................... : {0}", nics.Length));

            foreach (NetworkInterface adapter in nics)
            {
                digiVitForm.GetInstance().LogMessage("");
                digiVitForm.GetInstance().LogMessage(adapter.Description);
                // Underlines the description with '=' characters of the same length.
                digiVitForm.GetInstance().LogMessage(String.Empty.PadLeft(adapter.Description.Length, '='));
                digiVitForm.GetInstance().LogMessage(string.Format("  Interface type .......................... : {0}", adapter.NetworkInterfaceType));
                string strMacAddress = "  Physical address ........................ : ";
                PhysicalAddress address = adapter.GetPhysicalAddress();
                byte[] bytes = address.GetAddressBytes();
                // Builds the MAC as colon-separated uppercase hex pairs, so bytes 00 1A 2B become
                // "00:1A:2B"; an adapter with no address bytes leaves only the label.
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Display the physical address in hexadecimal.
                    strMacAddress += string.Format("{0}", bytes[i].ToString("X2"));
                    // Insert a colon after each byte, unless we are at the end of the 
                    // address.
                    if (i != bytes.Length - 1)
                    {
                        strMacAddress += ":";
                    }
                }
                digiVitForm.GetInstance().LogMessage(strMacAddress);

                // Only these adapters are offered for selection, although every adapter is logged.
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                    adapter.Supports(NetworkInterfaceComponent.IPv4) &&
                    !adapter.Description.Contains("Bluetooth"))
                {
                    adapters.Add(adapter.Description);
                }
                digiVitForm.GetInstance().LogMessage("");
            }

            return adapters;
        }

        /// <summary>
        /// Returns the MAC of the first adapter whose Description equals strInterface exactly, in
        /// the same "AA:BB:..." format as the log, or an empty string when none matches.
        /// </summary>
        public static string GetPhysicalAddress(string strInterface)
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            if (nics == null || nics.Length < 1)
            {
                return string.Empty;
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description == strInterface)
                {
                    PhysicalAddress address = adapter.GetPhysicalAddress();
                    byte[] bytes = address.GetAddressBytes();
                    string strMacAddress = string.Empty;
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        // Display the physical address in hexadecimal.
                        strMacAddress += string.Format("{0}", bytes[i].ToString("X2"));
                        // Insert a colon after each byte, unless we are at the end of the 
                        // address.
                        if (i != bytes.Length - 1)
                        {
                            strMacAddress += ":";
                        }
                    }

                    return strMacAddress;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Finds the capture device whose MAC matches strMacAddress by opening each device to read
        /// its MacAddress and closing it again, so the device returned is closed. If none matches,
        /// the first device in the list is returned anyway. Returns null when there are no devices
        /// or when enumerating them throws.
        /// </summary>
        public static ILiveDevice GetCaptureDevice(string strMacAddress)
        {
            // Colons are removed so PhysicalAddress.Parse gets plain hex digits; this parse runs
            // outside the try, so a malformed address string throws to the caller.
            string strMacNoPunct = strMacAddress.Replace(":", "");
            PhysicalAddress address = PhysicalAddress.Parse(strMacNoPunct);

            try
            {
                CaptureDeviceList devices = CaptureDeviceList.Instance;

                if (devices.Count < 1)
                {
                    digiVitForm.GetInstance().LogMessage("No capture devices were found on this machine");
                    return null;
                }

                foreach (ILiveDevice dev in devices)
                {
                    // A description that splits on single quotes into exactly three parts yields
                    // its quoted middle text, and devices whose text is "Microsoft" are skipped
                    // without being opened.
                    string[] words = (dev.Description ?? string.Empty).Split('\'');
                    string strDesc = words.Count() == 3 ? words[1] : dev.Description;
                    if (strDesc == "Microsoft")
                    {
                        continue;
                    }
                    dev.Open();
                    if (address.Equals(dev.MacAddress))
                    {
                        dev.Close();
                        return dev;
                    }
                    dev.Close();
                }

                digiVitForm.GetInstance().LogMessage(string.Format("No capture device with MAC address {0}", strMacAddress));
                // Both branches fall back to devices[0]; only the log message differs.
                if (devices.Count == 1)
                {
                    digiVitForm.GetInstance().LogMessage(string.Format("Selecting only available capture device {0}", devices[0].Description));
                    return devices[0];
                }
                else
                {
                    digiVitForm.GetInstance().LogMessage(string.Format("Inconceivable!  Defaulting to first capture device {0}", devices[0].Description));
                    return devices[0];
                }
            }
            catch (Exception ex)
            {
                digiVitForm.GetInstance().LogMessage("");
                digiVitForm.GetInstance().LogMessage("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                string strMessage = "Exception attempting to open capture device list: " + ex.Message;
                digiVitForm.GetInstance().LogMessage(strMessage);
                digiVitForm.GetInstance().LogMessage("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                digiVitForm.GetInstance().LogMessage("");

                // Records whether the failure was the capture library not loading, for
                // IsWinPcapMissing; any other exception sets the flag to false.
                c_bWinPcapNotFound = ex.Message.Contains("Unable to load DLL 'wpcap'");
            }
            return null;
        }
        private static bool c_bWinPcapNotFound = false;
        public static bool IsWinPcapMissing()
        {
            return c_bWinPcapNotFound;
        }
        /// <summary>
        /// Returns the IP properties of the first adapter whose Description matches exactly, or
        /// null.
        /// </summary>
        public static IPInterfaceProperties GetIPProperties(string strName)
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            if (nics == null || nics.Length < 1)
            {
                return null;
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description == strName)
                {
                    return adapter.GetIPProperties();
                }
            }
            return null;
        }
        /// <summary>
        /// Returns Unknown when there are no adapters and when no adapter matches, so callers
        /// cannot tell those cases from an adapter that reports an unknown status.
        /// </summary>
        public static OperationalStatus GetOperationalStatus(string strName)
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            if (nics == null || nics.Length < 1)
            {
                return OperationalStatus.Unknown;
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description == strName)
                {
                    return adapter.OperationalStatus;
                }
            }
            return OperationalStatus.Unknown;
        }
        private static string c_strInterface = null;
        /// <summary>
        /// Resets the configuration, then fills the status, IPv4 address and mask, prefix length,
        /// link-local flag, broadcast address and DHCP flag for the named adapter. When the adapter
        /// has several IPv4 unicast addresses, each overwrites the previous one, so the last one
        /// enumerated is kept. An adapter that is not found leaves only NetworkStatus set.
        /// </summary>
        public static void InitializeIpInformation(string strInterface, digiVitForm.Ipv4Configuration configuration)
        {
            configuration.Clear();

            configuration.NetworkStatus = GetOperationalStatus(strInterface);
            IPInterfaceProperties properties = GetIPProperties(strInterface);

            if (properties != null)
            {
                UnicastIPAddressInformationCollection uniCast = properties.UnicastAddresses;

                IPv4InterfaceProperties ethernet = properties.GetIPv4Properties();
                foreach (UnicastIPAddressInformation uni in uniCast)
                {
                    IPAddress addr = uni.Address;
                    IPAddress mask = uni.IPv4Mask;
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        configuration.IpAddress = addr.ToString();
                        configuration.SubnetMask = mask.ToString();
                        configuration.RawIpAddress = addr;
                        configuration.RawSubnetMask = mask;
                        configuration.NetworkBits = mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
                        configuration.AddressBits = 32 - configuration.NetworkBits;
                        // 169.254.x.x is the IPv4 link-local range.
                        configuration.LinkLocalAddress = configuration.IpAddress.StartsWith("169.254");

                        byte[] bytesAddr = configuration.RawIpAddress.GetAddressBytes();
                        byte[] bytesMask = configuration.RawSubnetMask.GetAddressBytes();
                        byte[] broadcast = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            broadcast[i] = (byte)(bytesAddr[i] | ~bytesMask[i]);
                        }
                        configuration.RawBroadcastAddress = new IPAddress(broadcast);
                    }
                }

                if (ethernet != null)
                {
                    configuration.DhcpEnabled = ethernet.IsDhcpEnabled;
                }
            }
        }
        /// <summary>
        /// Picks random host numbers within the subnet and returns the first address for which
        /// ArpForAddress returns true on two consecutive calls, trying at most 64 addresses. It
        /// returns an empty string when no address qualifies, when the configuration has no host
        /// bits, or when the address or mask is not 4 bytes.
        /// </summary>
        public static string SearchForAddress(digiVitForm.Ipv4Configuration configuration)
        {
            string strIpAddress = string.Empty;

            if (configuration.AddressBits == 0)
                return strIpAddress;

            byte[] bytesAddr = configuration.RawIpAddress.GetAddressBytes();
            byte[] bytesMask = configuration.RawSubnetMask.GetAddressBytes();
            if (bytesAddr.Count() != 4 || bytesMask.Count() != 4)
                return strIpAddress;

            int maxHosts = 0;

            int bits = configuration.AddressBits;
            int count = 0;
            // maxHosts becomes 2^AddressBits - 1, the all-ones host part, so 8 address bits give
            // 255.
            while (bits-- > 0)
            {
                maxHosts = (maxHosts << 1) + 1;
            }

            Random rand = new Random();

            bool found = false;
            // rand.Next(maxHosts - 2) + 1 yields 1 through maxHosts - 2, so the host part is never
            // all zeros or all ones; with maxHosts 255 the range is 1 to 253.
            int r = rand.Next(maxHosts - 2) + 1;
            while (!found && count++ < 64)
            {
                byte b1 = (byte)(r);
                byte b2 = (byte)(r >> 8);
                byte b3 = (byte)(r >> 16);
                byte b4 = (byte)(r >> 24);

                byte[] rand4Bytes = new byte[4];
                rand4Bytes[0] = (byte)((bytesAddr[0] & bytesMask[0]) | b4);
                rand4Bytes[1] = (byte)((bytesAddr[1] & bytesMask[1]) | b3);
                rand4Bytes[2] = (byte)((bytesAddr[2] & bytesMask[2]) | b2);
                rand4Bytes[3] = (byte)((bytesAddr[3] & bytesMask[3]) | b1);

                IPAddress addr = new IPAddress(rand4Bytes);
                found = digiVitForm.GetInstance().ArpForAddress(rand4Bytes);
                // A second ARP check must also succeed before the address is accepted.
                if (found)
                {
                    found = digiVitForm.GetInstance().ArpForAddress(rand4Bytes);
                }

                if (found)
                {
                    strIpAddress = addr.ToString();
                }
                else
                {
                    r = rand.Next(maxHosts - 2) + 1;
                }
            }
            return strIpAddress;
        }
    }
}
