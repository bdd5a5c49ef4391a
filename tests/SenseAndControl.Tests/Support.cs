using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CalroVan;
using JalreNex;
using Microsoft.Win32;
using TestShared;
using Xunit;

/// <summary>
/// The device stand-ins, started once: the logger (its plain byte-stream port) behind COM3, COM4
/// (a noisy line: the first 10 bytes read after opening arrive garbled), the FTDI device and the
/// flash device; the Sense and Control unit keeping the 8-bit memory layout behind COM5 and one
/// keeping the 10-bit layout behind COM6; a unit that never answers behind COM12. Also the text
/// file, the sensor override file (none) and a settings location of the suite's own.
/// </summary>
public sealed class Rig : IDisposable
{
	public readonly string App = Host.App;
	readonly List<Process> m_procs = new List<Process>();
	readonly TcpListener m_silent = new TcpListener(IPAddress.Loopback, 0);
	readonly string m_strConf = Host.Temp("sac-tests-", ".conf");
	readonly string m_strReg = Host.RegPath("SenseAndControlTests");

	public Rig()
	{
		string[] logger = Start("logger/logger.py", "--port 0 --serial-port 0", 2);
		string strLogger = logger.First(s => s.StartsWith("serial")).Split(' ')[1];
		string strSac8 = "127.0.0.1:" + Start("sac/sac.py", "--sensors 12,18,0,0 --raw 513,300,0,0", 1)[0].Split(' ')[1];
		string strSac10 = "127.0.0.1:" + Start("sac/sac.py", "--sensors 12,18,0,0 --raw 513,300,0,0 --tenbit", 1)[0].Split(' ')[1];
		m_silent.Start();
		File.WriteAllText(m_strConf, string.Join("\n",
			"COM3=" + strLogger, "COM4=" + strLogger, "COM4.garble=10", "COM5=" + strSac8, "COM6=" + strSac10,
			"COM12=127.0.0.1:" + ((IPEndPoint)m_silent.LocalEndpoint).Port,
			"ftdi0=0x0403FE5B,0x2113," + strLogger, "flash=" + strLogger, ""));
		Environment.SetEnvironmentVariable("WIN32STUB_CONF", m_strConf);

		MT.InitialiseMessageStrings(Host.ObjectIds(), Host.Objects);
		InterfaceEasySense.ReadInOverrideStrings(Path.Combine(App, "NoSensorOverride.txt"));
		AppDataStore.SetLocation(@"HKEY_CURRENT_USER\" + m_strReg);
	}

	/// <summary>Starts a stand-in and returns the lines it prints when listening.</summary>
	string[] Start(string strScript, string strArgs, int nLines)
	{
		Process p;
		string[] astr = Host.Start(strScript, strArgs, out p, nLines);
		m_procs.Add(p);
		return astr;
	}

	/// <summary>The driver the program makes for a stored choice of interface and port.</summary>
	public InterfaceBase NewInterface(InterfaceHandler.InterfaceTypes it, string strPort, InterfaceHandler.PortType pt)
	{
		AppDataStore.Set("Interface", it.ToString());
		AppDataStore.Set("ComPort", strPort);
		AppDataStore.Set("PortType", pt.ToString());
		AppDataStore.Set("Connection", "Local");
		return new InterfaceHandler("", App, new[] { it }).NewInterface();
	}

	public void Dispose()
	{
		foreach (Process p in m_procs)
			Host.Stop(p);
		m_silent.Stop();
		File.Delete(m_strConf);
		Registry.CurrentUser.DeleteSubKeyTree(m_strReg, false);
	}
}

[CollectionDefinition("stand-ins", DisableParallelization = true)]
public class StandIns : ICollectionFixture<Rig> { }
