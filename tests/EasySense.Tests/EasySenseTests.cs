using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVan;
using TestShared;
using Xunit;

/// <summary>
/// InterfaceEasySense over the network transport against the logger stand-in, one test per job,
/// then the error paths the jobs rest on.
/// </summary>
public class EasySenseTests : EasySenseTestBase
{
	const float TEMP = 36.0f; // raw 20000 on the 5-point table: segment 12000..27000 of 20..50 C

	[Fact]
	public void Open_IdentifiesModel_SetsClock()
	{
		InterfaceEasySense ies = Open();
		Assert.Equal((int)InterfaceEasySense.Model.VLog4WiFi, ies.GetUnitType());
		Assert.Equal("EasySense_VLog4", ies.GetCapabilities().strName);
		string strModel, strFirmware, strSerial;
		Assert.True(ies.ReadLoggerString(out strModel, out strFirmware));
		Assert.Equal("2.2", strFirmware);
		Assert.NotEqual("Message Error", strModel);
		Assert.True(ies.ReadSerialString(out strSerial));
		Assert.Equal("40123456", strSerial);

		// The stand-in's clock starts in 2001; a log started now carries the clock the open set.
		Assert.True(ies.SetupRemote(InterfaceBase.TriggerOnType.None, DateTime.Now, 0, 0, 0, 0, 0, TimeSpan.FromMilliseconds(10), 1, 1));
		int nCh, nSamples, nPre;
		DateTime dt;
		OpenNewLog(ies, out nCh, out nSamples, out nPre, out dt);
		Assert.InRange((DateTime.Now - dt).TotalSeconds, -5, 60);
		ies.Close();
	}

	/// <summary>Waits for the log just set up to end, then opens it (deleted on close) and reads its header.</summary>
	static void OpenNewLog(InterfaceEasySense ies, out int nCh, out int nSamples, out int nPre, out DateTime dt)
	{
		Assert.True(Ui.WaitFor(() => DataSetCount(ies) == 4));
		InterfaceBase.RetrieveDataType rdt;
		Assert.True(ies.RetrieveLastDataSetWithDelete_Open(out rdt));
		bool bPre;
		TimeSpan ts;
		string strDesc;
		Assert.True(ies.RetrieveDataSet_GetAnalogueInfo(out nCh, out nSamples, out bPre, out nPre, out ts, out dt, out strDesc));
	}

	[Fact]
	public void LiveReadings_CalibrateThroughTheCalTables()
	{
		InterfaceEasySense ies = Open();
		string strName, strUnits;
		float fMin, fMax, fValue;
		int nDps, nId, nRaw;
		bool bNoSensor;
		InterfaceBase.SensorClass sc;
		Assert.True(ies.GetAnalogueChannelInfo(0, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out bNoSensor));
		// Name and units come from the override file ("Air temperature", "degC"), not the sensor's
		// "Temperature" and "C"; -10..110 is the table's span.
		Assert.Equal(new object[] { "Air temperature", "degC", -10f, 110f, 1, InterfaceBase.SensorClass.SC01_Temperature, 1, false },
			new object[] { strName, strUnits, fMin, fMax, nDps, sc, nId, bNoSensor });
		// Sensor 18 has a name per range in the override file; it is on range 1.
		Assert.True(ies.GetAnalogueChannelInfo(1, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out bNoSensor));
		// Range 1 picks the second Caltable line for sensor 18.
		Assert.Equal("Voltage 10 V", strName);
		// The settle_ms of channel 0's sensor.
		Assert.Equal(500, ies.GetSettleTime(0));
		Assert.True(ies.GetAnalogueChannelInfo(2, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out bNoSensor));
		Assert.True(bNoSensor);
		Assert.Equal("No sensor", strName);

		Assert.True(ies.ReadAllChannels());
		Assert.True(ies.GetAnalogueCalibratedValue(0, out fValue));
		// The table's points are -10, 20, 50, 80, 110 at raw 2000, 12000, 27000, 42000, 52000, so
		// 20 + 30 × 8000 / 15000 = 36.0. Three places allow for float rounding.
		Assert.Equal(TEMP, fValue, 3);
		// Reverse calibration must land exactly on the raw reading it came from.
		Assert.True(ies.GetReverseCalibratedValue(0, TEMP, out nRaw));
		Assert.Equal(20000, nRaw);
		Assert.True(ies.SensorReadRawADC(0, out nRaw));
		Assert.Equal(20000, nRaw);

		// With the rails off the sensors read 0, the bottom of the table; 'A','A' powers them again.
		Assert.True(ies.SensorRailsOff());
		Assert.True(ies.ReadAllChannels());
		Assert.True(ies.GetAnalogueCalibratedValue(0, out fValue));
		Assert.Equal(-10f, fValue);
		Assert.True(ies.SensorRailsOn());
		Assert.True(ies.ReadAllChannels());
		Assert.True(ies.GetAnalogueCalibratedValue(0, out fValue));
		Assert.Equal(TEMP, fValue, 3);
	}

