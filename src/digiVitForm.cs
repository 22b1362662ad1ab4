/*
 * Finds digiVIT units on an Ethernet segment, shows them in a grid, and talks to them with raw
 * frames sent and captured through a SharpPcap device. At startup the form picks an interface,
 * opens its capture device and broadcasts a discovery command. It then keeps each unit whose reply
 * parses without error in m_digiVits, and the grid is bound to that list. Every exchange mutates
 * the shared m_packetInfo, builds and sends a frame, then calls BuildExpectedResponse before
 * WaitForResponses, so captured frames are filtered by byte offsets that match the current send.
 * Replies are merged into the table by MAC address. Notes persist as JSON in an application-data
 * file. A WinForms timer runs a one-time table refresh and, when toggled on, a periodic MD poll
 * whose results are POSTed to a configured URL.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using SharpPcap;
using System.Net;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading;
using System.Configuration;

namespace digiVitGui
{
    public partial class digiVitForm : Form
    {
        private static string c_strRevision = "Revision 1.3";
        private static string c_strMagicMac = "00:05:1B:B1:46:73";
        /// <summary>
        /// Holds one interface's IPv4 settings, filled by
        /// NetworkInformation.InitializeIpInformation; the string and Raw* members describe the
        /// same addresses in two forms.
        /// </summary>
        public class Ipv4Configuration
        {
            public OperationalStatus NetworkStatus { get; set; }
            public string            MacAddress { get; set; }
            public string            IpAddress { get; set; }
            public string            SubnetMask { get; set; }
            public List<Byte>        RawMacAddress { get; set; }
            public IPAddress         RawIpAddress { get; set; }
            public IPAddress         RawSubnetMask { get; set; }
            public IPAddress         RawBroadcastAddress { get; set; }
            public bool              DhcpEnabled { get; set; }
            public bool              LinkLocalAddress { get; set; }
            public int               NetworkBits { get; set; }
            public int               AddressBits { get; set; }
            /// <summary>
            /// Resets every member to its neutral value: status Unknown, empty strings, an empty
            /// MAC list and null raw addresses, so a reused instance keeps nothing from an earlier
            /// interface.
            /// </summary>
            public void Clear()
            {
                NetworkStatus       = OperationalStatus.Unknown;
                MacAddress          = string.Empty;
                IpAddress           = string.Empty;
                SubnetMask          = string.Empty;
                RawMacAddress       = new List<Byte>();
                RawIpAddress        = null;
                RawSubnetMask       = null;
                RawBroadcastAddress = null;
                DhcpEnabled         = false;
                LinkLocalAddress    = false;
                NetworkBits         = 0;
                AddressBits         = 0;
            }
            //
            // Constructors
            //
            public Ipv4Configuration()
            {
                Clear();
            }
        }

        /// <summary>
        /// Shared description of the next frame to build: Ethernet, IPv4 and UDP addressing plus
        /// the digiVIT command text. Each send path overwrites the fields it needs on this single
        /// instance before calling BuildPacket, so a field left unset keeps whatever the previous
        /// command wrote.
        /// </summary>
        public class PacketInformation
        {
            public string EtherType { get; set; }
            public string SourceMacAddress { get; set; }
            public string DestMacAddress { get; set; }
            public string IpProtocol { get; set; }
            public string SourceIpAddress { get; set; }
            public string DestIpAddress { get; set; }
            public UInt16 SourceUdpPort { get; set; }
            public UInt16 DestUdpPort { get; set; }

            public byte[] RawSourceMac { get; set; }
            public byte SequenceNumber { get; set; }
            public string DigiVitCommand { get; set; }

            /// <summary>
            /// Defaults are a broadcast destination MAC, IPv4/UDP, local UDP port 55555 and remote
            /// port 55556. BuildExpectedResponse later requires replies to come from port 55556 and
            /// go to port 55555.
            /// </summary>
            public void Clear()
            {
                EtherType = "IPv4";
                SourceMacAddress = null;
                DestMacAddress = "FF:FF:FF:FF:FF:FF";
                IpProtocol = "UDP";
                SourceIpAddress = null;
                DestIpAddress = null;
                SourceUdpPort = 55555;
                DestUdpPort = 55556;
                SequenceNumber = 97;            // random sequence number starts with 'a'
                DigiVitCommand = "RXR";         // command for discovery operations
            }
            public PacketInformation()
            {
                Clear();
            }
        }

        /// <summary>
        /// One grid row per discovered unit. Grid columns come from these public properties,
        /// DisplayName supplies the header text, and SearchForDigiVits hides every column after
        /// Note.
        /// </summary>
        public class DigiVit
        {
            public string                Revision { get; set; }

            [DisplayName("MAC Address")]
            public string                MacAddress { get; set; }

            [DisplayName("IPv4 Address")]
            public string                IpAddress { get; set; }

            [DisplayName("Last Command Sent")]
            public string                LastTxCommand { get; set; }

            [DisplayName("Last Response Received")]
            public string                LastRxResponse { get; set; }

            [DisplayName("Last MD Value Read")]
            public string                LastReading { get; set; }

            public string                Temperature { get; set; }
            public string                TimeStamp { get; set; }
            public string                Note { get; set; }
            /// <summary>
            /// Set during response parsing; a row with this flag is treated as no usable reply, so
            /// discovery skips it and UpdateDigiVitReading ignores it.
            /// </summary>
            public bool                  RxPacketError { get; set; }
            public bool                  AddressWarn { get; set; }
            public IPAddress             RawIpAddress { get; set; }
            public List<Byte>            RawMacAddress { get; set; }
            /// <summary>
            /// The full captured Ethernet frame, starting at the destination MAC. ArpForAddress
            /// reads ARP fields from it by absolute offset.
            /// </summary>
            public List<Byte>            LastRxPacket { get; set; }

            public byte                  SequenceNumber { get; set; }
            /// <summary>
            /// Whole seconds since 1970-01-01, written at the same moment as TimeStamp, for the
            /// cloud payload's numeric Timestamp.
            /// </summary>
            public ulong                 UnixEpochTime { get; set; }
        }

        /// <summary>
        /// Fixes the JSON shape of a DigiVit both for the cloud upload and for the notes file,
        /// through m_jsonSettings and the constructor's deserialize call.
        /// </summary>
        public class DigiVitConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(DigiVit);
            }

            /// <summary>
            /// Writes a fixed set of eight properties in a fixed order, renaming LastReading to
            /// Reading and UnixEpochTime to Timestamp. Raw bytes, flags and the last command and
            /// response never leave the program.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value,
                                           JsonSerializer serializer)
            {
                DigiVit digiVit     = (DigiVit) value;

                writer.WriteStartObject();

                writer.WritePropertyName("IpAddress");
                serializer.Serialize(writer, digiVit.IpAddress);
                writer.WritePropertyName("MacAddress");
                serializer.Serialize(writer, digiVit.MacAddress);
                writer.WritePropertyName("Revision");
                serializer.Serialize(writer, digiVit.Revision);
                writer.WritePropertyName("Reading");
                serializer.Serialize(writer, digiVit.LastReading);
                writer.WritePropertyName("Temperature");
                serializer.Serialize(writer, digiVit.Temperature);
                // Numeric seconds here; the local-time text from TimeStamp follows as
                // TimestampString.
                writer.WritePropertyName("Timestamp");
                serializer.Serialize(writer, digiVit.UnixEpochTime);
                writer.WritePropertyName("TimestampString");
                serializer.Serialize(writer, digiVit.TimeStamp);
                writer.WritePropertyName("Note");
                serializer.Serialize(writer, digiVit.Note);

                writer.WriteEndObject();
            }
            /// <summary>
            /// Rebuilds only MacAddress and Note. These two fields are all getStoredNote and the
            /// note-saving code need, so every other property of a loaded unit stays at its
            /// default.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType,
                                            object existingValue, JsonSerializer serializer)
            {
                JObject srcObject   = JObject.Load(reader);
                DigiVit digiVit     = new DigiVit();

                digiVit.MacAddress  = (string) srcObject["MacAddress"];
                digiVit.Note        = (string) srcObject["Note"];

                return digiVit;
            } 
        }

        /// <summary>
        /// Tells HandleTimerEvent what a tick means; the one timer serves both the one-time startup
        /// refresh and cloud streaming.
        /// </summary>
        enum TimerFunction
        {
            DELAYED_INITIALIZATION = 0,
            STREAM_TO_CLOUD
        }
        /// <summary>
        /// Full path of the JSON notes file in the application-data folder, read at startup and
        /// rewritten by AddNote_Clicked.
        /// </summary>
        private string                          m_strAppDataFileName;
        /// <summary>
        /// Full path of the log file, which the constructor deletes and recreates on every launch.
        /// </summary>
        private string                          m_strAppLogFileName;
        private string                          m_strInterface;                 // interface on which communication occurs
        /// <summary>
        /// Destination MAC for broadcast sends (discovery, the MD and MEK polls, ARP); it is also a
        /// constant parsed into frames.
        /// </summary>
        private string                          m_strBroadcastMacAddress;       // for PCAP communication
        /// <summary>
        /// Stays null when no interface or capture device is found; most send paths return early on
        /// null so nothing is sent.
        /// </summary>
        private ILiveDevice                     m_networkDevice;                // network interface used for discovery
        private Ipv4Configuration               m_ipConfiguration;              // store IPv4 config info for 'm_networkDevice'
        private digiVitForm.PacketInformation   m_packetInfo;                   // information used to build packets 
        private PacketBuilder                   m_packetBuilder;                // object used to build test packets
        private BindingList<DigiVit>            m_digiVits;                     // list of digiVITs
        private BindingSource                   m_bindingSource;                // DataGridView table source
        private System.Windows.Forms.ContextMenu m_contextMenu;                 // right-click menu that pops-up if required
        /// <summary>
        /// Row index into both the grid and m_digiVits, which share ordering because the grid is
        /// bound to the list. Every context-menu handler reads it.
        /// </summary>
        private int                             m_nDataGridRowClicked;          // which row of data table has been right-clicked
        private int                             m_nDataGridColClicked;          // which column of data table has been right-clicked
        private TimerFunction					m_currentFunction;				// context for timer events
        private System.Windows.Forms.Timer      m_timer;                        // timer for updated values
        private JsonSerializerSettings          m_jsonSettings;                 // settings for converting digiVit's to a JSON message for upload
        private DateTime                        m_epochStart;                   // base time used to calculate UNIX-style Epoch time
        private List<DigiVit>                   m_storedDigiVits;               // digiVIT list read from previous file for keeping notes

        /// <summary>
        /// Pairs of frame offset and required byte. WaitForResponses keeps a captured frame only if
        /// every pair matches, and it reads the last pair's offset as the minimum length, so the
        /// entries are kept in ascending offset order.
        /// </summary>
        private List<KeyValuePair<int, byte>>   m_expectedResponse;             // data to check for bytes that correspond to an expected packet response

        /// <summary>
        /// Set in the constructor before the timer starts, so the static OnTimer can reach the
        /// form.
        /// </summary>
        private static digiVitForm c_instance = null;

        public static digiVitForm GetInstance()
        {
            return c_instance;
        }
        
        /// <summary>
        /// Static Tick handler; relies on c_instance already being set, which the constructor does
        /// before m_timer.Start.
        /// </summary>
        public static void OnTimer(Object source, EventArgs e)
        {
            c_instance.HandleTimerEvent();
        }

        /// <summary>
        /// Order matters: log and notes files are set up first, then the timer is created, then the
        /// interface is chosen and opened, IPv4 details are gathered, and discovery runs last
        /// because it needs the open device and the broadcast address.
        /// </summary>
        public digiVitForm()
        {
            InitializeComponent();

            string strAppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // A fixed subfolder under the roaming application-data directory holds both the log
            // and the notes file; it is created when absent.
            strAppDataFolder += "\\FensaVik";

            if (!Directory.Exists(strAppDataFolder))
            {
                Directory.CreateDirectory(strAppDataFolder);
            }
            m_strAppLogFileName = strAppDataFolder + "\\digiVIT.log";
            m_strAppDataFileName = strAppDataFolder + "\\digiVIT.ini";

            // Removing the old log means each session's log holds only that session, as LogMessage
            // only ever appends.
            if (File.Exists(m_strAppLogFileName))
            {
                File.Delete(m_strAppLogFileName);
            }
            string sz = "digiVIT GUI log file created " + System.DateTime.Now.ToString();
            LogMessage(sz);

            // Earlier notes are loaded so that getStoredNote can attach them to units found again
            // by MAC address; without the file m_storedDigiVits stays null.
            if (File.Exists(m_strAppDataFileName))
            {
                using (StreamReader reader = new StreamReader(m_strAppDataFileName))
                {
                    string strJson = reader.ReadToEnd();

                    // The converter is passed explicitly here because m_jsonSettings is built
                    // further down the constructor.
                    m_storedDigiVits = JsonConvert.DeserializeObject<List<DigiVit>>(strJson, new DigiVitConverter());
                }
            }
            
            //
            // Initialize values
            //
            c_instance = this;
            textBox1.Text               = c_strRevision;
            m_strBroadcastMacAddress    = "FF:FF:FF:FF:FF:FF";
            m_digiVits                  = new BindingList<DigiVit>();
            m_contextMenu               = null;
            m_packetInfo                = new digiVitForm.PacketInformation();
            // The builder gets the same PacketInformation object that every send path later edits,
            // so BuildPacket takes no arguments.
            m_packetBuilder             = new PacketBuilder(m_packetInfo);

            m_currentFunction			= TimerFunction.DELAYED_INITIALIZATION;

            m_timer                     = new System.Windows.Forms.Timer();
            // The first tick fires 500 ms after the message loop starts. A WinForms timer raises
            // Tick on the UI thread, so the delayed UpdateTable runs after the constructor has
            // returned and the form is running.
            m_timer.Interval            = 500;
            m_timer.Tick                += new EventHandler(OnTimer);
            m_timer.Start();

            // Epoch base used by UpdateDigiVitReading; UtcNow minus this date gives whole Unix
            // seconds.
            m_epochStart                = new DateTime(1970, 1, 1);
            m_expectedResponse          = new List<KeyValuePair<int, byte>>();

            m_strInterface              = string.Empty;

            //
            // Find all interfaces that might be used to connect with a digiVIT
            //
            List<string> interfaces = NetworkInformation.GetEthernetInterfaces();
            // With no interfaces, m_strInterface stays empty, no capture device is chosen, and the
            // later null checks leave the form idle.
            if (interfaces.Count() > 0)
            {
                // Probing happens only with two or more adapters. A single adapter is used
                // directly, since the next branch takes interfaces[0].
                if (interfaces.Count > 1)
                {
                    //
                    // Look for the interface that will connect with a digiVIT
                    //
                    m_strInterface = SearchForDigiVits(interfaces);
                }
                // Reached with one adapter, or when probing found no responding unit; in the
                // latter case the user picks from the list, and interfaces[0] is only the default.
                if (m_strInterface == string.Empty)
                {
                    //
                    // Just use the 1st valid interface, or the one picked when several were probed - this
                    //   may not be useful for connecting with digiVITs though
                    //
                    m_strInterface = interfaces[0];
                    // The dialog's choice replaces the default, so GetChoice decides the interface
                    // when several exist and none answered.
                    if (interfaces.Count > 1)
                    {
                        SelectAdapterForm dialog = new SelectAdapterForm(interfaces);
                        dialog.ShowDialog();
                        m_strInterface = dialog.GetChoice();
                    }
                }
                sz = "Setting network interface to " + m_strInterface;
                LogMessage(sz);

                //
                // Get physical address of the local Ethernet interface
                //
                m_packetInfo.SourceMacAddress = NetworkInformation.GetPhysicalAddress(m_strInterface);
                // The capture device is looked up by the local MAC string. This replaces any
                // device left in m_networkDevice by the probe, which closed its device before
                // returning.
                m_networkDevice = NetworkInformation.GetCaptureDevice(m_packetInfo.SourceMacAddress);
                
                sz = "Physical MAC address is " + m_packetInfo.SourceMacAddress;
                LogMessage(sz);

                if (m_strInterface != string.Empty)
                {
                    lblTable.AutoSize   = true;
                    lblTable.Text       = "digiVITs Discovered on " + m_strInterface;
                }
                // Plain string equality with c_strMagicMac, so only an exact textual match of the
                // local MAC shows the cloud streaming button.
                if (m_packetInfo.SourceMacAddress == c_strMagicMac)
                {
                    btnSendToCloud.Visible = true;
                }

                // Without the capture driver, every network button is disabled, and the later
                // discovery step checks the same condition and skips itself.
                if (NetworkInformation.IsWinPcapMissing())
                {
                    btnRunDiscovery.Enabled = false;
                    btnUpdateTemps.Enabled = false;
                    btnReadDigiVits.Enabled = false;
                    btnSendToCloud.Enabled = false;
                    MessageBox.Show("WinPcap not installed", "digiVIT GUI", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }

            // Only open the network interface here if we will be communicating with digiVIT!
            if (m_networkDevice != null)
            {
                sz = "About to open network interface";
                LogMessage(sz);

                // Opened once here and left open for the life of the form; every later SendPacket
                // and GetNextPacket uses this handle.
                m_networkDevice.Open();
            }

            //
            // Make sure we know the correct IPv4 address
            //
            sz = "About to gather interfaces IPv4 information";
            LogMessage(sz);

            m_ipConfiguration = new Ipv4Configuration();
            // Fills status, address and broadcast address for the chosen interface. Discovery and
            // the broadcast polls need RawBroadcastAddress and NetworkStatus from this object.
            NetworkInformation.InitializeIpInformation(m_strInterface, m_ipConfiguration);
            
            // The source IP of outgoing frames, and BuildExpectedResponse requires it as the
            // destination IP of replies at offsets 30 to 33.
            m_packetInfo.SourceIpAddress = m_ipConfiguration.IpAddress;

            sz = "System IPv4 adddress is " + m_packetInfo.SourceIpAddress;
            LogMessage(sz);

            //
            // Data grid event handler
            //
            dataGridView.SelectionChanged += DataGridView_SelectionChanged;
            // Right-clicks open the per-unit context menu; the row is recorded there for the menu
            // handlers.
            dataGridView.MouseDown += DataGridView_MouseDown;

            m_jsonSettings                          = new JsonSerializerSettings();
            m_jsonSettings.Converters.Add(new DigiVitConverter());
            m_jsonSettings.Formatting               = Formatting.Indented;

            // Discovery only when the interface reports Up and the capture driver is present;
            // otherwise the grid starts empty until Re-run Discovery is pressed.
            if (m_ipConfiguration.NetworkStatus == OperationalStatus.Up)
            {
                //
                // Don't bother searching for digiVITs if there's no communication to be had
                //
                if (!NetworkInformation.IsWinPcapMissing())
                {
                    SearchForDigiVits();

                    sz = "Initial search for digiVITs is complete!";
                    LogMessage(sz);
                }
            }
            else
            {
                sz = "Ethernet interface is NOT up!";
                LogMessage(sz);
            }
        }

        /// <summary>
        /// Opens, appends and closes the log file on every call, adding a newline to each message.
        /// </summary>
        public void LogMessage(string strMessage)
        {
            strMessage += System.Environment.NewLine;

            File.AppendAllText(m_strAppLogFileName, strMessage);
        }

        /// <summary>
        /// DELAYED_INITIALIZATION stops the timer on its first tick, so the startup refresh runs
        /// once. STREAM_TO_CLOUD keeps the timer running, and each tick polls every unit with MD
        /// and then uploads the list.
        /// </summary>
        public void HandleTimerEvent()
        {
			switch (m_currentFunction)
			{
                case TimerFunction.DELAYED_INITIALIZATION:
                    m_timer.Stop();
                    UpdateTable();
                    break;

                case TimerFunction.STREAM_TO_CLOUD:
                    UpdateDigiVitReadings();
                    SendDigiVitsToCloud();
                    break;
                
                default:
					break;
			}
        }

        //
        // Look for MAC addresses from DigiVIT devices
        //
        public string SearchForDigiVits(List<string> interfaces)
        {
            // Probes each interface in turn and returns the first whose discovery broadcast gets
            // at least one reply without RxPacketError; it returns empty when none does or when
            // the capture driver is missing.
            if (NetworkInformation.IsWinPcapMissing())
            {
                return string.Empty;
            }

            foreach (string strInterface in interfaces)
            {
                // Interfaces without a matching capture device, or not Up, are skipped without
                // sending anything.
                string physicalAddress  = NetworkInformation.GetPhysicalAddress(strInterface);
                ILiveDevice device      = NetworkInformation.GetCaptureDevice(physicalAddress);
                if (device != null)
                {
                    Ipv4Configuration ipInfo = new Ipv4Configuration();
                    NetworkInformation.InitializeIpInformation(strInterface, ipInfo);

                    if (ipInfo.NetworkStatus == OperationalStatus.Up)
                    {
                        //
                        // Send discovery announcement on this interface
                        //
                        m_networkDevice = device;
                        // Each probed device is opened and closed here. m_networkDevice and
                        // m_packetInfo keep that interface's values afterwards, and the
                        // constructor overwrites both.
                        m_networkDevice.Open();

                        m_packetInfo.SourceIpAddress    = ipInfo.IpAddress;
                        m_packetInfo.SourceMacAddress   = physicalAddress;
                        m_packetInfo.DestMacAddress     = m_strBroadcastMacAddress;
                        m_packetInfo.DestIpAddress      = ipInfo.RawBroadcastAddress.ToString();
                        m_packetInfo.EtherType          = "IPv4";
                        m_packetInfo.DigiVitCommand     = "RXR";

                        List<byte>  rawPacket       = m_packetBuilder.BuildPacket();
                        m_networkDevice.SendPacket(rawPacket.ToArray());

                        BuildExpectedResponse();

                        // A fixed four-second window with no response limit, so every unit on the
                        // segment has time to answer the broadcast.
                        List<DigiVit>  digiVits     = WaitForResponses(4);
                        PacketParser.ParseResponsePackets(digiVits, m_packetInfo.DigiVitCommand);

                        foreach (DigiVit digiVit in digiVits)
                        {
                            if (!digiVit.RxPacketError)
                            {
                                // Found a digiVIT if a response has no 'RxPacketError'
                                m_networkDevice.Close();
                                return strInterface;
                            }
                        }
                        m_networkDevice.Close();
                    }
                }
            }
            return string.Empty;
        }

        //
        // Look for MAC addresses from DigiVIT devices
        //
        public void SearchForDigiVits()
        {
            //
            // Clear out existing information
            //
            m_digiVits.Clear();
            // Clears both the list and the grid first, so a rerun with the device missing or the
            // link down leaves an empty table rather than stale rows.
            dataGridView.Rows.Clear();
            dataGridView.Update();

            if (m_networkDevice == null)
            {
                return;
            }
            m_packetInfo.DestMacAddress = m_strBroadcastMacAddress;
            // The directed broadcast from the interface's IPv4 settings; without
            // InitializeIpInformation having filled it, this dereference fails.
            m_packetInfo.DestIpAddress = m_ipConfiguration.RawBroadcastAddress.ToString();

            if (m_ipConfiguration.NetworkStatus == OperationalStatus.Up)
            {

                //
                // Send discovery announcement
                //
                m_packetInfo.EtherType = "IPv4";
                m_packetInfo.DigiVitCommand = "RXR";

                List<byte> rawPacket = m_packetBuilder.BuildPacket();
                m_networkDevice.SendPacket(rawPacket.ToArray());

                BuildExpectedResponse();

                // Collects every reply in four seconds; the parser then marks each reply's errors
                // and fills its response text.
                List<DigiVit> digiVits = WaitForResponses(4);
                PacketParser.ParseResponsePackets(digiVits, m_packetInfo.DigiVitCommand);

                foreach (DigiVit digiVit in digiVits)
                {
                    if (!digiVit.RxPacketError) {
                        // The text of the discovery reply is kept as the unit's revision; the
                        // unit's note is restored by MAC from the notes file.
                        digiVit.Revision = digiVit.LastRxResponse;
                        digiVit.AddressWarn = (digiVit.IpAddress == "192.168.0.145");
                        digiVit.Note = getStoredNote(digiVit);
                        m_digiVits.Add(digiVit);
                    }
                }

                // The binding is made only once, and later runs reuse it because m_digiVits is
                // cleared and refilled in place.
                if (m_bindingSource == null)
                {
                    m_bindingSource = new BindingSource();
                    m_bindingSource.DataSource = m_digiVits;
                    dataGridView.DataSource = m_bindingSource;

                    // Columns are shown up to and including the one named Note, and all later
                    // columns are hidden; Note then fills the remaining width.
                    bool bShowColumn = true;
                    for (int nCol = 0; nCol < dataGridView.ColumnCount; ++nCol)
                    {
                        dataGridView.Columns[nCol].Visible = bShowColumn;

                        if (dataGridView.Columns[nCol].Name == "Note")
                        {
                            bShowColumn = false;
                            dataGridView.Columns[nCol].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        }
                    }
                }

                // fall through here, done either the 1st time or to update with more information
                UpdateTable();
            }
        }

        /// <summary>
        /// Points m_packetInfo at one unit by its MAC and IP, sets the command text and runs the
        /// shared send-and-wait path.
        /// </summary>
        public bool SendDigiVitCommand(DigiVit digiVit, string strCommand)
        {
            m_packetInfo.EtherType          = "IPv4";
            m_packetInfo.DestMacAddress     = digiVit.MacAddress;
            m_packetInfo.DestIpAddress      = digiVit.IpAddress;
            m_packetInfo.DigiVitCommand     = strCommand;

            return DoDigiVitCommand(digiVit);
        }

        //
        // Common functionality for digiVIT commands - after setup above
        //
        public bool DoDigiVitCommand(DigiVit digiVit)
        {
            //
            // Send a command and get the current reading
            //
            List<byte> rawPacket = m_packetBuilder.BuildPacket();
            // The request goes out before BuildExpectedResponse runs; the filter used while
            // waiting is built from m_packetInfo as it stood for this send.
            m_networkDevice.SendPacket(rawPacket.ToArray());

            // wait between 2 and 30 seconds for the response
            int nMaxSecondsToWait = 2;
            // The comparison ignores case; CF waits up to 30 seconds and every other command waits
            // 2.
            if (m_packetInfo.DigiVitCommand.ToUpper() == "CF")
            {
                nMaxSecondsToWait = 30;
            }

            BuildExpectedResponse();

            // Stops at the first matching frame. Results reach the row object through
            // UpdateDigiVitReading's MAC lookup, which is why callers read digiVit.LastRxResponse
            // afterwards.
            List<DigiVit>  digiVits = WaitForResponses(nMaxSecondsToWait, 1);
            PacketParser.ParseResponsePackets(digiVits, m_packetInfo.DigiVitCommand);
            // False when no frame matched in time, so callers can stop a multi-step sequence.
            if (digiVits.Count != 1)
            {
                return false;
            }
            UpdateDigiVitReading(digiVits[0]);

            return true;
        }

        /// <summary>
        /// Broadcasts MD once and merges every reply into the table. It returns without sending
        /// when there is no device or the link is not Up.
        /// </summary>
        public void UpdateDigiVitReadings()
        {
            if (m_networkDevice == null)
            {
                return;
            }
            m_packetInfo.DestMacAddress = m_strBroadcastMacAddress;
            m_packetInfo.DestIpAddress = m_ipConfiguration.RawBroadcastAddress.ToString();

            if (m_ipConfiguration.NetworkStatus != OperationalStatus.Up)
            {
                return;
            }

            //
            // Send a command and get the current reading
            //
            Cursor.Current = Cursors.WaitCursor;

            // One broadcast reaches every unit at once, and replies are matched back to rows by
            // MAC in UpdateDigiVitReading.
            m_packetInfo.EtherType = "IPv4";
            m_packetInfo.DigiVitCommand = "MD";

            List<byte> rawPacket = m_packetBuilder.BuildPacket();
            m_networkDevice.SendPacket(rawPacket.ToArray());

            BuildExpectedResponse();

            // Replies from units not in m_digiVits are still collected, but FindIndex returns -1
            // for them and they are dropped.
            List<DigiVit>  digiVits = WaitForResponses(2);
            PacketParser.ParseResponsePackets(digiVits, m_packetInfo.DigiVitCommand);
            foreach (DigiVit digiVit in digiVits)
            {
                UpdateDigiVitReading(digiVit);
            }
            UpdateTable();

            Cursor.Current = Cursors.Default;
        }


        /// <summary>
        /// Copies the command, raw frame and response text onto the matching row, then interprets
        /// the response by command. For example, an MD response "12345" becomes LastReading
        /// "12.345" with fresh local and Unix timestamps. A MEK response is stored unchanged as
        /// Temperature.
        /// </summary>
        public void UpdateDigiVitReading(DigiVit digiVitRsp)
        {
            if (digiVitRsp.RxPacketError)
            {
                //
                // No response received
                //
                return;
            }

            // The match is by MAC string only, so the row updated is the one whose MAC text equals
            // the reply's, formatted as uppercase colon-separated pairs.
            int nFindIndex = FindIndex(digiVitRsp);
            if (nFindIndex == -1)
            {
                //
                // No match found for unit responding to commands
                //
                return;
            }
            DigiVit digiVit     = m_digiVits[nFindIndex];

            digiVit.LastTxCommand   = digiVitRsp.LastTxCommand;
            digiVit.LastRxPacket    = digiVitRsp.LastRxPacket;
            digiVit.LastRxResponse  = digiVitRsp.LastRxResponse;

            if (digiVit.LastTxCommand == "MD")
            {
                // A non-numeric MD response still updates LastRxResponse but leaves the previous
                // reading and timestamps in place.
                bool bOk = int.TryParse(digiVit.LastRxResponse, out int nReading);
                if (bOk)
                {
                    double lReading         = nReading / 1000.0;
                    digiVit.LastReading     = lReading.ToString();
                    digiVit.TimeStamp       = System.DateTime.Now.ToString();
                    // The cast truncates fractional seconds.
                    digiVit.UnixEpochTime   = (UInt64) DateTime.UtcNow.Subtract(m_epochStart).TotalSeconds;
                }
            }
            else if (digiVit.LastTxCommand == "MEK")
            {
                digiVit.Temperature = digiVit.LastRxResponse;
            }
        }
 
        /// <summary>
        /// Linear search returning the first row whose MacAddress equals the given one, or -1. Note
        /// saving also uses it to tell stored units apart from units found this run.
        /// </summary>
        public int FindIndex(DigiVit digiVitRsp)
        {
            for (int nIndex = 0; nIndex < m_digiVits.Count; ++nIndex)
            {
                DigiVit digiVit = m_digiVits[nIndex];
                if (digiVit.MacAddress == digiVitRsp.MacAddress)
                {
                    return nIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the note saved for the same MAC, or an empty string when there is no notes file
        /// or no match.
        /// </summary>
        public string getStoredNote(DigiVit digiVit)
        {
            if (m_storedDigiVits == null)
            {
                return "";
            }

            foreach (DigiVit storedDigiVit in m_storedDigiVits)
            {
                if (storedDigiVit.MacAddress == digiVit.MacAddress)
                {
                    return storedDigiVit.Note;
                }
            }

            return "";
        }

        /// <summary>
        /// ResetBindings(false) refreshes values without rebuilding columns, so the hidden-column
        /// setup survives. Row colours are then reapplied for every row, with index nRow in the
        /// grid matching index nRow in m_digiVits.
        /// </summary>
        public void UpdateTable()
        {
            if (m_bindingSource != null)
            {
                m_bindingSource.ResetBindings(false);
            }
            dataGridView.ClearSelection();

            for (int nRow = 0; nRow < m_digiVits.Count; ++nRow)
            {
                if (m_digiVits[nRow].AddressWarn)
                {
                    dataGridView.Rows[nRow].DefaultCellStyle.BackColor  = System.Drawing.Color.Yellow;
                }
                else
                {
                    dataGridView.Rows[nRow].DefaultCellStyle.BackColor  = System.Drawing.Color.Beige;
                }
            }
        }

        //
        // Build a response that we expect to see via captured packets
        //
        public void BuildExpectedResponse()
        {
            //
            // Start fresh
            //
            m_expectedResponse.Clear();

            //
            // Form digiVIT MAC and IPv4 addresses
            //
            m_expectedResponse.Add(new KeyValuePair<int, byte>( 0, m_packetInfo.RawSourceMac[0]));
            // Bytes 0 to 5 are the Ethernet destination, so only frames addressed to this
            // adapter's MAC pass the filter.
            m_expectedResponse.Add(new KeyValuePair<int, byte>( 1, m_packetInfo.RawSourceMac[1]));
            m_expectedResponse.Add(new KeyValuePair<int, byte>( 2, m_packetInfo.RawSourceMac[2]));
            m_expectedResponse.Add(new KeyValuePair<int, byte>( 3, m_packetInfo.RawSourceMac[3]));
            m_expectedResponse.Add(new KeyValuePair<int, byte>( 4, m_packetInfo.RawSourceMac[4]));
            m_expectedResponse.Add(new KeyValuePair<int, byte>( 5, m_packetInfo.RawSourceMac[5]));

            // Bytes 12 and 13 hold the EtherType, high byte first (network order). For IPv4,
            // 0x0800 gives 0x08 then 0x00.
            int lEtherType = PacketBuilder.GetEtherType(m_packetInfo.EtherType);
            // For an ARP send, the EtherType bytes are the last filter entries, so any frame
            // longer than 13 bytes with the right destination and type is accepted.
            byte nHighByte = (byte) (lEtherType >> 8);
            byte nLowByte  = (byte)  lEtherType;
            m_expectedResponse.Add(new KeyValuePair<int, byte>(12, nHighByte));
            m_expectedResponse.Add(new KeyValuePair<int, byte>(13, nLowByte));

            // Offset 23 is the IPv4 protocol byte (14-byte Ethernet header plus 9), and 0x11 is
            // UDP.
            if (m_packetInfo.EtherType == "IPv4")
            {
                //
                // Build an IPv4 based packet of the protocol specified, defaults to UDP
                //
                m_expectedResponse.Add(new KeyValuePair<int, byte>(23, 0x11));      // UDP - protocol ID

                //
                // Form system IPv4 addresses
                //
                IPAddress destAddress = IPAddress.Parse(m_packetInfo.SourceIpAddress);
                byte[] destVals = destAddress.GetAddressBytes();
                for (int i = 0; i < destVals.Count(); ++i)
                {
                    m_expectedResponse.Add(new KeyValuePair<int, byte>(i + 30, destVals[i]));
                }

                //
                // Form UDP ports
                //
                nHighByte = (byte)  (m_packetInfo.DestUdpPort >> 8);
                // Offsets 34 and 35 are the UDP source port, which must be DestUdpPort, so the
                // reply comes from the port the command was sent to.
                nLowByte = (byte)  m_packetInfo.DestUdpPort;
                m_expectedResponse.Add(new KeyValuePair<int, byte>(34, nHighByte));
                m_expectedResponse.Add(new KeyValuePair<int, byte>(35, nLowByte));

                nHighByte = (byte) (m_packetInfo.SourceUdpPort >> 8);
                nLowByte = (byte) m_packetInfo.SourceUdpPort;
                // Offsets 36 and 37 are the UDP destination port, which must equal our
                // SourceUdpPort. With the defaults, 55555 is 0xD903, giving (36,0xD9) and
                // (37,0x03).
                m_expectedResponse.Add(new KeyValuePair<int, byte>(36, nHighByte));
                m_expectedResponse.Add(new KeyValuePair<int, byte>(37, nLowByte));
            }
        }

        /// <summary>
        /// Polls the open device until nMaxSecondsToWait whole seconds pass, keeping each frame
        /// that passes every m_expectedResponse check. An nMaxResponses of 0 means no limit; a
        /// positive value ends the wait as soon as that many are found. BuildExpectedResponse must
        /// run first, because the last entry's offset is read unconditionally.
        /// </summary>
        public List<DigiVit> WaitForResponses(int nMaxSecondsToWait, int nMaxResponses = 0)
        {
            List<DigiVit> digiVits = new List<DigiVit>();

            if (m_networkDevice == null)
            {
                return digiVits;
            }

            DateTime aWhileAgo = DateTime.Now;

            int nSeconds                                = 0;
            int nNumBytesToMatch                        = m_expectedResponse.Count;
            // The last entry has the highest offset, so a frame must be longer than it before the
            // checks index into the buffer.
            KeyValuePair<int, byte> matchingByte        = m_expectedResponse[nNumBytesToMatch - 1];
            int nIndexOfLastItemToMatch                 = matchingByte.Key;
            // Elapsed time is read before each capture call, so a frame read in the final moment
            // is still processed before the loop ends.
            while (nSeconds < nMaxSecondsToWait)
            {
                TimeSpan tsSpan     = System.DateTime.Now - aWhileAgo;
                nSeconds            = tsSpan.Seconds;

                RawCapture packet   = m_networkDevice.GetNextPacket(out PacketCapture e) == GetPacketStatus.PacketRead ? e.GetPacket() : null;
                if (packet != null)
                {
                    byte[] buf      = packet.Data;
                    int nPacketLen  = buf.Count();

                    if (nPacketLen > nIndexOfLastItemToMatch)
                    {
						bool bMatchFound = true;

                        foreach (KeyValuePair<int, byte> matchByte in m_expectedResponse)
                        {
                            // Check for bytes that we expect to see in the response
                            if (buf[matchByte.Key] != matchByte.Value)
                            {
								bMatchFound = false;
                                break;
                            }
                        }
						if (bMatchFound)
						{
							DigiVit digiVit		= new DigiVit();
							digiVit.LastRxPacket = new List<byte>(buf);

							// Bytes 6 to 11 are the Ethernet source, the replying unit. For
							// example, 0A 1B 2C 3D 4E 5F becomes "0A:1B:2C:3D:4E:5F", the format
							// FindIndex and the notes file compare against.
							Byte[] macAddr			= buf.Skip(6).Take(6).ToArray();
							digiVit.MacAddress		= string.Empty;
							for (int i = 0; i < macAddr.Length; ++i)
							{
								digiVit.MacAddress += string.Format("{0}", macAddr[i].ToString("X2"));
								if (i != macAddr.Length - 1)
								{
									digiVit.MacAddress += ":";
								}
							}

							// Only IPv4 frames of at least 30 bytes get an address from offsets 26
							// to 29, the IPv4 source; for ARP replies IpAddress stays null.
							if (nPacketLen >= 30)
							{
								if ((buf[12] == 0x08) && (buf[13] == 0x00))
								{
									digiVit.RawIpAddress	= new IPAddress(buf.Skip(26).Take(4).ToArray());
									digiVit.IpAddress		= digiVit.RawIpAddress.ToString();
								}
							}
							digiVits.Add(digiVit);
							// This break leaves the whole wait loop, not just the byte check, so
							// DoDigiVitCommand returns on its first match.
							if ((nMaxResponses > 0) && (digiVits.Count >= nMaxResponses))
							{
								break;
							}
						}
                    }
                }
            }
            return digiVits;
        }


        //
        // Inline call to broadcast an ARP request for 'rawTestAddress' and see if any device answers
        //  for it.
        //
        public bool ArpForAddress(Byte[] rawTestAddress)
        {
            // The frame is built as an ARP request for the tested address, sent to broadcast.
            m_packetInfo.EtherType = "ARP";
            m_packetInfo.DestMacAddress = m_strBroadcastMacAddress;
            m_packetInfo.DestIpAddress = new IPAddress(rawTestAddress).ToString();

            List<byte> rawPacket = m_packetBuilder.BuildPacket();
            m_networkDevice.SendPacket(rawPacket.ToArray());

            BuildExpectedResponse();

            //
            // Is another device using the fixed IP address? If so, don't overwrite static address command
            //
            List<DigiVit> digiVits = WaitForResponses(2);
            // Waits two seconds and accepts any ARP frame addressed to this adapter, then checks
            // each one for the tested address.
            if (digiVits.Count == 0)
            {
                //
                // Good - no response - address is not in use by another device
                //
                return true;
            }

            //
            // Loop through all responses & check if each one matches another device besides us
            //
            // Response packet is padded to 60 bytes total - ARP response is stored at offset 14 
            //
            foreach (DigiVit digiVit in digiVits)
            {
                // Offset 28 is 14 for the Ethernet header plus 14 into the ARP body, where the
                // sender's protocol address starts. A match means some device claims the tested
                // address.
                List<byte> activeRsp = digiVit.LastRxPacket;

                if (activeRsp.Count() > 31)
                {
                    if (activeRsp[28] == rawTestAddress[0] &&
                        activeRsp[29] == rawTestAddress[1] &&
                        activeRsp[30] == rawTestAddress[2] &&
                        activeRsp[31] == rawTestAddress[3])
                    {
                        //
                        // Bad - at least one response for an "in use" IPv4 address - do not overwrite address
                        //
                        return false;
                    }
                }
            }
            return true;
        }

        public void SendDigiVitsToCloud()
        {
            // The whole list becomes one indented JSON array in the DigiVitConverter shape, one
            // object per unit.
            string json = JsonConvert.SerializeObject(m_digiVits, m_jsonSettings);

            // The target URL comes from the CloudServerUrl application setting; the response body
            // is read to the end and discarded.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["CloudServerUrl"]);

            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            // Upload failures are ignored so that streaming keeps going.
            try
            {
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    streamReader.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }
        }

        //
        // Event handlers
        //
        private void DataGridView_SelectionChanged(object sender, EventArgs e)
        {
        }

        private void DataGridView_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a right-click on a data cell opens the menu, so the recorded row index is
            // always a real row.
            if (e.Button == MouseButtons.Right)
            {
                DataGridView.HitTestInfo hit = dataGridView.HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.Cell)
                {
                    //
                    // Track what was clicked
                    //
                    m_nDataGridRowClicked   = hit.RowIndex;
                    m_nDataGridColClicked   = hit.ColumnIndex;

                    if (m_contextMenu == null)
                    {
                        //
                        // Initialize the context menu first time through
                        //
                        //
                        // Create a context menu for this line item
                        //
                        m_contextMenu = new System.Windows.Forms.ContextMenu();

                        // The menu is built once and then reused, and every item's handler works
                        // on the row stored in m_nDataGridRowClicked at the last right-click.
                        MenuItem menuItemUpdateIp = new MenuItem("Update IPv4 Address");
                        MenuItem menuItemUpdate = new MenuItem("Update Reading");
                        MenuItem menuItemUpdateTemp = new MenuItem("Update Temperature");
                        MenuItem menuItemFFT = new MenuItem("Acquire FFT Data...");
                        MenuItem menuItemNotes = new MenuItem("Add Note...");
                        MenuItem menuItemCommand = new MenuItem("Send Command To...");

                        menuItemUpdateIp.Click += new EventHandler(UpdateIpAddress_Clicked);
                        menuItemUpdate.Click += new EventHandler(UpdateReading_Clicked);
                        menuItemUpdateTemp.Click += new EventHandler(UpdateTemp_Clicked);
                        menuItemFFT.Click += new EventHandler(AcquireFFTData_Clicked);
                        menuItemNotes.Click += new EventHandler(AddNote_Clicked);
                        menuItemCommand.Click += new EventHandler(SendCommand_Clicked);

                        m_contextMenu.MenuItems.Add(menuItemUpdateIp);
                        m_contextMenu.MenuItems.Add(menuItemUpdate);
                        m_contextMenu.MenuItems.Add(menuItemUpdateTemp);
                        m_contextMenu.MenuItems.Add(menuItemFFT);
                        m_contextMenu.MenuItems.Add(menuItemNotes);
                        m_contextMenu.MenuItems.Add(menuItemCommand);
                    }

                    //
                    // Show the context menu for whatever digiVIT is under the mouse cursor
                    //
                    m_contextMenu.Show(dataGridView, new System.Drawing.Point(e.X, e.Y));
                }
            }
        }

        private void UpdateIpAddress_Clicked(object sender, System.EventArgs e)
        {
            DigiVit digiVit = m_digiVits[m_nDataGridRowClicked];

            //
            // Find a new address before setting the new IP address. We have to do DHCP Discover with the
            //   actual IP address of the current digiVIT so the DHCP server doesn't send the 'OFFER' to
            //   our PC look-alike.
            //
            SendDigiVitCommand(digiVit, "U COLORADO");
            // The address change goes ahead only if the reply to the first command contains the
            // character '2'; otherwise the unit is left as it is.
            if (!digiVit.LastRxResponse.Contains("2"))
            {
                //
                // Error seen during response - most likely there is no DHCP server and the MAC addr in the
                //  current IP address is used to come up with a "link local address". scan through 
                //  169.254.*.0 windows to find a suitable new IP address to be used.
                //
                return;
            }

            //
            // Scan through all possible IP addresses within our network and see if we find
            //  one that *might* work
            //
            string strNextAddress = NetworkInformation.SearchForAddress(m_ipConfiguration);
            // Empty means no candidate address was found within the interface's network, so no
            // command is sent.
            if (strNextAddress == string.Empty)
            {
                return;
            }

            //
            // Convert string into 'wire representation'
            //
            bool bOk = IPAddress.TryParse(strNextAddress, out IPAddress newAddress);
            // The parse only validates the candidate; the command is built from the original
            // string.
            if (!bOk)
            {
                return;
            }

            //
            // And, finally, actually send the command
            //
            string strCommand = "SEA " + strNextAddress.Replace('.', ' ');
            SendDigiVitCommand(digiVit, strCommand);

            //
            // We may have a new IP address, now - update the display
            //
            SearchForDigiVits();
        }

        private void UpdateReading_Clicked(object sender, System.EventArgs e)
        {
            // Same as SendDigiVitCommand with MD, but written inline; the table is refreshed
            // whether or not a reply came.
            DigiVit digiVit = m_digiVits[m_nDataGridRowClicked];

            m_packetInfo.EtherType       = "IPv4";
            m_packetInfo.DestMacAddress  = digiVit.MacAddress;
            m_packetInfo.DestIpAddress   = digiVit.IpAddress;
            m_packetInfo.DigiVitCommand  = "MD";
            
            DoDigiVitCommand(digiVit);
            UpdateTable();
        }

        private void UpdateTemp_Clicked(object sender, System.EventArgs e)
        {
            // A MEK reply is stored unchanged as Temperature by UpdateDigiVitReading.
            DigiVit digiVit = m_digiVits[m_nDataGridRowClicked];

            m_packetInfo.EtherType       = "IPv4";
            m_packetInfo.DestMacAddress  = digiVit.MacAddress;
            m_packetInfo.DestIpAddress   = digiVit.IpAddress;
            m_packetInfo.DigiVitCommand  = "MEK";

            DoDigiVitCommand(digiVit);
            UpdateTable();
        }

        private void AcquireFFTData_Clicked(object sender, System.EventArgs e)
        {
            DigiVit digiVit = m_digiVits[m_nDataGridRowClicked];

            m_packetInfo.EtherType       = "IPv4";
            m_packetInfo.DestMacAddress  = digiVit.MacAddress;
            m_packetInfo.DestIpAddress   = digiVit.IpAddress;
            m_packetInfo.DigiVitCommand  = "RUR";

            // The RUR reply is taken as samples per second and turned into a wait for 512 samples.
            // For example, 256 gives 1/256 s, which is 3.90625 ms per sample and 2000 ms in total.
            // A missing, non-numeric or zero rate keeps 0.001, which gives 512 ms.
            float nAcquisitionTimeInMs  = 0.001f;
            if (DoDigiVitCommand(digiVit))
            {
                bool bOk = int.TryParse(digiVit.LastRxResponse, out int recvDataRate);
                if (bOk)
                {
                    if (recvDataRate > 0)
                    {
                        nAcquisitionTimeInMs = 1.0f / recvDataRate;
                    }
                }
            }
            nAcquisitionTimeInMs    *= 1000.0f;     // milliseconds
            nAcquisitionTimeInMs    *= 512;         // 512 measurements

            m_packetInfo.DigiVitCommand = "A";      // take a set of FFT measurements

            //
            // Start the data acquisition
            //
            if (DoDigiVitCommand(digiVit) == false)
            {
                return;
            }
            // Blocks the UI thread for the computed acquisition time before reading back.
            Thread.Sleep((int) nAcquisitionTimeInMs);

            //
            // Get all 512 values
            //
            for (int i = 0; i < 512; ++i)
            {
                // Values 0 to 511 are requested one command at a time. Each reply only overwrites
                // the row's last command and response, because UpdateDigiVitReading interprets
                // just MD and MEK.
                m_packetInfo.DigiVitCommand = String.Format("MB {0}", i);
                DoDigiVitCommand(digiVit);
            }
        }

        private void AddNote_Clicked(object sender, System.EventArgs e)
        {
            DigiVit digiVit = m_digiVits[m_nDataGridRowClicked];

            NoteForm dialog = new NoteForm(digiVit);
            dialog.ShowDialog();
            if (dialog.DialogResult == DialogResult.OK)
            {
                // Refreshes the grid so the edited note shows, since the dialog changed the bound
                // object directly.
                m_bindingSource.ResetBindings(false);

                // The notes file gets the same fields as the cloud upload, but ReadJson restores
                // only MacAddress and Note from it.
                // Stored units not found in this run keep their notes.
                List<DigiVit> digiVits = new List<DigiVit>(m_digiVits);
                if (m_storedDigiVits != null)
                {
                    digiVits.AddRange(m_storedDigiVits.Where(stored => FindIndex(stored) == -1));
                }
                string json = JsonConvert.SerializeObject(digiVits, m_jsonSettings);
                File.WriteAllText(m_strAppDataFileName, json);
                // The merged list becomes the new stored set, so later discoveries and saves see
                // the current notes.
                m_storedDigiVits = digiVits;
            }
        }

        private void SendCommand_Clicked(object sender, System.EventArgs e)
        {
            DigiVit digiVit = m_digiVits[m_nDataGridRowClicked];

            CommandForm dialog = new CommandForm(digiVit);
            dialog.ShowDialog();
            // Refreshes after the dialog closes, whatever its result, since the command dialog may
            // have changed the row object.
            m_bindingSource.ResetBindings(false);
        }

        private void btnRunDiscovery_Click(object sender, EventArgs e)
        {
            // Discovery waits four seconds on the UI thread, so a wait cursor is shown for that
            // time.
            Cursor.Current = Cursors.WaitCursor;
            SearchForDigiVits();
            Cursor.Current = Cursors.Default;
        }

        private void btnUpdateTemps_Click(object sender, EventArgs e)
        {
            // Same broadcast-and-merge flow as UpdateDigiVitReadings, but with MEK, so every
            // responding unit's Temperature is refreshed in one two-second window.
            if (m_networkDevice == null)
            {
                return;
            }
            m_packetInfo.DestMacAddress = m_strBroadcastMacAddress;
            m_packetInfo.DestIpAddress = m_ipConfiguration.RawBroadcastAddress.ToString();

            if (m_ipConfiguration.NetworkStatus != OperationalStatus.Up)
            {
                return;
            }

            //
            // Send a command and get the current reading
            //
            Cursor.Current = Cursors.WaitCursor;

            m_packetInfo.EtherType = "IPv4";
            m_packetInfo.DigiVitCommand = "MEK";

            List<byte> rawPacket = m_packetBuilder.BuildPacket();
            m_networkDevice.SendPacket(rawPacket.ToArray());

            BuildExpectedResponse();

            List<DigiVit>  digiVits = WaitForResponses(2);
            PacketParser.ParseResponsePackets(digiVits, m_packetInfo.DigiVitCommand);
            foreach (DigiVit digiVit in digiVits)
            {
                UpdateDigiVitReading(digiVit);
            }
            UpdateTable();

            Cursor.Current = Cursors.Default;
        }

        private void btnUpdateReadings_Click(object sender, EventArgs e)
        {
            if (m_networkDevice == null)
            {
                return;
            }
            // UpdateDigiVitReadings repeats the null check and also returns when the link is not
            // Up.
            UpdateDigiVitReadings();
        }

        private void btnSendToCloud_Click(object sender, EventArgs e)
        {
            // Toggles streaming. Starting switches the timer's purpose to STREAM_TO_CLOUD with a
            // 5-second interval; stopping only stops the timer and leaves that purpose set.
            if (m_timer.Enabled)
            {
                btnSendToCloud.Text = "Stream Data to Cloud";
                m_timer.Stop();
            }
            else
            {
                btnSendToCloud.Text = "Stop Streaming to Cloud";
                m_currentFunction = TimerFunction.STREAM_TO_CLOUD;
                m_timer.Interval = 5000;
                m_timer.Start();
            }
        }
    }
}
