using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalroVan;
using JalreNex;
using TestShared;
using Xunit;

/// <summary>InterfaceEasySense over a COM port, FTDI USB and the flash device, through stubs/win32 to the logger stand-in.</summary>
[Collection("stand-ins")]
public class TransportTests
{
	readonly Rig m_rig;
	public TransportTests(Rig rig) { m_rig = rig; }

	/// <summary>
	/// Reads the driver's private handle array and takes the first handle, so the test can query
	/// the port's real state.
	/// </summary>
	static IntPtr Handle(InterfaceBase es) =>
		((IntPtr[])typeof(InterfaceEasySense).GetField("m_ahSerial", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(es))[0];

	/// <summary>Opens, identifies and reads channel 1 (the logger stand-in's voltage sensor).</summary>
	static void OpenAndRead(InterfaceBase es)
	{
		// Open must succeed without showing any modal form. WithModals still closes any that do
		// appear, so the test cannot hang.
		Assert.Empty(Ui.WithModals(() => Assert.True(es.Open())));
		string strModel, strFirmware;
		Assert.True(es.ReadLoggerString(out strModel, out strFirmware));
		Assert.NotEqual("", strModel);
		string strName, strUnits;
		float fMin, fMax, fValue;
		int nDps, nId;
		bool bNoSensor;
		InterfaceBase.SensorClass sc;
		Assert.True(es.GetAnalogueChannelInfo(1, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out bNoSensor));
		// Checks that channel 1 reports a sensor fitted, not the no-sensor placeholder.
		Assert.Equal(new object[] { "Voltage", "V", 18, false }, new object[] { strName, strUnits, nId, bNoSensor });
		Assert.True(es.ReadAllChannels());
		Assert.True(es.GetAnalogueCalibratedValue(1, out fValue));
		Assert.InRange(fValue, fMin, fMax);
	}

	[Fact]
	public void ComPortOpensAtTheFasterSpeedAndReads()
	{
		InterfaceBase es = m_rig.NewInterface(InterfaceHandler.InterfaceTypes.EasySense, @"\\.\COM3", InterfaceHandler.PortType.ComPort);
		try
		{
			OpenAndRead(es);
			Win32.DCB dcb = new Win32.DCB();
			Assert.True(Win32.GetCommState(Handle(es), ref dcb));
			// 38400 is the faster speed the test name refers to.
			Assert.Equal(38400u, dcb.BaudRate);
		}
		finally { es.Close(); }
	}

	[Fact]
	public void ComPortRetriesAfterAGarbledFirstReply()
	{
		InterfaceBase es = m_rig.NewInterface(InterfaceHandler.InterfaceTypes.EasySense, @"\\.\COM4", InterfaceHandler.PortType.ComPort);
		// The first 10 bytes on COM4 arrive garbled, so this passes only if Open recovers and
		// identifies on a later reply.
		try { OpenAndRead(es); }
		finally { es.Close(); }
	}

	[Fact]
	public void FtdiUsbOpensAndReads()
	{
		// This is the same COM name but the USB port type, so the connection goes through the
		// ftdi0 entry to the same logger.
		InterfaceBase es = m_rig.NewInterface(InterfaceHandler.InterfaceTypes.EasySense, @"\\.\COM3", InterfaceHandler.PortType.USBPort);
		try { OpenAndRead(es); }
		finally { es.Close(); }
	}

	[Fact]
	public void FlashDeviceOpensAndReads()
	{
		// The port is left empty; the flash device is reached through the "flash=" entry.
		InterfaceBase es = m_rig.NewInterface(InterfaceHandler.InterfaceTypes.FlashLogger, "", InterfaceHandler.PortType.ComPort);
		try { OpenAndRead(es); }
		finally { es.Close(); }
	}

	[Fact]
	public void SelectInterfaceListsThePortsInNumberOrder()
	{
		var ih = new InterfaceHandler("", m_rig.App, new[] { InterfaceHandler.InterfaceTypes.EasySense });
		string[] astrPorts = null;
		Ui.WithModals(() => Assert.Equal(DialogResult.OK, ih.SelectInterface(InterfaceHandler.ShowDialogue.ShowAlways)), f =>
		{
			astrPorts = AllControls(f).OfType<ComboBox>().Single().Items.Cast<string>().ToArray();
			// Setting OK closes the dialogue, so SelectInterface returns OK.
			f.DialogResult = DialogResult.OK;
		});
		// Number order puts COM12 last; plain text order would put it before COM3.
		Assert.Equal(new[] { 3, 4, 5, 6, 12 }.Select(n => "Communications Port (COM" + n + ")"), astrPorts);
	}

	/// <summary>
	/// Recurses so the combo box is found even when it sits inside a container.
	/// </summary>
	static System.Collections.Generic.IEnumerable<Control> AllControls(Control c) =>
		c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));
}
