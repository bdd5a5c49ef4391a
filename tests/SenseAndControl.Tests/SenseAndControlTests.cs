using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVan;
using TestShared;
using Xunit;

/// <summary>
/// InterfaceSenseAndControl against the Sense and Control stand-in: inputs A and B carry sensors
/// 12 (PB12.cal: -20..110 C over ADC 0..1023) and 18 (PB18.cal: -10..10 V over ADC 12..1012),
/// reading 513 and 300; C and D have none.
/// </summary>
[Collection("stand-ins")]
public class SenseAndControlTests
{
	/// <summary>
	/// The units on these ports use the eight-bit layout, the ten-bit layout, and no answer.
	/// </summary>
	const string Sac8 = @"\\.\COM5", Sac10 = @"\\.\COM6", Silent = @"\\.\COM12";
	readonly Rig m_rig;
	public SenseAndControlTests(Rig rig) { m_rig = rig; }

	/// <summary>
	/// Linear over ADC 0..1023. For example, 513 gives -20 + 130*513/1023 = 45.19 C.
	/// </summary>
	static float Temperature(int nRaw) { return -20f + 130f * nRaw / 1023; }
	/// <summary>
	/// Linear over ADC 12..1012. For example, 300 gives -10 + 20*288/1000 = -4.24 V.
	/// </summary>
	static float Voltage(int nRaw) { return -10f + 20f * (nRaw - 12) / 1000; }

	InterfaceBase Open(string strPort)
	{
		InterfaceBase sac = m_rig.NewInterface(InterfaceHandler.InterfaceTypes.SenseAndControl, strPort, InterfaceHandler.PortType.ComPort);
		// A good open shows no dialog.
		Assert.Empty(Ui.WithModals(() => Assert.True(sac.Open())));
		return sac;
	}

	[Fact]
	public void OpensAndGivesChannelInfoFromCalFilesAndCalibratedReadings()
	{
		InterfaceBase sac = Open(Sac8);
		try
		{
			string strModel, strFirmware;
			sac.ReadLoggerString(out strModel, out strFirmware);
			Assert.Equal("OS 4", strFirmware);
			Assert.True(sac.ReadAllChannels());
			var info = Enumerable.Range(0, 4).Select(i =>
			{
				string strName, strUnits;
				float fMin, fMax, fValue;
				int nDps, nId;
				bool bNoSensor;
				InterfaceBase.SensorClass sc;
				Assert.True(sac.GetAnalogueChannelInfo(i, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out bNoSensor));
				Assert.True(sac.GetAnalogueCalibratedValue(i, out fValue));
				return new { strName, strUnits, fMin, fMax, nDps, sc, nId, bNoSensor, fValue };
			}).ToArray();
			Assert.Equal(new { strName = "Temperature", strUnits = "C", fMin = -20f, fMax = 110f, nDps = 1, sc = InterfaceBase.SensorClass.SC01_Temperature, nId = 12, bNoSensor = false },
				new { info[0].strName, info[0].strUnits, info[0].fMin, info[0].fMax, info[0].nDps, info[0].sc, info[0].nId, info[0].bNoSensor });
			Assert.Equal(new object[] { "Voltage", "V", 2, 18 }, new object[] { info[1].strName, info[1].strUnits, info[1].nDps, info[1].nId });
			Assert.True(info[2].bNoSensor && info[3].bNoSensor);
			Assert.Equal(Temperature(513), info[0].fValue, 3);
			Assert.Equal(Voltage(300), info[1].fValue, 3);
		}
		finally { sac.Close(); }
	}

