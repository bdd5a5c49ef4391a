/*
 * Listens for UDP datagrams on a fixed local port and raises an event for each one that is at
 * least four bytes long and starts with three fixed header bytes. StartListening opens the socket
 * and posts one asynchronous receive, and each callback posts the next receive before parsing, so
 * datagrams keep arriving until StopListening clears the flag and closes the socket. Handlers run
 * on the thread that completed the receive and can answer through SendReply on the same socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TeldaLio
{
    internal class UDPListener
    {
        private const int LISTEN_PORT = 8888;

        private UdpClient _Listener;
        /// <summary>
        /// Makes repeated starts or stops do nothing, and tells the callback whether to post
        /// another receive.
        /// </summary>
        private bool _Listening = false;
        public event UDPPacketReceivedHandler PacketReceived;
        public delegate void UDPPacketReceivedHandler(Object sender, UDPEventArgs e);

        public void StartListening()
        {
            if (!_Listening)
            {
                _Listener = new UdpClient(LISTEN_PORT);
                _Listening = true;
                Receive();
            }
        }

        public void StopListening()
        {
            if (_Listening)
            {
                _Listening = false;
                // Closing the socket makes the pending receive complete with an exception, and the
                // callback then neither posts another receive nor raises an event.
                _Listener.Client.Close();
            }
        }

        private void Receive()
        {
            _Listener.BeginReceive(ReceiveCallback, null);
        }

        private void ReceiveCallback(IAsyncResult Result)
        {
            try {
                // EndReceive replaces this with the sender's endpoint, which the event carries so
                // a handler can reply.
                IPEndPoint ClientEndpoint = new IPEndPoint(IPAddress.Any, LISTEN_PORT);
                byte[] Received;
                // A failed receive (such as a reset after a reply to a closed port) counts as an
                // empty datagram, so the next receive is still posted.
                try { Received = _Listener.EndReceive(Result, ref ClientEndpoint); }
                catch (SocketException) { Received = new byte[0]; }
                // Posting the next receive before parsing keeps a slow handler from delaying it,
                // so handlers may overlap.
                if (_Listening)
                    Receive();

                if (Received.Length > 0)
                    ParseData(Received, ClientEndpoint);
            }
            catch (ObjectDisposedException) { }
        }

        private void ParseData(byte[] Received, IPEndPoint ClientEndpoint)
        {
            // For example, a three-byte datagram with the right header raises no event.
            if (Received.Length < 4)
                return;
            if (Received[0] == 0x44 && Received[1] == 0x48 && Received[2] == 0x47) {
                if (PacketReceived != null) {
                    UDPEventArgs ea = new UDPEventArgs(ClientEndpoint, Received);
                    PacketReceived(this, ea);
                }
            }
        }

        /// <summary>
        /// Call this only after StartListening has created the socket; the reply leaves from the
        /// listening port.
        /// </summary>
        public void SendReply(IPEndPoint ClientEndpoint, byte[] Reply)
        {
            _Listener.Send(Reply, Reply.Length, ClientEndpoint);
        }

        private IPAddress GetLocalIPAddress()
        {
            IPAddress Result = null;
            IPAddress[] Addresses = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress Address in Addresses)
                if (Address.AddressFamily == AddressFamily.InterNetwork) {
                    Result = Address;
                    break;
                }
            return Result;
        }

        /// <summary>
        /// Payload is the received array itself, header bytes included.
        /// </summary>
        public sealed class UDPEventArgs
        {
            private IPEndPoint _ClientAddress;
            private byte[] _Payload;
            public IPEndPoint ClientAddress {
                get {
                    return _ClientAddress;
                }
            }
            public byte[] Payload {
                get {
                    return _Payload;
                }
            }

            public UDPEventArgs(IPEndPoint ClientAddress, byte[] Payload)
            {
                _ClientAddress = ClientAddress;
                _Payload = Payload;
            }
        }
    }
}
