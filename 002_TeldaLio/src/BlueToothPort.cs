using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;

namespace TeldaLio
{
	/// <Summary>
	/// BlueTooth Port Class - The BLE USB dongle on its serial port, spoken to in BGAPI. A reader
	/// thread splits the byte stream into packets: command responses go to SendAndReceive, and
	/// events are raised one at a time, in order, on a dispatcher thread of their own, because the
	/// handlers send commands themselves.
	/// </Summary>
	internal class BlueToothPort : BGBase
	{
		/// <summary>
		/// The environment variable holding the dongle's serial port name (COM3, /dev/ttyACM0, a
		/// pseudo-terminal); the start sets it from its first argument.
		/// </summary>
		public const string PORT_SETTING = "TELDALIO_PORT";
		private const int BAUD_RATE = 115200;
		private const int READ_TIMEOUT = 100;
		private const int RESPONSE_TIMEOUT = 1000;
		//Connection parameters: intervals in 1.25ms, supervision timeout in 10ms
		private const int CONNECT_MIN_INTERVAL = 60;
		private const int CONNECT_MAX_INTERVAL = 76;
		private const int CONNECT_TIMEOUT = 100;
		private const int CONNECT_LATENCY = 0;

		private SerialPort _Port;
		private Thread _ReadThread;
		private volatile Boolean _Running;
		private byte[] _LeftOver;
		private BlockingCollection<BGPacket> _Responses;
		private BlockingCollection<BGPacket> _Events;
		private object _CommandLock = new object();

		public event EventHandler<AdvertEventArgs> AdvertPacketReceived;
		public event EventHandler BluetoothDeviceConnected;
		public event EventHandler BluetoothDeviceDisconnected;
		public event EventHandler<ServiceEventArgs> AttributeFound;
		public event EventHandler ProcedureComplete;
		public event EventHandler<ClientValueEventArgs> AttributeValueReceived;
		public event EventHandler<ClientInfoEventArgs> ClientInfoReceived;

		public BlueToothPort()
		{
			BGCommands.BTPort = this;
		}