	/// <summary>Sets up a remote log of 10 samples 50 ms apart, lets it run, reopens and retrieves it.</summary>
	float[][] LogAndRetrieve(string strPort, out int nChannels, out TimeSpan tsInterval, out DateTime dtStart)
	{
		InterfaceBase sac = Open(strPort);
		Assert.Empty(Ui.WithModals(() => Assert.True(sac.SetupRemote(InterfaceBase.TriggerOnType.None, DateTime.Now,
			InterfaceBase.TriggerComparisonType.Higher, 0, 0f, InterfaceBase.TriggerDigitalChannelType.A,
			InterfaceBase.TriggerPrePositionType.N_0PC, TimeSpan.FromMilliseconds(50), 4, 10))));
		sac.Close();
		// Ten samples 50 ms apart take 0.5 s, so one second lets the log finish before reopening.
		Thread.Sleep(1000);
		sac = Open(strPort);
		try
		{
			InterfaceBase.RetrieveDataType rdt;
			Assert.True(sac.RetrieveDataSet_Open(out rdt));
			int nSamples, nPre;
			bool bPre;
			string strDescription;
			Assert.True(sac.RetrieveDataSet_GetAnalogueInfo(out nChannels, out nSamples, out bPre, out nPre, out tsInterval, out dtStart, out strDescription));
			Assert.Equal(10, nSamples);
			string strName, strUnits;
			float fMin, fMax;
			int nDps, nId;
			InterfaceBase.SensorClass sc;
			// Channel 1 is input B, the voltage sensor.
			Assert.True(sac.RetrieveDataSet_GetAnalogueChannelInfo(1, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId));
			Assert.Equal("Voltage", strName);
			var samples = new float[nSamples][];
			for (int i = 0; i < nSamples; i++)
			{
				// Each row is sized to the channel count before the ref fill.
				samples[i] = new float[nChannels];
				Assert.True(sac.RetrieveDataSet_GetAnalogueSamples(ref samples[i]));
			}
			Assert.True(sac.RetrieveDataSet_Close());
			return samples;
		}
		finally { sac.Close(); }
	}

	[Fact]
	public void RemoteLogIsRetrievedFromTheEightBitLayout()
	{
		int nChannels;
		TimeSpan ts;
		DateTime dt;
		float[][] samples = LogAndRetrieve(Sac8, out nChannels, out ts, out dt);
		// Only A and B carry sensors.
		Assert.Equal(2, nChannels);
		Assert.Equal(TimeSpan.FromMilliseconds(50), ts);
		// one byte per sample keeps the top 8 of the 10 bits: 513 comes back as 512
		Assert.All(samples, s => { Assert.Equal(Temperature(512), s[0], 3); Assert.Equal(Voltage(300), s[1], 3); });
	}

	[Fact]
	public void RemoteLogIsRetrievedFromTheTenBitLayoutWithTheUnitsClock()
	{
		int nChannels;
		TimeSpan ts;
		DateTime dt;
		// Taken before Open sets the unit's clock, so the start time must fall after it.
		DateTime dtBefore = DateTime.Now;
		float[][] samples = LogAndRetrieve(Sac10, out nChannels, out ts, out dt);
		Assert.Equal(2, nChannels);
		Assert.Equal(TimeSpan.FromMilliseconds(50), ts);
		// the start time is the unit's clock, which Open set to the PC's
		Assert.InRange(dt, dtBefore.AddSeconds(-2), DateTime.Now);
		Assert.All(samples, s => { Assert.Equal(Temperature(513), s[0], 3); Assert.Equal(Voltage(300), s[1], 3); });
	}

	[Fact]
	public void TimingEdgesArriveUntilStopped()
	{
		InterfaceBase sac = Open(Sac8);
		try
		{
			Assert.True(sac.Timing_Start());
			var edges = new System.Collections.Generic.List<Tuple<byte, double>>();
			DateTime dtGiveUp = DateTime.Now.AddSeconds(5);
			// Polls until three edges arrive or 5 s pass, and sleeps when no edge is waiting.
			while (edges.Count < 3 && DateTime.Now < dtGiveUp)
			{
				bool bValue;
				byte cData;
				double fTime;
				Assert.True(sac.Timing_ReadEdge(out bValue, out cData, out fTime));
				if (bValue)
					edges.Add(Tuple.Create(cData, fTime));
				else
					Thread.Sleep(20);
			}
			Assert.True(sac.Timing_Stop());
			// input A rises and falls every 100 ms
			Assert.Equal(new byte[] { 1, 0, 1 }, edges.Select(e => e.Item1));
			// Rounded to 3 places to absorb tick rounding.
			Assert.Equal(new[] { 0.1, 0.2, 0.3 }, edges.Select(e => Math.Round(e.Item2, 3)));
			// Normal readings work again once timing has stopped.
			Assert.True(sac.ReadAllChannels());
		}
		finally { sac.Close(); }
	}

	[Fact]
	public void AUnitThatDoesNotAnswerTheProbeFailsTheOpen()
	{
		InterfaceBase sac = m_rig.NewInterface(InterfaceHandler.InterfaceTypes.SenseAndControl, Silent, InterfaceHandler.PortType.ComPort);
		bool bOpen = true;
		// Abort dismisses the comms error dialog, so Open returns false.
		var seen = Ui.WithModals(() => bOpen = sac.Open(), f => f.DialogResult = DialogResult.Abort);
		Assert.False(bOpen);
		Assert.IsType<DialogInitialCommsError>(seen.Single());
	}
}
