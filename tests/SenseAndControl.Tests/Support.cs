using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using CalroVan;
using JalreNex;
using Microsoft.Win32;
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
	public readonly string App = AppDomain.CurrentDomain.BaseDirectory;
	readonly List<Process> m_procs = new List<Process>();
	readonly TcpListener m_silent = new TcpListener(IPAddress.Loopback, 0);
	readonly string m_strConf = Path.Combine(Path.GetTempPath(), "sac-tests-" + Guid.NewGuid().ToString("N") + ".conf");
	readonly string m_strReg = @"Software\SenseAndControlTests\" + Guid.NewGuid().ToString("N");

	public Rig()
	{
		string strStubs = App;
		while (!Directory.Exists(Path.Combine(strStubs, "stubs")))
			strStubs = Path.GetDirectoryName(strStubs.TrimEnd(Path.DirectorySeparatorChar));
		strStubs = Path.Combine(strStubs, "stubs");
		string[] logger = Start(Path.Combine(strStubs, "logger", "logger.py"), "--port 0 --serial-port 0", 2);
		string strLogger = logger.First(s => s.StartsWith("serial")).Split(' ')[1];
		string strSac8 = "127.0.0.1:" + Start(Path.Combine(strStubs, "sac", "sac.py"), "--sensors 12,18,0,0 --raw 513,300,0,0", 1)[0].Split(' ')[1];
		string strSac10 = "127.0.0.1:" + Start(Path.Combine(strStubs, "sac", "sac.py"), "--sensors 12,18,0,0 --raw 513,300,0,0 --tenbit", 1)[0].Split(' ')[1];
		m_silent.Start();
		File.WriteAllText(m_strConf, string.Join("\n",
			"COM3=" + strLogger, "COM4=" + strLogger, "COM4.garble=10", "COM5=" + strSac8, "COM6=" + strSac10,
			"COM12=127.0.0.1:" + ((IPEndPoint)m_silent.LocalEndpoint).Port,
			"ftdi0=0x0403FE5B,0x2113," + strLogger, "flash=" + strLogger, ""));
		Environment.SetEnvironmentVariable("WIN32STUB_CONF", m_strConf);

		string strObjects = Path.Combine(App, "objects", "objects.txt");
		MT.InitialiseMessageStrings(File.ReadAllLines(strObjects).Select(s => s.Trim())
			.Where(s => s.Length > 0 && s[0] != ';').Select(s => s.Split(' ')[0]).ToArray(), strObjects);
		InterfaceEasySense.ReadInOverrideStrings(Path.Combine(App, "NoSensorOverride.txt"));
		AppDataStore.SetLocation(@"HKEY_CURRENT_USER\" + m_strReg);
	}

	/// <summary>Starts a stand-in and returns the lines it prints when listening.</summary>
	string[] Start(string strScript, string strArgs, int nLines)
	{
		var p = Process.Start(new ProcessStartInfo("python3", "-u \"" + strScript + "\" " + strArgs)
			{ UseShellExecute = false, RedirectStandardOutput = true });
		m_procs.Add(p);
		return Enumerable.Range(0, nLines).Select(i => p.StandardOutput.ReadLine()).ToArray();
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
			try { p.Kill(); } catch (InvalidOperationException) { }
		m_silent.Stop();
		File.Delete(m_strConf);
		Registry.CurrentUser.DeleteSubKeyTree(m_strReg, false);
	}
}

[CollectionDefinition("stand-ins", DisableParallelization = true)]
public class StandIns : ICollectionFixture<Rig> { }

static class Ui
{
	/// <summary>
	/// Runs show while a timer hands each modal form it opens to handle (default: OK); forms still
	/// open after about 10 s are closed, so no test can hang. Returns the forms seen.
	/// </summary>
	public static List<Form> WithModals(Action show, Action<Form> handle = null)
	{
		var seen = new List<Form>();
		int nTicks = 0;
		using (var timer = new Timer { Interval = 100 })
		{
			timer.Tick += (s, e) =>
			{
				nTicks++;
				foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToArray())
				{
					if (nTicks > 100)
						f.Close();
					else if (!seen.Contains(f))
					{
						seen.Add(f);
						(handle ?? (x => x.DialogResult = DialogResult.OK))(f);
					}
				}
			};
			timer.Start();
			show();
		}
		return seen;
	}
}
