using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using CalroVan;
using JalreNex;
using Microsoft.Win32;
using TestShared;
using Xunit;

// MT, AppDataStore and the sensor override are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The logger stand-in (stubs/logger/logger.py) on a free loopback port, with the settings given.
/// Channel 0: temperature sensor 1 with a 5-point table and a steady raw 20000 (36.0 C); channel
/// 1: voltage sensor 18 with two ranges, its raw rising by 100 every 20 ms; channels 2 and 3
/// empty. Stored: a timing set, a counting set and a snapshot set.
/// </summary>
sealed class LoggerStandIn : IDisposable
{
	readonly Process m_p;
	readonly string m_strConf = Host.Temp("logger-", ".json");
	public readonly int Port;

	public LoggerStandIn(int nModel = 29, string strExtra = "")
	{
		File.WriteAllText(m_strConf, @"{""model"": " + nModel + @", ""firmware"": 34, ""serial"": ""40123456"",
 ""clock"": ""2001-01-01T00:00:00"", ""timing"": {""period_ms"": 50, ""tick_s"": 5.33333333e-06, ""count_tick_s"": 2.1333333333e-05},
 ""channels"": [
  {""id"": 1, ""class"": 1, ""name"": ""Temperature"", ""units"": ""C"", ""dp"": 1, ""first"": -10.0, ""last"": 110.0,
   ""first_adc"": 2000, ""steps"": [10000, 15000, 15000, 10000], ""type"": 1, ""settle_ms"": 500, ""reading"": {""base"": 20000},
   ""general"": ""Temperature sensor"", ""eeprom"": ""0001020304050607""},
  {""id"": 18, ""class"": 18, ""name"": ""Voltage"", ""units"": ""V"", ""dp"": 2, ""first"": -10.0, ""last"": 10.0, ""steps"": [65535],
   ""reading"": {""base"": 30000, ""step"": 100, ""step_s"": 0.02}, ""general"": ""Voltage sensor"", ""ranges"": [""+/-1 V"", ""+/-10 V""],
   ""range"": 1, ""configurable"": 1, ""user_cal"": [1, 2], ""firmware"": 7}],
 ""sets"": [
  {""kind"": ""timing"", ""start"": ""2026-03-01T10:00:00"", ""count"": 12, ""period_ms"": 100, ""mode"": 16},
  {""kind"": ""counting"", ""start"": ""2026-03-01T11:00:00"", ""count"": 6, ""period_ms"": 1000, ""mode"": 240},
  {""kind"": ""snapshot"", ""start"": ""2026-03-01T12:00:00"", ""count"": 3, ""mask"": 1, ""time_base"": 8202, ""comments"": [""beaker A"", """", ""beaker C""]}]" + strExtra + "}");
		string strLine = Host.Start("logger/logger.py", "--port 0 --config \"" + m_strConf + "\"", out m_p)[0];
		Port = int.Parse(strLine.Substring(strLine.LastIndexOf(':') + 1));
	}

	public void Dispose()
	{
		Host.Stop(m_p);
		File.Delete(m_strConf);
	}
}

/// <summary>
/// The host's part as the 004 example does it: the shipped text file, a settings location saying
/// the logger is on the network, the sensor override file, InterfaceHandler.NewInterface, and a
/// TcpClient handed over with GiveValidIp.
/// </summary>
public abstract class EasySenseTestBase : IDisposable
{
	static readonly Lazy<bool> s_init = new Lazy<bool>(() =>
	{
		string[] astrIds = Host.ObjectIds();
		Assert.Empty(Ui.WithModals(() => MT.InitialiseMessageStrings(astrIds, Host.Objects)));
		return true;
	});

	readonly string m_strRegPath = Host.RegPath("EasySenseTests");
	protected readonly string OverrideFile = Host.Temp("override-", ".txt");
	readonly List<IDisposable> m_alOwned = new List<IDisposable>();

	protected EasySenseTestBase()
	{
		Assert.True(s_init.Value);
		AppDataStore.SetLocation(@"HKEY_CURRENT_USER\" + m_strRegPath);
		AppDataStore.Set("Connection", "Network");
		File.WriteAllText(OverrideFile, "NewSensor\tT1\t1\nCaltable\t1\tAir temperature\tdegC\n" +
			"NewSensor\tV18\t2\nCaltable\t18\tVoltage 1 V\tV\nCaltable\t18\tVoltage 10 V\tV\nGeneralString\tVoltage, two ranges\nRange\tlow\nRange\thigh\n");
		Assert.Empty(Ui.WithModals(() => InterfaceEasySense.ReadInOverrideStrings(OverrideFile)));
	}

	/// <summary>Starts a stand-in and opens the logger on it over the network.</summary>
	protected InterfaceEasySense Open(int nModel = 29, string strExtra = "")
	{
		InterfaceEasySense ies = Connect(nModel, strExtra);
		Assert.True(ies.Open());
		return ies;
	}

	protected InterfaceEasySense Connect(int nModel = 29, string strExtra = "")
	{
		var standIn = new LoggerStandIn(nModel, strExtra);
		m_alOwned.Add(standIn);
		InterfaceBase ifc = new InterfaceHandler("", Host.App,
			new[] { InterfaceHandler.InterfaceTypes.EasySense }).NewInterface();
		var tcp = new TcpClient("127.0.0.1", standIn.Port);
		m_alOwned.Add(tcp);
		Ui.WithModals(() => ifc.GiveValidIp(tcp));
		return (InterfaceEasySense)ifc;
	}

	/// <summary>Asks the logger for its number of stored data sets ('B','H').</summary>
	protected static int DataSetCount(InterfaceEasySense ies)
	{
		byte[] buf = new byte[8] { (byte)'B', (byte)'H', 0, 0, 0, 0, 0, (byte)('B' + 'H') };
		Assert.True(ies.RAW_Serial(buf, 8, 5));
		return buf[2];
	}

	/// <summary>Retrieve through the dialog, choosing row (newest first; -1 none) and erase.</summary>
	protected static bool RetrieveOpen(InterfaceEasySense ies, int nRow, bool bErase, out InterfaceBase.RetrieveDataType rdt, List<Form> seen = null)
	{
		InterfaceBase.RetrieveDataType r = InterfaceBase.RetrieveDataType.Continuous;
		bool bOk = false;
		var forms = Ui.WithModals(() => bOk = ies.RetrieveDataSet_Open(out r), f =>
		{
			if (f is DialogRetrieve)
			{
				ListView lv = Ui.Find<ListView>(f).Single();
				foreach (ListViewItem it in lv.Items)
					it.Selected = it.Index == nRow;
				Ui.Find<CheckBox>(f).Single().Checked = bErase;
			}
			f.DialogResult = DialogResult.OK;
		});
		seen?.AddRange(forms);
		rdt = r;
		return bOk;
	}

	public void Dispose()
	{
		foreach (IDisposable d in m_alOwned)
			d.Dispose();
		Registry.CurrentUser.DeleteSubKeyTree(m_strRegPath, false);
		File.Delete(OverrideFile);
	}
}