	[Fact]
	public void RealTimeStream_DeliversNewData()
	{
		InterfaceEasySense ies = Open();
		string s1, s2;
		float f1, f2;
		int n1, n2;
		bool b;
		InterfaceBase.SensorClass sc;
		Assert.True(ies.GetAnalogueChannelInfo(0, out s1, out s2, out f1, out f2, out n1, out sc, out n2, out b));
		Assert.True(ies.GetAnalogueChannelInfo(1, out s1, out s2, out f1, out f2, out n1, out sc, out n2, out b));
		Assert.True(ies.RealTimeStreamStart(TimeSpan.FromMilliseconds(30)));
		var afValues = new List<float[]>();
		Assert.True(Ui.WaitFor(() =>
		{
			bool bNew = false;
			// A fresh array per call, so a set already kept is not overwritten by the next read.
			float[] af = new float[2];
			Assert.True(ies.RealTimeStreamGetData(ref af, ref bNew));
			if (bNew)
				afValues.Add(af);
			return afValues.Count == 3;
		}));
		Assert.True(ies.RealTimeStreamStop());
		// Channel 0 is steady, so every set carries the same temperature.
		Assert.All(afValues, af => Assert.Equal(TEMP, af[0], 3));
		// Channel 1's reading rises with time, so each set is newer than the one before.
		Assert.True(afValues[0][1] < afValues[1][1] && afValues[1][1] < afValues[2][1]);
		// After the stop, ordinary commands must be answered again.
		Assert.True(ies.ReadAllChannels());
	}

	/// <summary>
	/// Reads the open set's header, then one row of nCh values per sample, in order.
	/// </summary>
	static void ReadAnalogueSet(InterfaceEasySense ies, int nChannels, out int nSamples, out TimeSpan ts, out List<float[]> samples)
	{
		int nCh, nPre;
		bool bPre;
		DateTime dt;
		string strDesc;
		Assert.True(ies.RetrieveDataSet_GetAnalogueInfo(out nCh, out nSamples, out bPre, out nPre, out ts, out dt, out strDesc));
		Assert.Equal(nChannels, nCh);
		samples = new List<float[]>();
		for (int i = 0; i < nSamples; i++)
		{
			float[] af = new float[nCh];
			Assert.True(ies.RetrieveDataSet_GetAnalogueSamples(ref af));
			samples.Add(af);
		}
	}

	/// <summary>Opens the newest set (deleted on close) and reads its samples.</summary>
	static List<float[]> ReadLastSet(InterfaceEasySense ies, int nChannels)
	{
		InterfaceBase.RetrieveDataType rdt;
		Assert.True(ies.RetrieveLastDataSetWithDelete_Open(out rdt));
		int nSamples;
		TimeSpan ts;
		List<float[]> samples;
		ReadAnalogueSet(ies, nChannels, out nSamples, out ts, out samples);
		return samples;
	}

