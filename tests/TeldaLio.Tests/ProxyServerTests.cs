using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TeldaLio.Tests
{
	/// <summary>
	/// The proxy as its start runs it, over the dongle stand-in (stubs/dongle), with the test as
	/// the phone (UDP and TCP to this host's own address, which the proxy binds) and as the logger
	/// behind the peripheral. The proxy's ports are fixed, so all its tests are in this one class
	/// and run one at a time.
	/// </summary>
	public partial class ProxyServerTests : IDisposable
	{
		const int WAIT = 10000;
		static readonly IPAddress Host = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork);
		readonly TcpListener Logger = new TcpListener(IPAddress.Loopback, 0);
		// The phone asks from an address other than the proxy's own, as one elsewhere on the network does.
		readonly UdpClient Phone = new UdpClient(new IPEndPoint(IPAddress.Parse(Host.Equals(IPAddress.Loopback) ? "127.0.0.2" : "127.0.0.1"), 0));
		Process Dongle;
		ProxyServer Proxy;

		/// <summary>
		/// Two loggers with complete names and one advertising only a shortened name, their data
		/// going to the test's listener or to the port given.
		/// </summary>
		void Start(int Forward = 0)
		{
			Logger.Start();
			string Settings = Path.GetTempFileName();
			File.WriteAllText(Settings, "names=MIRORIA-01,MIRORIA-02\nshort_names=MIRORIA-03\nforward=127.0.0.1:" + (Forward != 0 ? Forward : ((IPEndPoint)Logger.LocalEndpoint).Port) + "\n");
			string Script = Path.Combine(Root(), "stubs", "dongle", "dongle.py");
			Dongle = Process.Start(new ProcessStartInfo("python3", "\"" + Script + "\" \"" + Settings + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			Task<string> PortName = Dongle.StandardOutput.ReadLineAsync();
			Assert.True(PortName.Wait(WAIT));
			Environment.SetEnvironmentVariable("TELDALIO_PORT", PortName.Result);
			Proxy = new ProxyServer();
			Assert.True(Proxy.StartService());
		}

		public void Dispose()
		{
			if (Proxy != null && Proxy.ServiceRunning)
				Proxy.StopService();
			if (Dongle != null)
				Dongle.Kill();
			Logger.Stop();
			Phone.Close();
		}

		static string Root()
		{
			string Dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(Dir, "stubs", "dongle", "dongle.py")))
				Dir = Path.GetDirectoryName(Dir.TrimEnd(Path.DirectorySeparatorChar));
			return Dir;
		}

		void Send(string Request)
		{
			byte[] Bytes = Encoding.UTF8.GetBytes(Request);
			Phone.Send(Bytes, Bytes.Length, new IPEndPoint(Host, 8888));
		}

		/// <summary>
		/// Sends a request to the proxy's UDP port and collects the replies until none comes for 250 ms.
		/// </summary>
		List<string> Ask(string Request)
		{
			Send(Request);
			List<string> Replies = new List<string>();
			Phone.Client.ReceiveTimeout = 250;
			try
			{
				while (true)
				{
					IPEndPoint From = null;
					Replies.Add(Encoding.UTF8.GetString(Phone.Receive(ref From)));
				}
			}
			catch (SocketException) { }
			return Replies;
		}

		/// <summary>
		/// Repeats the request (the proxy learns of loggers from their adverts) until Count replies come.
		/// </summary>
		List<string> AskUntil(string Request, int Count)
		{
			List<string> Replies = new List<string>();
			for (int Tries = 0; Tries < 40 && Replies.Count < Count; Tries++)
				Replies = Ask(Request);
			return Replies;
		}

		static void WriteFrame(Stream Stream, byte[] Payload)
		{
			Stream.Write(BitConverter.GetBytes((long)Payload.Length), 0, 8);
			Stream.Write(Payload, 0, Payload.Length);
		}

		static byte[] ReadBytes(Stream Stream, int Count)
		{
			byte[] Bytes = new byte[Count];
			for (int Done = 0, Read; Done < Count; Done += Read)
				Assert.NotEqual(0, Read = Stream.Read(Bytes, Done, Count - Done));
			return Bytes;
		}

		static byte[] ReadFrame(Stream Stream)
		{
			return ReadBytes(Stream, (int)BitConverter.ToInt64(ReadBytes(Stream, 8), 0));
		}

		static byte[] Payload(int Length, int Seed)
		{
			return Enumerable.Range(Seed, Length).Select(i => (byte)(i * 7)).ToArray();
		}

		/// <summary>Selects MIRORIA-01, connects a phone and sends Request, which must reach the logger.</summary>
		TcpClient OpenSession(byte[] Request, out TcpClient AtLogger)
		{
			Assert.Equal(new[] { Details }, AskUntil("DHG4\0MIRORIA-01", 1));
			TcpClient Tcp = new TcpClient();
			Tcp.Connect(Host, 8000);
			Tcp.GetStream().ReadTimeout = WAIT;
			WriteFrame(Tcp.GetStream(), Request);
			Task<TcpClient> Accept = Logger.AcceptTcpClientAsync();
			Assert.True(Accept.Wait(WAIT));
			AtLogger = Accept.Result;
			AtLogger.GetStream().ReadTimeout = WAIT;
			Assert.Equal(Request, ReadFrame(AtLogger.GetStream()));
			return Tcp;
		}

		/// <summary>The phone leaving drops the BLE link, which ends the peripheral's connection.</summary>
		static void Leave(TcpClient Tcp, TcpClient AtLogger)
		{
			Tcp.Close();
			Assert.Equal(0, AtLogger.GetStream().Read(new byte[1], 0, 1));
			AtLogger.Close();
		}

		string Details { get { return "DHG3\0" + Host + "\08000\01"; } }

		[Fact]
		public void DiscoveryListsLoggersWithACompleteNameAndSelectsOneByName()
		{
			Start();
			List<string> Loggers = AskUntil("DHG0", 2);
			Assert.Equal(new[] { "DHG1\00\00.0.0.0\0MIRORIA-01\0\0\n", "DHG1\00\00.0.0.0\0MIRORIA-02\0\0\n" }, Loggers.OrderBy(s => s));

			// An unknown name gets no reply, so the first reply is the one to the known name.
			Send("DHG4\0NOSUCH");
			Assert.Equal(new[] { Details }, AskUntil("DHG4\0MIRORIA-02", 1));
		}

		[Fact]
		public void RelaysBothWaysAndServesTheNextPhoneAfterOneLeaves()
		{
			Start();
			// After a phone leaves, the proxy answers again once it has scanned the logger again.
			for (int Session = 0; Session < 2; Session++)
			{
				// Past 128 fragments of 18 bytes, so the fragment numbers wrap both ways.
				TcpClient AtLogger, Tcp = OpenSession(Payload(3000, Session), out AtLogger);
				NetworkStream ToPhone = Tcp.GetStream(), ToLogger = AtLogger.GetStream();
				byte[] Reply = Payload(3000, Session + 1);
				WriteFrame(ToLogger, Reply);
				// The proxy passes it on in frames of at most 1400 bytes.
				byte[][] Frames = { ReadFrame(ToPhone), ReadFrame(ToPhone), ReadFrame(ToPhone) };
				Assert.Equal(new[] { 1400, 1400, 200 }, Frames.Select(f => f.Length));
				Assert.Equal(Reply, Frames.SelectMany(f => f));

				Leave(Tcp, AtLogger);
			}
			Assert.Equal(new[] { Details }, AskUntil("DHG4\0MIRORIA-01", 1));
		}

		/// <summary>
		/// A phone leaving while a reply is half passed on: the dongle numbers its packets on, so its
		/// 256th packet in the next session has that reply's ID and must come through whole.
		/// </summary>
		[Fact]
		public void APacketLeftHalfByAPhoneDoesNotHoldItsIdInTheNextSession()
		{
			Start();
			for (int Session = 0; Session < 2; Session++)
			{
				TcpClient AtLogger, Tcp = OpenSession(Payload(10, Session), out AtLogger);
				NetworkStream ToPhone = Tcp.GetStream(), ToLogger = AtLogger.GetStream();
				if (Session == 0)
				{
					// About 1100 fragments, which the proxy takes in over more than a second.
					WriteFrame(ToLogger, Payload(20000, 0));
					Thread.Sleep(200);
					Leave(Tcp, AtLogger);
				}
				else
					for (int Packet = 0; Packet < 256; Packet++)
					{
						WriteFrame(ToLogger, Payload(5, Packet));
						Assert.Equal(Payload(5, Packet), ReadFrame(ToPhone));
					}
			}
		}

		/// <summary>
		/// A phone leaving just as the relay threads start: stopping them must not wait for ever.
		/// </summary>
		[Fact]
		public void RelayThreadsStoppedAsTheyStartEnd()
		{
			Proxy = new ProxyServer();
			MethodInfo StartThreads = typeof(ProxyServer).GetMethod("StartCommsThreads", BindingFlags.NonPublic | BindingFlags.Instance);
			MethodInfo StopThreads = typeof(ProxyServer).GetMethod("StopCommsThreads", BindingFlags.NonPublic | BindingFlags.Instance);
			// Threads kept busy on every processor make a new thread wait its turn.
			CancellationTokenSource Idle = new CancellationTokenSource();
			for (int Spinner = 0; Spinner < Environment.ProcessorCount; Spinner++)
				new Thread(() => { while (!Idle.IsCancellationRequested) { } }) { IsBackground = true }.Start();
			Task Run = Task.Run(() =>
			{
				for (int Round = 0; Round < 200; Round++)
				{
					StartThreads.Invoke(Proxy, null);
					StopThreads.Invoke(Proxy, null);
				}
			});
			try { Assert.True(Run.Wait(WAIT)); }
			finally { Idle.Cancel(); }
		}

		[Fact]
		public void StopClosesTheProxyPorts()
		{
			Start();
			Assert.Equal(2, AskUntil("DHG0", 2).Count);
			Proxy.StopService();
			Assert.Throws<SocketException>(() => new TcpClient().Connect(Host, 8000));
			new UdpClient(8888).Close();
		}

		[Fact]
		public void StartReportsADongleThatCannotBeOpened()
		{
			Task<object> Run = Task.Run(() => typeof(ProxyServer).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/nonexistent/dongle" } }));
			Assert.True(Run.Wait(WAIT));
			Assert.Equal(1, Run.Result);
		}
	}
}
