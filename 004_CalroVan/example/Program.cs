using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using JalreNex;
using CalroVan;

namespace CalroVanExample
{
	/// <summary>
	/// The host's part: settings location, languages and text, the sensor override file, the
	/// interface choice (the dialog shows on the first start), then a few readings of every
	/// channel. Usage: CalroVanExample [host:port]  (the logger's address for a network
	/// connection; else the setting "NetworkAddress").
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			string strApp = AppDomain.CurrentDomain.BaseDirectory;

			// Set before any setting is read, so the Get of NetworkAddress below looks under this
			// key.
			AppDataStore.SetLocation("HKEY_CURRENT_USER\\Software\\CalroVanExample");
			LanguageObjects.Init(strApp);
			LanguageObjects.SetLanguage(LanguageObjects.Show.ShowIfProblem);
			string strObjects = LanguageObjects.GetObjectLocation("objects.txt");
			// The ids passed are the keys of objects.txt itself, as ReadIds collects them.
			MT.InitialiseMessageStrings(ReadIds(strObjects), strObjects);
			InterfaceEasySense.ReadInOverrideStrings(LanguageObjects.GetObjectLocation("SensorOverride.txt"));

			InterfaceHandler ih = new InterfaceHandler("", strApp, new InterfaceHandler.InterfaceTypes[] {
				InterfaceHandler.InterfaceTypes.ExampleData, InterfaceHandler.InterfaceTypes.EasySense,
				InterfaceHandler.InterfaceTypes.FlashLogger, InterfaceHandler.InterfaceTypes.SenseAndControl });
			// Anything but OK ends the program with exit code 1 before any interface is made.
			if (ih.SelectInterface(InterfaceHandler.ShowDialogue.ShowIfProblem) != DialogResult.OK)
				return 1;
			InterfaceBase theIF = ih.NewInterface();

			bool bNetwork, bShare;
			string strShareName;
			theIF.GetLocalConnectState(out bNetwork, out bShare, out strShareName);
			if (bNetwork)
			{
				string strAddress = args.Length > 0 ? args[0] : AppDataStore.Get("NetworkAddress");
				// A value with no ':' has no port to split off, so it is refused here.
				if (strAddress == null || strAddress.IndexOf(':') < 0)
				{
					Console.WriteLine("A network connection needs the logger's host:port (argument or setting NetworkAddress).");
					return 1;
				}
				// The last ':' splits host from port: "logger:5000" gives host "logger" and port
				// 5000, and any earlier colons stay in the host.
				int n = strAddress.LastIndexOf(':');
				TcpClient tcp;
				try
				{
					tcp = new TcpClient(strAddress.Substring(0, n), int.Parse(strAddress.Substring(n + 1)));
				}
				catch (SocketException e)
				{
					Console.WriteLine("Could not connect to {0}: {1}", strAddress, e.Message);
					return 1;
				}
				// The connected socket is handed over before Open, which comes next.
				theIF.GiveValidIp(tcp);
			}

			if (!theIF.Open())
			{
				Console.WriteLine("Open failed.");
				return 1;
			}
			string strModel, strFirmware;
			theIF.ReadLoggerString(out strModel, out strFirmware);
			int nChannels = theIF.GetCapabilities().nNumChannels;
			Console.WriteLine("{0} {1}, {2} channels", strModel, strFirmware, nChannels);

			// Names and units are read once and reused for all five rounds.
			string[] astrName = new string[nChannels];
			string[] astrUnits = new string[nChannels];
			for (int i = 0; i < nChannels; i++)
			{
				float fMin, fMax;
				int nDps, nSensorID;
				bool bNoSensor;
				InterfaceBase.SensorClass sc;
				theIF.GetAnalogueChannelInfo(i, out astrName[i], out astrUnits[i], out fMin, out fMax, out nDps, out sc, out nSensorID, out bNoSensor);
			}
			for (int nRead = 0; nRead < 5; nRead++)
			{
				// Each round reads all channels first, then takes each channel's calibrated value.
				theIF.ReadAllChannels();
				for (int i = 0; i < nChannels; i++)
				{
					float fValue;
					theIF.GetAnalogueCalibratedValue(i, out fValue);
					Console.WriteLine("{0}: {1} = {2:0.00} {3}", nRead, astrName[i], fValue, astrUnits[i]);
				}
				// Five pauses of 200 ms, so the loop takes at least 1 s.
				Thread.Sleep(200);
			}
			theIF.Close();
			return 0;
		}

		/// <summary>
		/// The ids the libraries look up are the keys of their text file, so those are the ids
		/// required.
		/// </summary>
		static string[] ReadIds(string strFile)
		{
			System.Collections.ArrayList al = new System.Collections.ArrayList();
			foreach (string strLine in File.ReadAllLines(strFile))
			{
				string s = strLine.Trim();
				// Blank lines and lines starting with ';' are skipped. The id is the text before
				// the first space or tab, and repeated ids are kept.
				if (s.Length > 0 && s[0] != ';')
					al.Add(s.Split(' ', '\t')[0]);
			}
			return (string[]) al.ToArray(typeof(string));
		}
	}
}