	[Fact]
	public void RemoteLog_RetrieveReadsItBack_AndDeletesOnClose()
	{
		InterfaceEasySense ies = Open();
		// 3 is a channel mask (channels 0 and 1); 5 samples at 20 ms.
		Assert.True(ies.SetupRemote(InterfaceBase.TriggerOnType.None, DateTime.Now, 0, 0, 0, 0, 0, TimeSpan.FromMilliseconds(20), 3, 5));
		Assert.True(Ui.WaitFor(() => DataSetCount(ies) == 4));
		InterfaceBase.RetrieveDataType rdt;
		// Row 0 is the newest set, the log just taken; erasing it brings the count back to 3.
		Assert.True(RetrieveOpen(ies, 0, true, out rdt));
		Assert.Equal(InterfaceBase.RetrieveDataType.Continuous, rdt);
		int nSamples;
		TimeSpan ts;
		List<float[]> samples;
		ReadAnalogueSet(ies, 2, out nSamples, out ts, out samples);
		Assert.Equal(5, nSamples);
		Assert.Equal(TimeSpan.FromMilliseconds(20), ts);
		Assert.All(samples, af => Assert.Equal(TEMP, af[0], 3));
		Assert.True(samples[4][1] > samples[0][1]);
		string strName, strUnits;
		float fMin, fMax;
		int nDps, nId;
		InterfaceBase.SensorClass sc;
		Assert.True(ies.RetrieveDataSet_GetAnalogueChannelInfo(1, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId));
		// The stored set reports the sensor's own name, not the override's per-range name used
		// live.
		Assert.Equal(new object[] { "Voltage", "V", -10f, 10f, 18 }, new object[] { strName, strUnits, fMin, fMax, nId });
		Assert.True(ies.RetrieveDataSet_Close());
		Assert.Equal(3, DataSetCount(ies));
	}

	[Fact]
	public void RemoteLog_AnalogueTrigger_KeepsThePreTriggerSamples()
	{
		InterfaceEasySense ies = Open();
		string s1, s2;
		float f1, f2;
		int n1, n2, nRaw;
		bool b;
		InterfaceBase.SensorClass sc;
		// Channel 1's info is read before any of its readings are calibrated.
		Assert.True(ies.GetAnalogueChannelInfo(1, out s1, out s2, out f1, out f2, out n1, out sc, out n2, out b));
		// Channel 1 rises 5000 raw a second: the trigger level is about 0.3 s ahead.
		Assert.True(ies.SensorReadRawADC(1, out nRaw));
		// 1550 raw at 5000 a second is 0.31 s after this reading.
		float fLevel = ies.Calibrate(nRaw + 1550, ref ies.m_aSensorCalInfo[1]);
		Assert.True(ies.SetupRemote(InterfaceBase.TriggerOnType.Analogue, DateTime.Now, InterfaceBase.TriggerComparisonType.RisingEdge, 1, fLevel,
			0, InterfaceBase.TriggerPrePositionType.N_50PC, TimeSpan.FromMilliseconds(20), 2, 10));
		int nCh, nSamples, nPre;
		DateTime dt;
		OpenNewLog(ies, out nCh, out nSamples, out nPre, out dt);
		Assert.Equal(new[] { 1, 10, 5 }, new[] { nCh, nSamples, nPre });
		var af = new float[1];
		for (int i = 0; i < nSamples; i++)
		{
			Assert.True(ies.RetrieveDataSet_GetAnalogueSamples(ref af));
			// Samples before the trigger are at or below the level, those after are above it.
			Assert.True(i < nPre ? af[0] <= fLevel : af[0] > fLevel);
		}
	}

	[Fact]
	public void FastScan_FinishesOrIsAborted_AndTheLastSetIsRead()
	{
		InterfaceEasySense ies = Open();
		bool bDone = false;
		// Channel 0 only, 50 samples at 1 ms.
		Assert.True(ies.SetupFastScopeScan(InterfaceBase.TriggerOnType.None, DateTime.Now, 0, 0, 0, 0, 0, TimeSpan.FromMilliseconds(1), 1, 50, InterfaceBase.ScanCommsAction.Scan, null));
		Assert.True(Ui.WaitFor(() => ies.FastAndScopeIsScanFinished(out bDone) && bDone));
		List<float[]> samples = ReadLastSet(ies, 1);
		Assert.Equal(50, samples.Count);
		Assert.All(samples, af => Assert.Equal(TEMP, af[0], 3));
		Assert.True(ies.RetrieveDataSet_Close());
		// The set was opened with delete, so closing leaves the three stored ones.
		Assert.Equal(3, DataSetCount(ies));

		// A long scan stopped early keeps what it has.
		Assert.True(ies.SetupFastScopeScan(InterfaceBase.TriggerOnType.None, DateTime.Now, 0, 0, 0, 0, 0, TimeSpan.FromMilliseconds(20), 1, 1000, InterfaceBase.ScanCommsAction.Scan, null));
		// About ten samples at 20 ms; the range below only needs some, not all 1000.
		Thread.Sleep(200);
		Assert.True(ies.FastAndScopeAbortScan());
		Assert.True(Ui.WaitFor(() => ies.FastAndScopeIsScanFinished(out bDone) && bDone));
		Assert.InRange(ReadLastSet(ies, 1).Count, 1, 999);
	}

