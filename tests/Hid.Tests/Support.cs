using System;
using System.Diagnostics;
using System.IO;
using CalroVan;
using JalreNex;
using Microsoft.Win32;
using TestShared;
using Xunit;

// MT, AppDataStore, the sensor override and the stand-in settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test's USB HID logger: the HID stand-in (stubs/logger/hid.py) with the given model and
/// framing on a free port, named as the HID device (VID, PID) in the stubs/win32 settings with no
/// FTDI device, and the host set up as a program does it: text file, sensor override (none),
/// settings location, stored choice EasySense on USB. Channel 0: temperature sensor 1, steady raw
/// 20000 (36.0 C on its table); channel 1: light sensor 2, steady raw 30000 (750 lux); channels 2
/// and 3 empty. A folder of files for Vision retrieval.
/// </summary>
public abstract class HidTestBase : IDisposable
{
	static readonly string s_strConf = Host.Temp("hid-tests-", ".conf");
	static readonly Lazy<bool> s_init = new Lazy<bool>(() =>
	{
		MT.InitialiseMessageStrings(Host.ObjectIds(), Host.Objects);
		InterfaceEasySense.ReadInOverrideStrings(Path.Combine(Host.App, "NoSensorOverride.txt"));
		Environment.SetEnvironmentVariable("WIN32STUB_CONF", s_strConf);
		return true;
	});
	static int s_nConf;

	readonly string m_strReg = Host.RegPath("HidTests");
	protected readonly string Files = Host.Temp("hid-files-");
	readonly string m_strJson = Host.Temp("hid-logger-", ".json");
	Process m_p;

	protected HidTestBase()
	{
		Assert.True(s_init.Value);
		AppDataStore.SetLocation(@"HKEY_CURRENT_USER\" + m_strReg);
		AppDataStore.Set("Interface", "EasySense");
		AppDataStore.Set("ComPort", "");
		AppDataStore.Set("PortType", "USBPort");
		AppDataStore.Set("Connection", "Local");
		Directory.CreateDirectory(Path.Combine(Files, "Logs", "2026"));
		File.WriteAllText(Path.Combine(Files, "Logs", "2026", "run1.txt"), "Time,Temperature\n0,21.5\n1,21.7\n");
		File.WriteAllText(Path.Combine(Files, "Logs", "notes.txt"), "none\n");
	}

	/// <summary>Starts the stand-in as the HID device VID/PID and makes the driver.</summary>
	protected InterfaceEasySense Device(int nModel, string strFraming, int nVid, int nPid, double fTick = 5.33333333e-06, int nEdgeMs = 50)
	{
		File.WriteAllText(m_strJson, @"{""model"": " + nModel + @", ""firmware"": 34, ""hid"": """ + strFraming + @""", ""files"": """ + Files + @""",
 ""timing"": {""period_ms"": " + nEdgeMs + @", ""tick_s"": " + fTick.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + @"},
 ""channels"": [
  {""id"": 1, ""class"": 1, ""name"": ""Temperature"", ""units"": ""C"", ""dp"": 1, ""first"": -10.0, ""last"": 110.0,
   ""first_adc"": 2000, ""steps"": [10000, 15000, 15000, 10000], ""type"": 1, ""reading"": {""base"": 20000}},
  {""id"": 2, ""class"": 2, ""name"": ""Light"", ""units"": ""lux"", ""dp"": 0, ""first"": 0.0, ""last"": 1000.0,
   ""steps"": [20000, 20000], ""reading"": {""base"": 30000}}]}");
		string strHostPort = Host.Start("logger/hid.py", "--port 0 --config \"" + m_strJson + "\"", out m_p)[0].Split(' ')[1];
		File.WriteAllText(s_strConf, string.Format("hid=0x{0:X4},0x{1:X4},{2}\n", nVid, nPid, strHostPort));
		// The stand-in reads its settings again when the file's time changes: a new time each test.
		File.SetLastWriteTimeUtc(s_strConf, new DateTime(2020, 1, 1).AddMinutes(++s_nConf));
		return (InterfaceEasySense)new InterfaceHandler("", Host.App, new[] { InterfaceHandler.InterfaceTypes.EasySense }).NewInterface();
	}

	protected InterfaceEasySense Open(int nModel, string strFraming, int nVid, int nPid, double fTick = 5.33333333e-06, int nEdgeMs = 50)
	{
		InterfaceEasySense ies = Device(nModel, strFraming, nVid, nPid, fTick, nEdgeMs);
		Assert.True(ies.Open());
		return ies;
	}

	protected static float Value(InterfaceEasySense ies, int nChannel)
	{
		float f;
		Assert.True(ies.GetAnalogueCalibratedValue(nChannel, out f));
		return f;
	}

	protected static void ChannelInfo(InterfaceEasySense ies, int nChannel)
	{
		string strName, strUnits;
		float fMin, fMax;
		int nDps, nId;
		bool bNoSensor;
		InterfaceBase.SensorClass sc;
		Assert.True(ies.GetAnalogueChannelInfo(nChannel, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out bNoSensor));
	}

	public void Dispose()
	{
		if (m_p != null)
			Host.Stop(m_p);
		File.Delete(m_strJson);
		Directory.Delete(Files, true);
		Registry.CurrentUser.DeleteSubKeyTree(m_strReg, false);
	}
}
