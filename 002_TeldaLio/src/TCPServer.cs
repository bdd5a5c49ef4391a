/*
 * Accepts one phone connection at a time on TCP port 8000 of the host's first IPv4 address. Start
 * launches a listen thread that builds the details reply, waits for a client, hands it to a client
 * thread, raises TCPClientConnected and exits, so Start must run again before the next client. The
 * client thread polls the socket and raises ClientPacketReceived with each read's bytes. When the
 * connection is lost, it raises TCPClientDisconnected unless CloseClientConnection caused the
 * loss. ClientSendData writes to the shared stream from whichever thread calls it.
 */
using System;
using System.Collections;
using System.Threading;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TeldaLio
{
    class TCPServer
    {
        private const int LISTEN_PORT = 8000;
        private Thread _ListenThread;
        private TcpListener _Listener;
        private Thread _ClientThread;
        private Boolean _Listening;
        private byte[] _Details;
        private Boolean _ClientConnected;
        private TcpClient _ConnectedClient;
        private NetworkStream _ClientStream;
        private Boolean _ManualDisconnect;

        //Public delegates and events
        public delegate void TCPConnectionEventHandler(object sender, EventArgs e);
        public event TCPConnectionEventHandler TCPClientConnected;
        public delegate void TCPDisconnectionEventHandler(object sender, EventArgs e);
        public event TCPDisconnectionEventHandler TCPClientDisconnected;
        public delegate void TCPPacketReceivedHandler(object sender, TCPEventArgs e);
        public event TCPPacketReceivedHandler ClientPacketReceived;

        /// <summary>
        /// Looked up again on every read, so it follows address changes; it is null when the host
        /// has no IPv4 address.
        /// </summary>
        public IPAddress CurrentIPAddress { get { return GetLocalIPAddress(); } }
        public int Port { get { return LISTEN_PORT; } }
        /// <summary>
        /// Null until a listen thread has run MakeDetails, and rebuilt each time Start launches a
        /// new listen thread.
        /// </summary>
        public byte[] DetailsByteStream { get { return _Details; } }

        public sealed class TCPEventArgs
        {
            private IPEndPoint _ClientAddress;
            private byte[] _Payload;

            public IPEndPoint ClientAddress { get { return _ClientAddress; } }
            public byte[] Payload { get { return _Payload; } }

            public TCPEventArgs(IPEndPoint ClientAddress, byte[] Payload)
            {
                _ClientAddress = ClientAddress;
                _Payload = Payload;
            }
        }

        /**
         * 
         * Public Methods
        */
        public void Start()
        {
            // Does nothing while a listen thread is still waiting. After a client is accepted,
            // _Listening is false again, so the next Start launches a new listener.
            if (_Listening == false)
            {
                _ClientConnected = false;
                _Listening = true;
                _ListenThread = new Thread(new ThreadStart(ListenThreadProc));
                _ListenThread.Start();
            }
        }
        public void Stop()
        {
            // Only a listener that is still waiting is stopped; once a client has been accepted
            // this does nothing, and CloseClientConnection must end the client instead.
            if (_Listening == true)
            {
                //first close the client connection...
                _ClientConnected = false;
                _Listening = false;
                _ListenThread.Join();
            }
        }

        /**
        * Get the 'local' IP address.  if the OS is in DHCP, this will update properly
        */
        private IPAddress GetLocalIPAddress()
        {
            IPAddress IP = null;
            // Takes the first IPv4 entry from DNS resolution of the host name, in the order DNS
            // returns the addresses.
            IPAddress[] AllIps = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress ThisIP in AllIps)
            {
                if (ThisIP.AddressFamily == AddressFamily.InterNetwork)
                {
                    IP = ThisIP;
                    break;
                }
            }
            return IP;
        }

        /**
         * Construct a MIRORIA3 reply packet with this server's address and port
         */
        private void MakeDetails()
        {
            // The layout is four ASCII header characters, a zero byte, the dotted address text, a
            // zero, the port digits 8000, a zero and a final '1'. Each character is cast straight
            // to one byte, which is enough for the address digits, dots and port.
            ArrayList PacketArray = new ArrayList();
            PacketArray.Add((byte)'D');
            PacketArray.Add((byte)'H');
            PacketArray.Add((byte)'G');
            PacketArray.Add((byte)'3');
            PacketArray.Add((byte)0x00);
            string IPString = GetLocalIPAddress().ToString();
            for(int Counter = 0; Counter < IPString.Length; Counter++)
            {
                PacketArray.Add((byte)IPString[Counter]);
            }
            PacketArray.Add((byte)0x00);
            string PortString = LISTEN_PORT.ToString();
            for (int Counter = 0; Counter < PortString.Length; Counter++)
            {
                PacketArray.Add((byte)PortString[Counter]);
            }
            PacketArray.Add((byte)0x00);
            PacketArray.Add((byte)'1');
            _Details = new byte[PacketArray.Count];
            PacketArray.CopyTo(_Details);
        }

        /**
         * 
         * Private Methods
        */

        /**
         * This Thread 'listens' for a client connection.  This will be stopped after the 
         * client is connected.
        */
        private void ListenThreadProc()
        {
            // The address is fixed when the listen thread starts, so picking up a changed address
            // needs a new Start.
            IPAddress LocalAddress = GetLocalIPAddress();
            this._Listener = new TcpListener(LocalAddress, LISTEN_PORT);
            _Listener.Start();
            MakeDetails();            
            while (_Listening)
            {
                // Pending lets the loop re-check _Listening instead of blocking in
                // AcceptTcpClient, so Stop can end the thread.
                if (_Listener.Pending() == true)
                {
                    this._ConnectedClient = _Listener.AcceptTcpClient();
                    _ClientThread = new Thread(new ParameterizedThreadStart(ClientThreadProc));
                    _ClientThread.Start(this._ConnectedClient);
                    // The event is raised on this listen thread after the client thread has
                    // started.
                    if(TCPClientConnected != null)
                    {
                        TCPClientConnected(this, new EventArgs());
                    }
                    // Only one client is taken per Start, and the listener is stopped right after.
                    break;
                }
            }
            _Listening = false;
            _Listener.Stop();
        }

        /*
         * This thread monitors the Client TCP connection and fires an event if a
         * packet is delivered to us from the client.
        */
        private void ClientThreadProc(object Client)
        {
            const Int32 PACKET_LENGTH = 1024;

            TcpClient ConnectedClient = (TcpClient)Client;
            // _ClientStream is shared with ClientSendData and CloseClientConnection.
            _ClientStream = ConnectedClient.GetStream();
            Byte[] ReadBuffer = new Byte[PACKET_LENGTH];

            _ManualDisconnect = false;
            _ClientConnected = true;
            // Loops until ClientConnected reports the peer gone or the socket closed; an exception
            // inside the loop is caught and the connection is checked again.
            while(ClientConnected())
            {
                try
                {
                    if (_ClientStream.DataAvailable == true)
                    {
                        // Reads at most 1024 bytes at a time. Only the bytes actually read are
                        // copied into the event payload, so subscribers keep their own array while
                        // ReadBuffer is reused.
                        Int32 BytesRead = _ClientStream.Read(ReadBuffer, 0, PACKET_LENGTH);
                        if(ClientPacketReceived != null)
                        {
                            byte[] IncomingBytes = new byte[BytesRead];
                            Array.Copy(ReadBuffer, IncomingBytes, BytesRead);
                            TCPEventArgs Args = new TCPEventArgs((IPEndPoint)ConnectedClient.Client.RemoteEndPoint, IncomingBytes);
                            // Handled here, in order, so a frame split across reads is joined in order.
                            RaisePacketReceived(Args);
                        }
                    }
                }
                catch
                {
                }
            }
            // CloseClientConnection sets _ManualDisconnect, so only a loss caused by the peer or
            // the network is reported.
            if(TCPClientDisconnected != null && _ManualDisconnect == false)
            {
                TCPClientDisconnected(this, new EventArgs());
            }
            _ClientConnected = false;
            ConnectedClient.Close();
        }

        private void RaisePacketReceived(object Args)
        {
            if(ClientPacketReceived != null)
            {
                this.ClientPacketReceived(this, (TCPEventArgs)Args);
            }
        }

        /**
         * Poll the 'Properties' bits on the socket to see if we are working.
        */
        private bool ClientConnected()
        {
            try
            {
                if (_ConnectedClient.Connected)
                {
                    // A socket that is not writable, or that has an error pending, counts as
                    // disconnected.
                    if (!_ConnectedClient.Client.Poll(0, SelectMode.SelectWrite) || _ConnectedClient.Client.Poll(0, SelectMode.SelectError))
                    {
                        return false;
                    }

                    Byte[] Buffer = new byte[1];
                    // A peek that returns zero bytes means the peer has shut down the connection;
                    // a peeked byte stays in the socket for the next Read.
                    if (_ConnectedClient.Client.Receive(Buffer, SocketFlags.Peek) == 0)
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                // Any socket exception, including one from a closed socket, counts as
                // disconnected; this is how CloseClientConnection ends the client thread's loop.
                return false;
            }
        }

        public void ClientSendData(byte[] Data)
        {
            // Expects a client to have connected, so that _ClientStream is set.
            _ClientStream.Write(Data, 0, Data.Length);
        }

        /**
         * Manually disconnect the client
        */
        public void CloseClientConnection()
        {
            //First shutdown the socket
            if (_ClientConnected == true)
            {
                // Closing the stream and socket makes ClientConnected fail, so the client thread
                // leaves its loop and Join returns. This method must not be called from the client
                // thread itself, because it joins that thread.
                _ClientStream.Close();
                _ConnectedClient.Client.Close();
                _ManualDisconnect = true;
                _ClientThread.Join();
            }
        }
    }
}