	[Fact]
	public void StreamLogger_CollectsASetOnAStreamingModel()
	{
		InterfaceEasySense ies = Open((int)InterfaceEasySense.Model.VHub4BLE);
		Assert.True(ies.SupportsStreamMode());
		Assert.True(ies.ScopeReadCalTables(3));
		var are = new AutoResetEvent(false);
		// The event is given so the scan's end can be awaited, as below.
		Assert.True(ies.SetupFastScopeScan(InterfaceBase.TriggerOnType.None, DateTime.Now, 0, 0, 0, 0, 0, TimeSpan.FromMilliseconds(20), 3, 8, InterfaceBase.ScanCommsAction.Scan, are));
		// Ten seconds bounds the wait for the eight samples.
		Assert.True(are.WaitOne(10000));
		bool bDone;
		Assert.True(ies.FastAndScopeIsScanFinished(out bDone) && bDone);
		List<float[]> samples = ReadLastSet(ies, 2);
		Assert.Equal(8, samples.Count);
		Assert.All(samples, af => Assert.Equal(TEMP, af[0], 3));
		Assert.True(samples[7][1] > samples[0][1]);
		Assert.True(ies.RetrieveDataSet_Close());

		// A stored set retrieved afterwards is the device's, not the streamed one.
		InterfaceBase.RetrieveDataType rdt;
		Assert.True(RetrieveOpen(ies, 0, false, out rdt));
		int nSamples;
		TimeSpan ts;
		ReadAnalogueSet(ies, 1, out nSamples, out ts, out samples);
		Assert.Equal(3, nSamples);
	}

	[Fact]
	public void TimingCountingAndSnapshotSets_ComeBack()
	{
		InterfaceEasySense ies = Open();
		// Newest first: row 2 is set 0 (timing), row 1 set 1 (counting), row 0 set 2 (snapshot).
		InterfaceBase.RetrieveDataType rdt;
		Assert.True(RetrieveOpen(ies, 2, false, out rdt));
		Assert.Equal(InterfaceBase.RetrieveDataType.Timing, rdt);
		int nSamples;
		DateTime dt;
		Assert.True(ies.RetrieveDataSet_GetTimingInfo(out nSamples, out dt));
		Assert.Equal(new DateTime(2026, 3, 1, 10, 0, 0), dt);
		Assert.Equal(12, nSamples);
		InterfaceBase.TimingRetrieveAction tra;
		InterfaceBase.RetrieveTimingMode rtm;
		float f1, f2, f3;
		int n4, n5, n6;
		Assert.True(ies.RetrieveDataSet_GetTimingHeader(out tra, out rtm, out f1, out f2, out f3, out n4, out n5, out n6));
		Assert.Equal(InterfaceBase.TimingRetrieveAction.DataNoWizard, tra);
		Assert.Equal(InterfaceBase.RetrieveTimingMode.Time_atA, rtm);
		double fTime = 0;
		byte cData = 0;
		for (int i = 1; i <= nSamples; i++)
		{
			Assert.True(ies.RetrieveDataSet_GetTimingSample(ref fTime, ref cData));
			// The set's period is 100 ms, so sample i falls at i × 0.1 s.
			Assert.Equal(i * 0.1, fTime, 4);
		}
		Assert.True(ies.RetrieveDataSet_Close());

		Assert.True(RetrieveOpen(ies, 1, false, out rdt));
		Assert.Equal(InterfaceBase.RetrieveDataType.Counting, rdt);
		Assert.True(ies.RetrieveDataSet_GetTimingInfo(out nSamples, out dt));
		Assert.Equal(6, nSamples);
		for (int i = 1; i <= nSamples; i++)
		{
			Assert.True(ies.RetrieveDataSet_GetCountingSample(ref fTime, ref cData));
			// A 1000 ms period: sample i at i seconds.
			Assert.Equal(i * 1.0, fTime, 4);
		}
		Assert.True(ies.RetrieveDataSet_Close());

		Assert.True(RetrieveOpen(ies, 0, false, out rdt));
		Assert.Equal(InterfaceBase.RetrieveDataType.Snapshot, rdt);
		List<float[]> samples;
		// Initialised because it is later passed by ref.
		TimeSpan ts = TimeSpan.Zero;
		ReadAnalogueSet(ies, 1, out nSamples, out ts, out samples);
		Assert.Equal(3, nSamples);
		var times = new List<double>();
		var comments = new List<string>();
		for (int i = 0; i < nSamples; i++)
		{
			string str;
			Assert.True(ies.RetrieveDataSet_GetSnapshotComment(out str));
			Assert.True(ies.RetrieveDataSet_GetSnapshotTime(ref ts));
			comments.Add(str);
			times.Add(ts.TotalSeconds);
		}
		// An empty comment stays as an empty string, in its place.
		Assert.Equal(new[] { "beaker A", "", "beaker C" }, comments);
		// The time each snapshot was taken, relative to the first.
		Assert.Equal(new double[] { 0, 10, 20 }, times);
		Assert.True(ies.RetrieveDataSet_Close());
		// Nothing was erased, so all three sets remain.
		Assert.Equal(3, DataSetCount(ies));
	}

