/*
 * Bridges a phone on the local network and a Bluetooth LE peripheral. While idle it scans for
 * advertisements, ages scanned peripherals out on a 500 ms timer, and answers UDP requests. A UDP
 * request can list the valid loggers, or pick one by name, which gets a reply with the TCP
 * server's details. When a TCP client connects, scanning stops and a connect, an attribute search
 * and a configuration write follow; the next completed procedure starts two polling threads. One
 * thread cuts length-prefixed phone frames into Bluetooth fragments and writes them to the found
 * characteristic; the other reassembles notifications by packet ID and sends them back as
 * length-prefixed TCP frames. A TCP disconnect tears this down and resumes scanning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Linq;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;

namespace TeldaLio
{
    public class ProxyServer
    {
        //CONSTANTS
        private const int MAX_WIFI_FRAME_SIZE = 1400;
        private const string MIRORIA_SERVICE_UUID = "66215992CEBB4E2A912D720154727A54";
        private const string MIRORIA_CHARACTERISTIC_UUID = "DCD78097D0AA40FAB8C28884BE35B61F";
        /// <summary>
        /// ClientInfoReceived matches the characteristic by this suffix alone, with EndsWith, not
        /// by the full UUID.
        /// </summary>
        private const string MIRORIA_SHORT_CHARACTERISTIC_UUID = "B61F";
        /// <summary>
        /// ClientInfoReceived compares the reported UUID to this exactly; under the Bluetooth GATT
        /// standard 2902 is the client characteristic configuration descriptor.
        /// </summary>
        private const string CLIENT_CONFIG_UUID = "2902";
        private const int PACKET_STACK_SIZE = 256;
        /// <summary>
        /// Milliseconds for the one-shot reconnect watchdog. While it runs, a Bluetooth link drop
        /// triggers a new connect instead of closing the phone's TCP connection.
        /// </summary>
        private const int RECON_TIMEOUT = 5000;

        //VARIABLES FOR TESTING
        int StartTime;
        int EndTime;
        [DllImport("Kernel32.dll", EntryPoint = "GetTickCount", SetLastError = true)]
        public static extern int GetTickCount();
        /// <summary>
        /// ProcedureComplete moves from DiscoverServices to Connecting after the configuration
        /// write, and BluetoothDeviceDisconnected puts it back to DiscoverServices.
        /// </summary>
        enum DiscoveryState { DiscoverServices, DiscoverCharacteristics, FindInfo, Connecting }

        /**
         * 
         * PROXYSERVER FIELDS & PROPERTIES
        */
        private DiscoveryState _DiscoveryState;
        private Boolean _ServiceFound;
        private ushort _ServiceStartHandle;
        private ushort _ServiceEndHandle;
        private Boolean _CharacteristicFound;
        private ushort _CharacteristicHandle;
        private Boolean _ConfigFound;
        private ushort _ConfigHandle;

        //Network Objects
        private TCPServer _TCPServer;
        private UDPListener _Listener;
        private BlueToothPort _BTPort;
        private Boolean _ServiceRunning;

        //Incomplete TCP Byte Stream Frame
        private byte[] _BytesLeft;

        //Bluetooth Control
        private Boolean _PeripheralConnected;
        private Thread _WiFiThread;
        private Boolean _WiFiRunning;
        private Thread _BTThread;
        private Boolean _BTRunning;
        private static int _CommsLock;

        //Threadsafe Queues and Stacks
        private ConcurrentDictionary<string, BluetoothPeripheral> _Peripherals;
        /// <summary>
        /// 0xFF marks that no link handle is held. It is set in the constructor, after a failed
        /// connect and on every teardown, and the handle is passed to every attribute read and
        /// write.
        /// </summary>
        private byte _PeripheralHandle;
        private ConcurrentQueue<byte[]> _WiFiQueue;
        private ConcurrentQueue<byte[]> _BTQueue;
        /// <summary>
        /// Partly received packets, indexed by PacketID. TCPClientDisconnected replaces the array
        /// so that fragments from an old link are not completed on the next one.
        /// </summary>
        private MIRORIAPacket[] _MIRORIAPacketStack;

        //Timer Variables
        private System.Threading.Timer _AliveCountTimer;
        private TimerCallback _AliveTimerCallback;

        //TeldaLio Variables
        private string _BTLoggerName;
        private BluetoothPeripheral _SelectedPeripheral;

        ///Reconnection Watchdog Timer
        private bool _TryReconnect;
        /// <summary>
        /// _TryReconnect stays true from ConnectToPeripheral until this timer elapses or the phone
        /// disconnects.
        /// </summary>
        private System.Timers.Timer _ReconTimeout;

        public Boolean ServiceRunning { get { return _ServiceRunning; } }

        /// <summary>
        /// Subscribes to every BlueToothPort, TCPServer and UDPListener event once; nothing is
        /// opened or started until StartService.
        /// </summary>
        public ProxyServer()
        {
            _ServiceRunning = false;
            _PeripheralHandle = 0xFF;
            _BTLoggerName = "";

            _ServiceFound = false;
            _CharacteristicFound = false;
            _ConfigFound = false;

            _Peripherals = new ConcurrentDictionary<string, BluetoothPeripheral>();
            _WiFiQueue = new ConcurrentQueue<byte[]>();
            _BTQueue = new ConcurrentQueue<byte[]>();

            _BTPort = new BlueToothPort();
            _BTPort.AdvertPacketReceived += this.AdvertPacketReceived;
            _BTPort.BluetoothDeviceConnected += this.BluetoothDeviceConnected;
            _BTPort.BluetoothDeviceDisconnected += this.BluetoothDeviceDisconnected;
            _BTPort.AttributeFound += this.BluetoothAttributeFound;
            _BTPort.ProcedureComplete += this.ProcedureComplete;
            _BTPort.AttributeValueReceived += this.AttributeValueReceived;
            _BTPort.ClientInfoReceived += this.ClientInfoReceived;
            _PeripheralConnected = false;

            _TCPServer = new TCPServer();
            _TCPServer.TCPClientConnected += this.TCPClientConnected;
            _TCPServer.TCPClientDisconnected += this.TCPClientDisconnected;
            _TCPServer.ClientPacketReceived += this.TCPClientPacketReceived;

            _Listener = new UDPListener();
            _Listener.PacketReceived += this.UDPPacketReceived;

            _MIRORIAPacketStack = new MIRORIAPacket[PACKET_STACK_SIZE];

            _ReconTimeout = new System.Timers.Timer();
            _ReconTimeout.Interval = RECON_TIMEOUT;
            _ReconTimeout.Elapsed += ConnectionTimeout;
            // With AutoReset false, each Start fires Elapsed at most once, so ConnectionTimeout
            // runs once per connect attempt.
            _ReconTimeout.AutoReset = false;
        }

        /** 
         * 
         * Public method that calls private methods to initialize the internal
         * BGAPI, bluetooth and tcp server modules.  This is called from the GUI
         * to 'Start' the service
        */
        public Boolean StartService()
        {
            //BlueGiga module first
            if(_BTPort.Open() == false)
            {
                // If the port cannot be opened, nothing else is started and ServiceRunning stays
                // false.
                return false;
            }

            //BTModule is open, so start device discovery
             StartDiscovering();
            // Scanning, the TCP listener and the UDP listener all run together until a phone
            // connects over TCP.
            _TCPServer.Start();
            _Listener.StartListening();
            _ServiceRunning = true;
            return true;
        }

        /**
         * 
         * Public method that is called by the GUI to 'Stop' the service
         * this will terminate the threads that were created...
        */
        public void StopService()
        {
            // Cleared first so that a TCP disconnect handled during shutdown does not restart
            // scanning and listening in TCPClientDisconnected.
            _ServiceRunning = false;
            _TCPServer.Stop();
            // CloseClientConnection marks the close as manual, so TCPServer raises no
            // TCPClientDisconnected. The Bluetooth and thread cleanup that handler would do is
            // therefore done below.
            _TCPServer.CloseClientConnection();
            _Listener.StopListening();
            StopDiscovering();
            _BTPort.DisconnectFromPeripheral(_PeripheralHandle);
            _PeripheralHandle = 0xFF;

            _BTPort.Close();
            // Joins both comms threads; each leaves its loop on its next pass once its flag is
            // cleared.
            StopCommsThreads();
        }

        /**
         * Reset the attached module and re-establish the com port, then say hello.
        */
        Boolean ResetModule()
        {
            if (BGCommands.System_Reset() == false)
            {
                return false;
            }
            Thread.Sleep(1000);
            if (_BTPort.Open() == false)
            {
                return false;
            }
            if (BGCommands.System_Hello() == false)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Swaps in a new, empty dictionary, so every scanned peripheral is forgotten; later
        /// adverts fill the new one.
        /// </summary>
        public void ClearLoggerList()
        {
            _Peripherals = new ConcurrentDictionary<string, BluetoothPeripheral>();
        }

        /** 
         * 
         * This method decrements the 'AliveCount' of the BLE peripherals. 
         * If a 'BLE peripheral has a AliveCount of 0, it is removed from the Peripherals list.  This 
         * method is triggered on a timer.
        */
        private void AliveCounterCallback(Object StateInfo)
        {
            // ConcurrentDictionary.Keys is a snapshot, so adds and removals during the loop do not
            // break the iteration; TryGetValue skips entries removed since.
            ICollection<string> Peripherals = _Peripherals.Keys;
            foreach (string Address in Peripherals)
            {
                BluetoothPeripheral ThisPeripheral;
                if (_Peripherals.TryGetValue(Address, out ThisPeripheral))
                {
                        // Each tick takes one from the count and AdvertPacketReceived restores it,
                        // so a peripheral stays only while its adverts keep arriving. With the 500
                        // ms period, a count reset to N drops it about N × 500 ms after its last
                        // advert.
                        ThisPeripheral.DecAliveCount();
                        if (ThisPeripheral.AliveCount == 0)
                        {
                            _Peripherals.TryRemove(Address, out ThisPeripheral);
                        }
                        else
                        {
                            // Writes the same object back under its address; this only has an
                            // effect if the entry was removed meanwhile, in which case it is added
                            // again.
                            _Peripherals.AddOrUpdate(ThisPeripheral.Address, ThisPeripheral, (key, oldValue) => ThisPeripheral);
                        }
                }
            }
        }

        /** 
         * 
         * Method called when the UDPListener receives any data.  THis method 
         * will determine the data needed from the smart phone client and will
         * respond accordingly
        */
        private void UDPPacketReceived(Object sender, UDPListener.UDPEventArgs e)
        {
            // A payload shorter than four bytes cannot hold the request byte and is ignored.
            if (e.Payload == null || e.Payload.Length < 4)
            {
                return;
            }
            // The fourth byte selects the request: 0x30 asks for the list of loggers and 0x34
            // selects one by name. Other values get no reply.
            if (e.Payload[3] == 0x30)
            {
                HandleMIRORIA0(e.ClientAddress);
            }
            else if (e.Payload[3] == 0x34)
            {
                HandleMIRORIA4(e);
            }
        }

        private void HandleMIRORIA0(IPEndPoint ClientEndpoint)
        {
            foreach (BluetoothPeripheral Device in _Peripherals.Values)
            {
                if (Device.LoggerIsValid == true)
                {
                    // One reply datagram goes out per peripheral whose LoggerIsValid is true; if
                    // none qualify, the client gets nothing back.
                    FakeLogger FakeMIRORIA = new FakeLogger("0.0.0.0", Device.Address, Device.CompleteLocalName, 0, 10);
                    _Listener.SendReply(ClientEndpoint, FakeMIRORIA.DetailsByteStream);
                }
            }
        }
        private void HandleMIRORIA2(IPEndPoint ClientEndpoint)
        {
            _Listener.SendReply(ClientEndpoint, _TCPServer.DetailsByteStream);
        }
        /// <summary>
        /// The name runs from byte 5 to the end and is decoded as UTF-8; for example, a 12-byte
        /// payload yields a 7-byte name. _SelectedPeripheral is overwritten even when the lookup
        /// fails, so the next TCP connect uses the result of the last request.
        /// </summary>
        private void HandleMIRORIA4(UDPListener.UDPEventArgs e)
        {
            // A payload of exactly five bytes passes this check and gives an empty name.
            if (e.Payload.Length < 5)
            {
                return;
            }
            byte[] NameBytes = new byte[e.Payload.Length - 5];
            Array.Copy(e.Payload, 5, NameBytes, 0, e.Payload.Length - 5);
            _BTLoggerName = Encoding.UTF8.GetString(NameBytes);
            _SelectedPeripheral = FindPeripheral(_BTLoggerName);
            if(_SelectedPeripheral == null)
            {
                return;
            }
            // The reply carries the TCP server's address and port, and only goes out when a match
            // exists.
            _Listener.SendReply(e.ClientAddress, _TCPServer.DetailsByteStream);
        }

        /// <summary>
        /// Runs on TCPServer's listen thread right after a client is accepted.
        /// </summary>
        private void TCPClientConnected(Object sender, EventArgs e)
        {
            // Scanning stops before the connect, and the peripheral list is then dropped;
            // _SelectedPeripheral still holds the object chosen by the last name request.
            StopDiscovering();
            if(_AliveCountTimer != null)
            {
                // Change with Infinite halts further ticks without disposing the timer;
                // StartDiscovering disposes and replaces it later.
                _AliveCountTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            _Listener.StopListening();
            //Empty the scanned peripherals dictionary of any scanned peripherals
            _Peripherals = new ConcurrentDictionary<string, BluetoothPeripheral>();

            ConnectToPeripheral();
        }

        /// <summary>
        /// Runs on TCPServer's client thread when the peer goes away, but not after
        /// CloseClientConnection.
        /// </summary>
        private void TCPClientDisconnected(Object sender, EventArgs e)
        {
            // The threads are joined before the queues and the reassembly array are replaced, so
            // neither thread still holds the old ones.
            StopCommsThreads();
            if(_ReconTimeout != null)
            {
                _ReconTimeout.Stop();
            }
            // The reconnect window is closed before the Bluetooth disconnect below, so
            // BluetoothDeviceDisconnected does not start a new connect attempt.
            _TryReconnect = false;
            _BytesLeft = null;
            _WiFiQueue = new ConcurrentQueue<byte[]>();
            _BTQueue = new ConcurrentQueue<byte[]>();
            _MIRORIAPacketStack = new MIRORIAPacket[PACKET_STACK_SIZE];
            _BTPort.DisconnectFromPeripheral(_PeripheralHandle);
            _BTPort.ClearRxQueue();
            _PeripheralHandle = 0xFF;
            _PeripheralConnected = false;
            // Only a running service goes back to idle mode. Start launches a new listen thread
            // because the previous one exited after accepting this client.
            if (_ServiceRunning)
            {
                StartDiscovering();
                _TCPServer.Start();
                _Listener.StartListening();
            }
        }

        private void TCPClientPacketReceived(Object sender, TCPServer.TCPEventArgs e)
        {
            // One read may hold several frames or part of one. ParsePacket returns only complete
            // payloads, in order, and keeps the rest for the next read.
            ArrayList Payloads = ParsePacket(e.Payload);
            foreach (byte[] Payload in Payloads)
            {
                _WiFiQueue.Enqueue(Payload);
            }
        }

        /// <summary>
        /// A frame is an 8-byte length read with BitConverter.ToInt64 in host byte order, then that
        /// many payload bytes. Example: a 3-byte leftover plus a 20-byte read gives 23 bytes. If
        /// the first length is 10, bytes 8 to 17 become one payload, and the last 5 bytes, too few
        /// for a length field, become the new _BytesLeft.
        /// </summary>
        private ArrayList ParsePacket(byte[] BytesReceived)
        {
            ArrayList Payloads = new ArrayList();
            int FrameStart = 0;
            int LengthFieldSize = 8;
            byte[] LengthBytes = new byte[LengthFieldSize];
            long PacketLength = 0;

            //prepend any incomplete frame left over from the previous read
            if (_BytesLeft != null && _BytesLeft.Length > 0)
            {
                byte[] Joined = new byte[_BytesLeft.Length + BytesReceived.Length];
                Array.Copy(_BytesLeft, 0, Joined, 0, _BytesLeft.Length);
                Array.Copy(BytesReceived, 0, Joined, _BytesLeft.Length, BytesReceived.Length);
                BytesReceived = Joined;
            }
            // Cleared here so that a pass ending exactly on a frame boundary leaves nothing
            // behind.
            _BytesLeft = null;

            try
            {
                while (FrameStart < BytesReceived.Length)
                {
                    //do we have enough receieved bytes for the length byte?
                    if (FrameStart + LengthFieldSize > BytesReceived.Length)
                    {
                        _BytesLeft = new byte[BytesReceived.Length - FrameStart];
                        Array.Copy(BytesReceived, FrameStart, _BytesLeft, 0, (BytesReceived.Length - FrameStart));
                        break;
                    }

                    //set the number of bytes to store the packet length
                    Array.Copy(BytesReceived, FrameStart, LengthBytes, 0, LengthFieldSize);
                    //packet length is held in the first 8 bytes
                    PacketLength = BitConverter.ToInt64(LengthBytes, 0);

                    //a length that no frame can have means the stream is out of step, so drop what is buffered
                    if (PacketLength < 0 || PacketLength > int.MaxValue - LengthFieldSize)
                    {
                        _BytesLeft = null;
                        break;
                    }

                    //check for the length of the frame received against the packet length value to see if we have a full payload to transmit.  if not, get out.
                    if (FrameStart + LengthFieldSize + PacketLength > BytesReceived.Length)
                    {
                        // The partial frame is kept with its length field, so the next read
                        // restarts parsing at that length.
                        _BytesLeft = new byte[BytesReceived.Length - FrameStart];
                        Array.Copy(BytesReceived, FrameStart, _BytesLeft, 0, (BytesReceived.Length - FrameStart));
                        break;
                    }

                    //Copy the peripheral payload from TCPClient stream.
                    byte[] CurrentPayload = new byte[PacketLength];
                    Array.Copy(BytesReceived, FrameStart + LengthFieldSize, CurrentPayload, 0, PacketLength);

                    Payloads.Add(CurrentPayload);
                    FrameStart = FrameStart + LengthFieldSize + (int)PacketLength;
                }
            }
            catch
            {
                // Any exception ends parsing and returns the payloads found so far; _BytesLeft
                // keeps whatever was set before the failure.
                return Payloads;
            }

            return Payloads;
        }

        /// <summary>
        /// Also called from TCPClientDisconnected to go back to idle, and each call empties the
        /// peripheral list and restarts the alive timer. The scan interval and window of 200 units
        /// of 0.625 ms are both 125 ms.
        /// </summary>
        private Boolean StartDiscovering()
        {
            //Scan parameters, Inervals and window are in 0.625ms
            if(BGCommands.Gap_SetScanParameters(200, 200, true) == false)
            {
                return false;
            }

            //Start scanning...
            _Peripherals = new ConcurrentDictionary<string, BluetoothPeripheral>();
            // A failure here returns before the alive timer is created, so no aging runs after a
            // failed start.
            if (BGCommands.Gap_StartScanning(BGBase.GapDiscoverMode.General_Discoverable) == false)
            {
                return false;
            }

            //Start timer to check peripheral 'AliveCount' 
            if (_AliveCountTimer != null)
            {
                // Disposing the old timer stops two timers from running AliveCounterCallback after
                // repeated starts.
                _AliveCountTimer.Dispose();
            }
            _AliveTimerCallback = new TimerCallback(AliveCounterCallback);
            // The first tick comes 500 ms after start and then one every 500 ms, on a thread-pool
            // thread.
            _AliveCountTimer = new System.Threading.Timer(_AliveTimerCallback, null, 500, 500);

            return true;
        }

        /**
         * 
         * This stops the bluetooth module -- this is called no matter if we are about
         * to connect or if the TCP client is disconnected
         * 
        */
        private void StopDiscovering()
        {
            // Also called from TCPClientConnected and StopService; the alive timer is paused here,
            // not disposed.
            BGCommands.Gap_StopScanning();
            if(_AliveCountTimer != null)
            {
                _AliveCountTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /* 
         * This method is called when an advertisement packet is received.  Check for 
         * a number of pertinent pieces of data and parse accordingly
        */
        private void AdvertPacketReceived(Object sender, AdvertEventArgs e)
        {
            // A new address is added as received. For a known address, the stored object is
            // updated in place and its alive count reset, so the dictionary keeps the same object.
            BluetoothPeripheral NewPeripheral = e.Peripheral;

            //Dictionary is keyed by address...
            BluetoothPeripheral KnownPeripheral = FindPeripheral(NewPeripheral);
            if (KnownPeripheral == null)
            {
                // TryAdd returns false if the address was added meanwhile, and that advert is then
                // dropped.
                _Peripherals.TryAdd(NewPeripheral.Address, NewPeripheral);
            }
            else
            {
                //Update Peripheral with new data, reset alivecount
                KnownPeripheral.UpdateAdvertisementData(e.AdvertData);
                KnownPeripheral.ResetAliveCount();
                _Peripherals.AddOrUpdate(KnownPeripheral.Address, KnownPeripheral, (key, oldValue) => KnownPeripheral);
            }
        }

        /*
         * Return the matching Bluetooth peripheral from the Scanned Peripherals Dictionary
        */
        private BluetoothPeripheral FindPeripheral(BluetoothPeripheral NewPeripheral)
        {
            // Matches by address only, which gives the same result as TryGetValue on
            // NewPeripheral.Address. It returns null when the address is unknown or was removed
            // after the key snapshot.
            ICollection<string> Peripherals = _Peripherals.Keys;
            foreach (string Address in Peripherals)
            {
                if (Address == NewPeripheral.Address)
                {
                    BluetoothPeripheral ThisPeripheral;
                    if (_Peripherals.TryGetValue(Address, out ThisPeripheral))
                    {
                        return ThisPeripheral;
                    }
                    return null;
                }
            }
            return null;
        }

        /*
        * Return the matching Bluetooth peripheral from the Scanned Peripherals Dictionary
       */
        private BluetoothPeripheral FindPeripheral(string PeripheralName)
        {
            // Returns the first peripheral whose CompleteLocalName equals the name exactly, case
            // included. If several peripherals share a name, the one returned depends on the
            // dictionary's enumeration order, which is unspecified.
            BluetoothPeripheral ThisPeripheral = null;
            ICollection<string> Peripherals = _Peripherals.Keys;
            foreach (string Address in Peripherals)
            {
                if (_Peripherals.TryGetValue(Address, out ThisPeripheral))
                {
                    if (ThisPeripheral.CompleteLocalName == PeripheralName)
                    {
                        return ThisPeripheral;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Called on TCP connect, and again from BluetoothDeviceDisconnected while _TryReconnect
        /// holds; each call restarts the 5000 ms watchdog.
        /// </summary>
        private void ConnectToPeripheral()
        {
            //This is used when the peripheral NEEDS to be reconnect to.
            _TryReconnect = true;

            //Established a watchdog timer for connection...set to 5000ms
            _ReconTimeout.Interval = RECON_TIMEOUT;
            _ReconTimeout.Start();
            // Discards anything already queued from the module before this attempt starts.
            _BTPort.ClearRxQueue();
            // The handle is written through out. On failure it is set back to the 0xFF no-link
            // value.
            if (_BTPort.ConnectToPeripheral(_SelectedPeripheral, out _PeripheralHandle) == false)
            {
                _PeripheralHandle = 0xFF;
            }
        }

        /**
         * Watchdog Connection timeout
         */
        private void ConnectionTimeout(Object sender, EventArgs e)
        {
            // This closes the reconnect window, so a later link drop closes the phone's TCP
            // connection instead of reconnecting.
            _ReconTimeout.Stop();
            _TryReconnect = false;
        }

        /// <summary>
        /// Starts a search over the whole attribute handle range, 0x0001 to 0xFFFF;
        /// ClientInfoReceived and ProcedureComplete then finish the setup.
        /// </summary>
        private void BluetoothDeviceConnected(Object sender, EventArgs e)
        {
            _PeripheralConnected = true;
            //Startrt service discovery to connect to the MIRORIA Proxy
            BGCommands.AttributeClient_FindInfo(_PeripheralHandle, 0x0001, 0xFFFF);
        }
        /// <summary>
        /// Discovery state is reset, so the next link is discovered afresh. While the reconnect
        /// window is open, a link drop triggers another connect attempt; otherwise the phone is
        /// disconnected.
        /// </summary>
        private void BluetoothDeviceDisconnected(Object sender, EventArgs e)
        {
            _PeripheralConnected = false;
            _DiscoveryState = DiscoveryState.DiscoverServices;
            _ServiceFound = false;
            _CharacteristicFound = false;
            _ConfigFound = false;
            if(_TryReconnect)
            {
                ConnectToPeripheral();
                return;
            }
            // CloseClientConnection marks this as a manual close, so TCPClientDisconnected and its
            // cleanup do not run on this path.
            _TCPServer.CloseClientConnection();
        }
        /// <summary>
        /// Records the handle range of the service whose UUID string equals MIRORIA_SERVICE_UUID,
        /// but only in DiscoverServices; reports in any other state are ignored.
        /// </summary>
        private void BluetoothAttributeFound(Object sender, ServiceEventArgs e)
        {
            switch (_DiscoveryState)
            {
                case DiscoveryState.DiscoverServices:
                    if (e.ServiceUUID == MIRORIA_SERVICE_UUID)
                    {
                        _ServiceStartHandle = e.StartHandle;
                        _ServiceEndHandle = e.EndHandle;
                        _ServiceFound = true;
                    }
                    break;
                default:
                    break;
            }
        }
        private void AttributeValueReceived(Object sender, ClientValueEventArgs e)
        {
            // Each notification is queued whole, one entry per event; the WiFi thread parses the
            // fragment later.
            _BTQueue.Enqueue(e.Payload);
        }
        private void ClientInfoReceived(Object sender, ClientInfoEventArgs e)
        {
            // The first attribute whose UUID ends in the short suffix is taken, and later matches
            // are ignored.
            if (e.UUID.EndsWith(MIRORIA_SHORT_CHARACTERISTIC_UUID) && _CharacteristicFound == false)
            {
                _CharacteristicFound = true;
                _CharacteristicHandle = e.CharacteristicHandle;
            }
            // A config descriptor counts only after the characteristic has been found, and only
            // the first one is kept, so config entries reported before the characteristic are
            // skipped.
            if(e.UUID == CLIENT_CONFIG_UUID && _ConfigFound == false && _CharacteristicFound == true)
            {
                _ConfigFound = true;
                _ConfigHandle = e.CharacteristicHandle;
            }
        }
        private void ProcedureComplete(Object sender, EventArgs e)
        {
            switch (_DiscoveryState)
            {
                case DiscoveryState.DiscoverServices:
                    // Nothing happens until both handles are known; a search that ends without
                    // them leaves the state at DiscoverServices.
                    if (_CharacteristicFound && _ConfigFound)
                    {
                        // Writes 0x0001, low byte first, to the configuration descriptor; under
                        // GATT this value enables notifications from the characteristic.
                        byte[] Indicate = new byte[2];
                        Indicate[0] = 0x01;
                        Indicate[1] = 0x00;
                        if (BGCommands.AttributeClient_AttributeWrite(_PeripheralHandle, _ConfigHandle, Indicate) == false)
                        {
                            // If the write command fails, the state stays at DiscoverServices and
                            // the comms threads are not started.
                            return;
                        }
                        _DiscoveryState = DiscoveryState.Connecting;
                    }
                    break;
                case DiscoveryState.Connecting:
                    // The completion that arrives in Connecting state starts the threads. A repeat
                    // is harmless because StartCommsThreads skips threads that already exist.
                    StartCommsThreads();
                    EndTime = GetTickCount();
                    string Test = String.Format("Connection time was: {0}", EndTime - StartTime);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each thread is created only when its field is null, so a second call while the threads
        /// run has no effect.
        /// </summary>
        private void StartCommsThreads()
        {
            if (_WiFiThread == null)
            {
                _WiFiThread = new Thread(WiFiThreadProc);
                _WiFiRunning = true;
                _WiFiThread.Start();
            }

            if (_BTThread == null)
            {
                _BTThread = new Thread(BluetoothThreadProc);
                _BTRunning = true;
                _BTThread.Start();
            }
        }

        /// <summary>
        /// A thread exits at its next loop test once its flag is cleared; nulling the fields lets
        /// StartCommsThreads create new threads later.
        /// </summary>
        private void StopCommsThreads()
        {
            if (_WiFiThread != null)
            {
                _WiFiRunning = false;
                _WiFiThread.Join();
                _WiFiThread = null;
            }

            if (_BTThread != null)
            {
                _BTRunning = false;
                _BTThread.Join();
                _BTThread = null;
            }
        }

        /// <summary>
        /// Takes Bluetooth notifications off _BTQueue and reassembles fragments by PacketID in
        /// _MIRORIAPacketStack, whose 256 slots match a byte-sized ID. Each completed packet is
        /// sent to the phone as one or more length-prefixed frames, and its slot is cleared so the
        /// ID can be reused.
        /// </summary>
        private void WiFiThreadProc()
        {
            byte[] CurrentPayload;
            while (_WiFiRunning)
            {
                if (_BTQueue.Count > 0)
                {
                    if (_BTQueue.TryDequeue(out CurrentPayload))
                    {
                        MIRORIAFragment Fragment = new MIRORIAFragment();
                        Fragment.ParseFragment(CurrentPayload);

                        MIRORIAPacket Packet;
                        // A slot holds the packet being built for that ID, and an empty slot
                        // starts a new one.
                        Packet = _MIRORIAPacketStack[Fragment.PacketID];
                        if (Packet == null)
                        {
                            Packet = new MIRORIAPacket();
                        }
                        if (Packet.AddFragment(Fragment) == false)
                        {
                            // A rejected fragment is dropped and its slot is left as it was; this
                            // path also skips the 1 ms sleep.
                            continue;
                        }
                        if (Packet.FullPacket)
                        {
                            byte[][] Frames;
                            // A payload over 1400 bytes goes as several frames; for example, 3000
                            // bytes go as 1400, 1400 and 200.
                            if (Packet.PayloadLength > MAX_WIFI_FRAME_SIZE)
                            {
                                Frames = SplitDataIntoFrames(Packet.Payload);
                            }
                            else
                            {
                                // Copies only PayloadLength bytes, so the frame length follows the
                                // packet's stated length, not the length of the Payload array.
                                Frames = new byte[1][];
                                Frames[0] = new byte[Packet.PayloadLength];
                                Array.Copy(Packet.Payload, 0, Frames[0], 0, Packet.PayloadLength);
                            }
                            foreach (byte[] Frame in Frames)
                            {
                                SendWifiFrame(Frame);
                            }

                            _MIRORIAPacketStack[Packet.PacketID] = null;
                        }
                        else
                        {
                            _MIRORIAPacketStack[Fragment.PacketID] = Packet;
                        }
                    }
                }
                // The 1 ms sleep keeps the polling loop from spinning while the queue is empty.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Every frame is 1400 bytes except the last, which holds the remainder, and an exact
        /// multiple has no short frame. For 2800 bytes, FramesCount is 2, and at Counter 1400 the
        /// test 2800 &gt;= 2800 makes the second full frame the last one. Empty input gives an
        /// empty array.
        /// </summary>
        private byte[][] SplitDataIntoFrames(byte[] Data)
        {
            int FramesCount = Data.Length / MAX_WIFI_FRAME_SIZE;
            if (Data.Length % MAX_WIFI_FRAME_SIZE > 0)
            {
                FramesCount += 1;
            }
            int FrameIndex = 0;
            byte[][] Frames = new byte[FramesCount][];
            for (int Counter = 0, Offset = 0; Counter + Offset < Data.Length; Counter += MAX_WIFI_FRAME_SIZE)
            {
                if (Counter + MAX_WIFI_FRAME_SIZE >= Data.Length)
                {
                    Frames[FrameIndex] = new byte[Data.Length - Counter];
                    Array.Copy(Data, Counter, Frames[FrameIndex], 0, Data.Length - Counter);
                    break;
                }
                Frames[FrameIndex] = new byte[MAX_WIFI_FRAME_SIZE];
                Array.Copy(Data, Counter, Frames[FrameIndex++], 0, MAX_WIFI_FRAME_SIZE);
            }
            return Frames;
        }

        /// <summary>
        /// Prefixes an 8-byte little-endian length: bytes 0 to 3 get the length, low byte first,
        /// and bytes 4 to 7 stay zero. For example, 1400 (0x578) gives 0x78, 0x05 and then six
        /// zeros, which ToInt64 on a little-endian host reads back as 1400.
        /// </summary>
        private void SendWifiFrame(byte[] Frame)
        {
            ulong Length = (ulong)Frame.Length;
            // Starts at 256^3, so the loop fills byte 3 down to byte 0, the most significant byte
            // first.
            ulong Divisor = (ulong)Math.Pow(0x100, 3);
            ulong ByteValue = 0;
            byte[] Data = new byte[Frame.Length + 8];

            Data[7] = 0x00;
            Data[6] = 0x00;
            Data[5] = 0x00;
            Data[4] = 0x00;
            for (int Counter = 3; Counter >= 0; Counter--)
            {
                ByteValue = Length / Divisor;
                Data[Counter] = (byte)ByteValue;
                Length -= ByteValue * Divisor;
                Divisor >>= 8;
            }
            Array.Copy(Frame, 0, Data, 8, Frame.Length);
            _TCPServer.ClientSendData(Data);
        }

        /// <summary>
        /// Phone payloads wait in _WiFiQueue while no link is up. Once connected, each payload is
        /// cut into fragments by FormatForTransfer and written, in order, to the characteristic
        /// handle found during discovery.
        /// </summary>
        private void BluetoothThreadProc()
        {
            byte[] CurrentPayload;
            while (_BTRunning)
            {
                if (_PeripheralConnected == false)
                {
                    Thread.Sleep(1);
                    continue;
                }
                if (_WiFiQueue.Count > 0)
                {
                    if (_WiFiQueue.TryDequeue(out CurrentPayload))
                    {
                        MIRORIAPacket Packet = new MIRORIAPacket();
                        Packet.FormatForTransfer(CurrentPayload, 0);

                        MIRORIAFragment[] Fragments = Packet.Fragments;
                        foreach (MIRORIAFragment Fragment in Fragments)
                        {
                            // Each fragment goes out as a separate attribute write, in fragment
                            // order.
                            BGCommands.AttributeClient_Write(_PeripheralHandle, _CharacteristicHandle, Fragment.RawBytes);
                        }
                    }
                }

                Thread.Sleep(1);
            }
        }

        //Internal classes
        internal class BluetoothService
        {
            private byte _Properties;
            private UInt16 _Handle;
            private string _UUID;

            public UInt16 Handle { get { return _Handle; } }
            public string UUID { get { return _UUID; } }
            /// <summary>
            /// Reads byte 0 as the properties, bytes 1 and 2 as a little-endian handle, and the
            /// remaining bytes, last first, as an uppercase hex UUID. For example, the payload 02
            /// 10 00 34 12 gives handle 0x0010 and UUID 1234.
            /// </summary>
            public BluetoothService(ClientValueEventArgs e)
            {
                _Properties = e.Payload[0];
                _Handle = (UInt16)(((e.Payload[2] * 256) + e.Payload[1]));
                _UUID = "";
                for (int Counter = (e.Payload.Length - 1); Counter >= 3; Counter--)
                {
                    _UUID += String.Format("{0:X2}", e.Payload[Counter]);
                }
            }
        }
    }
}