		/// <summary>
		/// Opens (or reopens) the dongle's port and checks that the dongle answers hello.
		/// </summary>
		public bool Open()
		{
			Close();
			try
			{
				_Port = new SerialPort(Environment.GetEnvironmentVariable(PORT_SETTING), BAUD_RATE, Parity.None, 8, StopBits.One);
				_Port.ReadTimeout = READ_TIMEOUT;
				_Port.Open();
			}
			catch (Exception)
			{
				_Port = null;
				return false;
			}
			_LeftOver = null;
			_Responses = new BlockingCollection<BGPacket>();
			_Events = new BlockingCollection<BGPacket>();
			_Running = true;
			_ReadThread = new Thread(ReadThreadProc) { IsBackground = true };
			_ReadThread.Start();
			new Thread(EventThreadProc) { IsBackground = true }.Start(_Events);
			if (BGCommands.System_Hello() == false)
			{
				Close();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stops the reader and the dispatcher (events still queued are dropped), then closes the port.
		/// </summary>
		public void Close()
		{
			_Running = false;
			if (_ReadThread != null)
			{
				_ReadThread.Join();
				_ReadThread = null;
			}
			if (_Events != null)
			{
				_Events.CompleteAdding();
			}
			if (_Port != null)
			{
				_Port.Close();
				_Port = null;
			}
		}

		/// <summary>
		/// Writes one command and waits for its response; one command is outstanding at a time.
		/// </summary>
		public bool SendAndReceive(byte[] Command, out BGPacket Response)
		{
			Response = null;
			lock (_CommandLock)
			{
				if (_Running == false)
				{
					return false;
				}
				ClearRxQueue();
				if (SendOnly(Command) == false)
				{
					return false;
				}
				while (_Responses.TryTake(out Response, RESPONSE_TIMEOUT))
				{
					if (Response.TheClassID == (ClassID)Command[2] && Response.TheCommandID == Command[3])
					{
						return true;
					}
				}
				Response = null;
				return false;
			}
		}

		public bool SendOnly(byte[] Command)
		{
			try
			{
				_Port.Write(Command, 0, Command.Length);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool NotifyValue(byte[] Command)
		{
			BGPacket Response;
			return SendAndReceive(Command, out Response);
		}

		/// <summary>
		/// Drops command responses not yet taken; queued events are kept.
		/// </summary>
		public void ClearRxQueue()
		{
			lock (_CommandLock)
			{
				BGPacket Stale;
				while (_Responses != null && _Responses.TryTake(out Stale)) { }
			}
		}

		public bool ConnectToPeripheral(BluetoothPeripheral Peripheral, out byte Handle)
		{
			Handle = 0xFF;
			if (Peripheral == null)
			{
				return false;
			}
			return BGCommands.Gap_ConnectDirect(Peripheral.AddressBytes, Peripheral.TypeOfAddress,
				CONNECT_MIN_INTERVAL, CONNECT_MAX_INTERVAL, CONNECT_TIMEOUT, CONNECT_LATENCY, out Handle);
		}

		/// <summary>
		/// 0xFF means no connection, so nothing is sent.
		/// </summary>
		public bool DisconnectFromPeripheral(byte Handle)
		{
			if (Handle == 0xFF)
			{
				return false;
			}
			return BGCommands.Connection_Disconnect(Handle);
		}

		private void ReadThreadProc()
		{
			byte[] Buffer = new byte[256];
			while (_Running)
			{
				int Count;
				try
				{
					Count = _Port.Read(Buffer, 0, Buffer.Length);
				}
				catch (TimeoutException)
				{
					continue;
				}
				catch (Exception)
				{
					break;
				}
				byte[] Chunk = new byte[Count];
				Array.Copy(Buffer, Chunk, Count);
				foreach (BGPacket Packet in BGPacket.SplitBytesIntoPackets(Chunk, ref _LeftOver))
				{
					if (Packet.TheMessageType == MessageType.Event)
					{
						_Events.Add(Packet);
					}
					else
					{
						_Responses.Add(Packet);
					}
				}
			}
		}

		private void EventThreadProc(object Queue)
		{
			BlockingCollection<BGPacket> Events = (BlockingCollection<BGPacket>)Queue;
			BGPacket Packet;
			while (Events.IsAddingCompleted == false)
			{
				if (Events.TryTake(out Packet, READ_TIMEOUT))
				{
					// A handler's failure must not stop the events that follow.
					try
					{
						RaiseEvent(Packet);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		private void RaiseEvent(BGPacket Packet)
		{
			byte[] Data = Packet.ThePayload;
			if (Packet.TheClassID == ClassID.GenericAccessProfile && Packet.TheCommandID == (int)GapEvents.Gap_Scan_Response)
			{
				byte[] Address = new byte[6];
				Array.Copy(Data, 2, Address, 0, 6);
				byte[] AdvertBytes = new byte[Data[10]];
				Array.Copy(Data, 11, AdvertBytes, 0, AdvertBytes.Length);
				AdvertisementData Advert = new AdvertisementData(AdvertBytes);
				Advert.Parse();
				BluetoothPeripheral Peripheral = new BluetoothPeripheral(Data[0], Address, BitConverter.ToString(Address),
					(AddressType)Data[8], BluetoothPeripheral.MAX_ALIVE_COUNT);
				Peripheral.UpdateAdvertisementData(Advert);
				AdvertPacketReceived?.Invoke(this, new AdvertEventArgs(Peripheral, Advert));
			}
			else if (Packet.TheClassID == ClassID.Connection)
			{
				ConnectionStatusFlags Up = ConnectionStatusFlags.Connected | ConnectionStatusFlags.Completed;
				if (Packet.TheCommandID == (int)ConnectionEvents.Status && ((ConnectionStatusFlags)Data[1] & Up) == Up)
				{
					BluetoothDeviceConnected?.Invoke(this, EventArgs.Empty);
				}
				else if (Packet.TheCommandID == (int)ConnectionEvents.Disconnected)
				{
					BluetoothDeviceDisconnected?.Invoke(this, EventArgs.Empty);
				}
			}
			else if (Packet.TheClassID == ClassID.AttributeClient)
			{
				switch ((AttributeClientEvents)Packet.TheCommandID)
				{
					case AttributeClientEvents.Group_Found:
						AttributeFound?.Invoke(this, new ServiceEventArgs(Data[0], ToUShort(Data, 1), ToUShort(Data, 3), UUIDString(Data, 6, Data[5])));
						break;
					case AttributeClientEvents.Find_Information_Found:
						ClientInfoReceived?.Invoke(this, new ClientInfoEventArgs(Data[0], ToUShort(Data, 1), UUIDString(Data, 4, Data[3])));
						break;
					case AttributeClientEvents.Attribute_Value:
						byte[] Value = new byte[Data[4]];
						Array.Copy(Data, 5, Value, 0, Value.Length);
						AttributeValueReceived?.Invoke(this, new ClientValueEventArgs(Data[0], ToUShort(Data, 1), Data[3], Value));
						break;
					case AttributeClientEvents.Procedure_Completed:
						ProcedureComplete?.Invoke(this, EventArgs.Empty);
						break;
				}
			}
		}

		private static ushort ToUShort(byte[] Data, int Index)
		{
			return (ushort)(Data[Index] + Data[Index + 1] * 256);
		}

		/// <summary>
		/// The UUID bytes arrive least significant first; they are printed last byte first, e.g.
		/// 02 29 gives "2902".
		/// </summary>
		private static string UUIDString(byte[] Data, int Index, int Length)
		{
			string UUID = "";
			for (int Counter = Index + Length - 1; Counter >= Index; Counter--)
			{
				UUID += String.Format("{0:X2}", Data[Counter]);
			}
			return UUID;
		}
	}
}