	[Fact]
	public void TimingEdges_Arrive()
	{
		InterfaceEasySense ies = Open();
		Assert.True(ies.Timing_Start());
		var edges = new List<Tuple<byte, double>>();
		Assert.True(Ui.WaitFor(() =>
		{
			bool bValue;
			byte cData;
			double fTime;
			Assert.True(ies.Timing_ReadEdge(out bValue, out cData, out fTime));
			if (bValue)
				edges.Add(Tuple.Create(cData, fTime));
			return edges.Count == 4;
		}));
		Thread.Sleep(120); // more edges arrive before the stop; they must not spoil later replies
		Assert.True(ies.Timing_Stop());
		// An edge every 50 ms: input A changes at each, input B at every second one.
		Assert.Equal(new byte[] { 1, 2, 3, 0 }, edges.Select(e => e.Item1));
		// Rounded to 4 places to absorb the tick size in the times.
		Assert.Equal(new[] { 0.05, 0.10, 0.15, 0.20 }, edges.Select(e => Math.Round(e.Item2, 4)));
		// Proves the edges that came before the stop did not spoil this reply.
		Assert.True(ies.ReadAllChannels());
	}

	[Fact]
	public void SensorConfiguration_RoundTrips()
	{
		InterfaceEasySense ies = Open();
		bool b;
		int n;
		string str;
		// Only sensor 18 is configurable; channel 1 is not internal but is enabled.
		Assert.True(ies.SensorIsConfigurable(1, out b) && b);
		Assert.True(ies.SensorIsConfigurable(0, out b) && !b);
		Assert.True(ies.SensorIsInternal(1, out b) && !b);
		Assert.True(ies.SensorIsInternalEnabled(1, out b) && b);
		Assert.True(ies.SensorGetNumRanges(1, out n));
		Assert.Equal(2, n);
		Assert.True(ies.SensorGetCurrentRange(1, out n));
		Assert.Equal(1, n);
		Assert.True(ies.SensorSetCurrentRange(1, 0));
		Assert.True(ies.SensorGetCurrentRange(1, out n));
		Assert.Equal(0, n);
		Assert.True(ies.SensorGetUserCalibrationType(1, 1, out n));
		// The user_cal entry for range 1.
		Assert.Equal(2, n);
		Assert.True(ies.SensorGetFirmwareVersionNumber(1, out n));
		Assert.Equal(7, n);

		// Strings: the override file's for sensor 18, the sensor's own when it has none.
		Assert.True(ies.StartRangeOverrideStrings(18));
		Assert.True(ies.SensorGetGeneralString(1, out str));
		Assert.Equal("Voltage, two ranges", str);
		Assert.True(ies.SensorGetRangeString(1, 1, out str));
		Assert.Equal("high", str);
		// Without an override, the sensor's own strings come back.
		Assert.True(ies.StopRangeOverrideStrings());
		Assert.True(ies.SensorGetGeneralString(1, out str));
		Assert.Equal("Voltage sensor", str);
		Assert.True(ies.SensorGetRangeString(1, 0, out str));
		Assert.Equal("+/-1 V", str);

		byte c;
		Assert.True(ies.SensorReadEEPROM(0, 3, out c));
		// Byte 3 of the sensor's eeprom holds 3.
		Assert.Equal(3, c);
		Assert.True(ies.SensorProgramEEPROM(0, 300, 0xA5));
		Assert.True(ies.SensorReadEEPROM(0, 300, out c));
		Assert.Equal(0xA5, c);

		int nHandle;
		Assert.True(ies.SensorLoadCalTableToStorage(0, out nHandle));
		string strName, strUnits;
		float fMin, fMax, fValue;
		int nDps, nId, nFirst;
		int[] anPoints;
		InterfaceBase.SensorClass sc;
		Assert.True(ies.SensorGetDetailsOfStorage(nHandle, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out b, out nFirst, out anPoints));
		// The stored copy carries the override name, sensor id and first raw point of the table.
		Assert.Equal(new object[] { "Air temperature", 1, 2000 }, new object[] { strName, nId, nFirst });
		Assert.Equal(new[] { 10000, 15000, 15000, 10000 }, anPoints);
		Assert.True(ies.SensorCalibrateAdcAgainstStorage(20000, nHandle, out fValue));
		// The stored table calibrates raw 20000 as the live one does.
		Assert.Equal(TEMP, fValue, 3);
		ies.SensorDeleteCalTableFromStorage(nHandle);
		// Once deleted, the handle no longer calibrates.
		Assert.False(ies.SensorCalibrateAdcAgainstStorage(20000, nHandle, out fValue));
	}

	[Fact]
	public void UnknownModelByte_RefusesTheOpen()
	{
		// 99 is not a known model: the open fails and exactly one message box appears.
		InterfaceEasySense ies = Connect(99);
		bool bOpen = true;
		var boxes = Ui.WithModals(() => bOpen = ies.Open());
		Assert.False(bOpen);
		Assert.Single(boxes);
	}

	[Fact]
	public void BadReplyChecksum_FailsTheCall()
	{
		InterfaceEasySense ies = Open(29, @", ""corrupt_checksum"": [""AS"", ""AJ""]");
		Assert.False(ies.ReadAllChannels());
		string s1, s2;
		float f1, f2;
		int n1, n2;
		bool b;
		InterfaceBase.SensorClass sc;
		Assert.False(ies.GetAnalogueChannelInfo(0, out s1, out s2, out f1, out f2, out n1, out sc, out n2, out b));
	}

	[Fact]
	public void RepliesArrivingInPieces_AreReadWhole()
	{
		// Connect, not Open, so the open runs under WithModals and its result is checked here.
		InterfaceEasySense ies = Connect(29, @", ""split_replies"": true");
		bool bOpen = false;
		Ui.WithModals(() => bOpen = ies.Open());
		Assert.True(bOpen);
		Assert.Equal((int)InterfaceEasySense.Model.VLog4WiFi, ies.GetUnitType());
		string s1, s2;
		float f1, f2;
		int n1, n2;
		bool b;
		InterfaceBase.SensorClass sc;
		Assert.True(ies.GetAnalogueChannelInfo(0, out s1, out s2, out f1, out f2, out n1, out sc, out n2, out b));
		Assert.True(ies.ReadAllChannels());
		Assert.True(ies.GetAnalogueCalibratedValue(0, out f1));
		Assert.Equal(TEMP, f1, 3);
	}

	[Fact]
	public void MissingOverrideFile_FallsBackToTheSensorsOwnStrings()
	{
		// Replaces the file the constructor read; a missing file leaves only the sensor's own
		// strings.
		InterfaceEasySense.ReadInOverrideStrings(OverrideFile + ".missing");
		InterfaceEasySense ies = Open();
		string strName, strUnits, str;
		float fMin, fMax;
		int nDps, nId;
		bool b;
		InterfaceBase.SensorClass sc;
		Assert.True(ies.GetAnalogueChannelInfo(0, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out b));
		Assert.Equal("Temperature", strName);
		Assert.Equal("C", strUnits);
		Assert.True(ies.StartRangeOverrideStrings(18));
		Assert.True(ies.SensorGetGeneralString(1, out str));
		Assert.Equal("Voltage sensor", str);
	}

	[Fact]
	public void RetrieveWithNoRowChosen_AsksForNoSet()
	{
		InterfaceEasySense ies = Open();
		var seen = new List<Form>();
		InterfaceBase.RetrieveDataType rdt;
		// -1 selects no row, so no set is opened.
		Assert.False(RetrieveOpen(ies, -1, false, out rdt, seen));
		Assert.Equal(2, seen.Count); // the retrieve dialog, then the "no data set" message
		Assert.True(ies.ReadAllChannels());
	}
}
