using System;
using System.Threading;

namespace CalroVan
{
	public partial class InterfaceEasySense : InterfaceBase
	{
		/// <summary>
		/// Network links carry each stream sample set in its own length-framed packet.
		/// </summary>
		internal bool StreamOverNetwork
		{
			get { return m_nTransportType == Transports.WiFi; }
		}
	}

	/// <summary>
	/// The PC-side logger for models that stream instead of storing a fast or scope log. The device
	/// streams all 8 channels ('A','W'), the trigger and pre-trigger are applied here, and once the
	/// samples are collected they are served as a data set through the RetrieveDataSet_* calls,
	/// calibrated with the parent's cal tables (read by ScopeReadCalTables).
	/// </summary>
	public class InterfaceEasySenseStreamLogger
	{
		private const int NUM_CHANNELS = 8;

		private InterfaceEasySense m_ifParent;
		private IntPtr m_hSerial;
		private Thread m_threadReader;
		private AutoResetEvent m_areLogFinished;

		private InterfaceBase.TriggerOnType m_nTriggerOn;
		private InterfaceBase.TriggerComparisonType m_nTriggerComparison;
		private DateTime m_dtTriggerTime;
		private int m_nTriggerChannel;
		private int m_nTriggerRaw;
		private int m_nLastTriggerRaw;
		private TimeSpan m_tsInterval;
		private byte m_cChannels;
		private int m_nLogsToTake;
		private int m_nPreTriggerLogs;

		private int[,] m_anSamples;
		private int m_nSamples;
		private int m_nPreTriggerSample;
		private DateTime m_dtStartTime;
		private int m_nRetrieveIndex;

		private volatile bool m_bStop;
		private volatile bool m_bAbort;
		private volatile bool m_bForceTrigger;
		private volatile bool m_bFinished;
		private volatile bool m_bCommsError;

		public InterfaceEasySenseStreamLogger(InterfaceEasySense ifParent, IntPtr hSerial)
		{
			m_ifParent = ifParent;
			m_hSerial = hSerial;
		}

		/// <summary>
		/// Starts the device streaming and the collecting thread. A digital trigger cannot be seen in
		/// the analogue stream, so it is refused.
		/// </summary>
		public bool SetupStreamLog(InterfaceBase.TriggerOnType nTriggerOn, DateTime dtStart,
			InterfaceBase.TriggerComparisonType nTriggerComparison, int nAnalogueTriggerChannel, float fAnalogueValue,
			InterfaceBase.TriggerDigitalChannelType nDigitalTriggerChannel, InterfaceBase.TriggerPrePositionType nPreTriggerPos,
			TimeSpan tsInterval, int nChannelsToLog, int nLogsToTake, AutoResetEvent areLogFinished)
		{
			if (nTriggerOn == InterfaceBase.TriggerOnType.Digital || nLogsToTake <= 0)
				return false;
			m_nTriggerOn = nTriggerOn;
			m_nTriggerComparison = nTriggerComparison;
			m_dtTriggerTime = dtStart;
			m_nTriggerChannel = 0;
			if (nTriggerOn == InterfaceBase.TriggerOnType.Analogue)
			{
				m_nTriggerChannel = nAnalogueTriggerChannel;
				m_nTriggerRaw = m_ifParent.ReverseCalibValue(fAnalogueValue, ref m_ifParent.m_aSensorCalInfo[nAnalogueTriggerChannel]);
			}
			m_nLastTriggerRaw = -1;
			m_tsInterval = tsInterval;
			m_cChannels = (byte)nChannelsToLog;
			m_nLogsToTake = nLogsToTake;
			m_nPreTriggerLogs = nLogsToTake * (int)nPreTriggerPos / 4;
			m_areLogFinished = areLogFinished;
			m_anSamples = new int[nLogsToTake, NUM_CHANNELS];
			m_nSamples = 0;
			m_nPreTriggerSample = 0;
			m_nRetrieveIndex = 0;
			m_bStop = m_bAbort = m_bForceTrigger = m_bFinished = m_bCommsError = false;

			// 'A','W', all channels, then the time-base word as in the setup frame: us below 1 ms,
			// ms (0x1000) below 1 s, otherwise s (0x2000).
			long nTimeBase = tsInterval.Ticks / 10;
			if (nTimeBase >= 1000000)
				nTimeBase = (nTimeBase / 1000000) | 0x2000;
			else if (nTimeBase >= 1000)
				nTimeBase = (nTimeBase / 1000) | 0x1000;
			byte[] buf = new byte[8];
			buf[0] = (byte)'A';
			buf[1] = (byte)'W';
			buf[2] = 0xFF;
			buf[3] = (byte)(nTimeBase / 256);
			buf[4] = (byte)(nTimeBase % 256);
			for (int i = 0; i < 7; i++)
				buf[7] += buf[i];
			if (!m_ifParent.Serial(m_hSerial, buf, 8, 0))
				return false;

			m_threadReader = new Thread(ReadThread);
			m_threadReader.IsBackground = true;
			m_threadReader.Start();
			return true;
		}

		public bool FastAndScopeIsScanFinished(out bool bResult)
		{
			bResult = m_bFinished;
			return !m_bCommsError;
		}

		/// <summary>
		/// Ends the log now, keeping what was collected, and signals it finished.
		/// </summary>
		public bool AbortLogging()
		{
			m_bAbort = true;
			EndThread();
			return !m_bCommsError;
		}

		/// <summary>
		/// Stops the stream without signalling the log finished.
		/// </summary>
		public void Stop()
		{
			EndThread();
		}

		public void ForceTrigger()
		{
			m_bForceTrigger = true;
		}

		public bool TestScopeCommsError()
		{
			return m_bCommsError;
		}

		private void EndThread()
		{
			m_bStop = true;
			if (m_threadReader != null && m_threadReader != Thread.CurrentThread)
				m_threadReader.Join();
		}

		/// <summary>
		/// Reads one set of 8 big-endian raw values.
		/// </summary>
		private bool ReadSet(byte[] buf)
		{
			if (!m_ifParent.StreamOverNetwork)
				return m_ifParent.Serial(m_hSerial, buf, 0, NUM_CHANNELS * 2);

			// Over the network the set is read only once it is all there, so a stop is seen at once.
			DateTime dtGiveUp = DateTime.Now + m_tsInterval + TimeSpan.FromSeconds(5);
			bool bNewData = false;
			while (!m_bStop)
			{
				if (!m_ifParent.RealTimeStreamIsThereData(ref bNewData))
					return false;
				if (bNewData)
					return m_ifParent.Serial(m_hSerial, buf, -1, NUM_CHANNELS * 2);
				if (DateTime.Now > dtGiveUp)
					return false;
				Thread.Sleep(1);
			}
			return false;
		}

		private bool Triggered(int nRaw)
		{
			bool bHigh = nRaw > m_nTriggerRaw;
			bool bLow = nRaw < m_nTriggerRaw;
			bool bWasBelow = m_nLastTriggerRaw >= 0 && m_nLastTriggerRaw < m_nTriggerRaw;
			bool bWasAbove = m_nLastTriggerRaw >= 0 && m_nLastTriggerRaw > m_nTriggerRaw;
			m_nLastTriggerRaw = nRaw;
			if (m_bForceTrigger)
				return true;
			switch (m_nTriggerOn)
			{
				case InterfaceBase.TriggerOnType.None:
					return true;
				case InterfaceBase.TriggerOnType.Time:
					return DateTime.Now >= m_dtTriggerTime;
				case InterfaceBase.TriggerOnType.Analogue:
					switch (m_nTriggerComparison)
					{
						case InterfaceBase.TriggerComparisonType.Higher:
							return bHigh;
						case InterfaceBase.TriggerComparisonType.Lower:
							return bLow;
						case InterfaceBase.TriggerComparisonType.RisingEdge:
							return bWasBelow && !bLow;
						case InterfaceBase.TriggerComparisonType.FallingEdge:
							return bWasAbove && !bHigh;
					}
					break;
			}
			// EnterPressed waits for ForceTrigger.
			return false;
		}

		/// <summary>
		/// Before the trigger the last m_nPreTriggerLogs sets are kept in a ring at the start of the
		/// sample table; at the trigger they are put back in time order.
		/// </summary>
		private void ReadThread()
		{
			byte[] buf = new byte[NUM_CHANNELS * 2];
			int[,] anPre = new int[Math.Max(m_nPreTriggerLogs, 1), NUM_CHANNELS];
			int nPreCount = 0;
			bool bTriggered = false;

			while (!m_bStop && m_nSamples < m_nLogsToTake)
			{
				if (!ReadSet(buf))
				{
					if (!m_bStop)
						m_bCommsError = true;
					break;
				}
				int[] anRaw = new int[NUM_CHANNELS];
				for (int i = 0; i < NUM_CHANNELS; i++)
					anRaw[i] = buf[i * 2] * 256 + buf[i * 2 + 1];

				if (!bTriggered)
				{
					if (!Triggered(anRaw[m_nTriggerChannel]))
					{
						if (m_nPreTriggerLogs > 0)
						{
							for (int i = 0; i < NUM_CHANNELS; i++)
								anPre[nPreCount % m_nPreTriggerLogs, i] = anRaw[i];
							nPreCount++;
						}
						continue;
					}
					bTriggered = true;
					int nKeep = Math.Min(nPreCount, m_nPreTriggerLogs);
					for (int s = 0; s < nKeep; s++)
						for (int i = 0; i < NUM_CHANNELS; i++)
							m_anSamples[s, i] = anPre[(nPreCount - nKeep + s) % m_nPreTriggerLogs, i];
					m_nSamples = m_nPreTriggerSample = nKeep;
					m_dtStartTime = DateTime.Now - TimeSpan.FromTicks(m_tsInterval.Ticks * nKeep);
				}
				for (int i = 0; i < NUM_CHANNELS; i++)
					m_anSamples[m_nSamples, i] = anRaw[i];
				m_nSamples++;
			}

			StopDeviceStream();
			m_bFinished = true;
			if ((m_nSamples == m_nLogsToTake || m_bAbort) && m_areLogFinished != null)
				m_areLogFinished.Set();
		}

		/// <summary>
		/// 'A','Q',0 ends the stream; sets still on their way are read off until the link is quiet
		/// (at most 256 of them).
		/// </summary>
		private void StopDeviceStream()
		{
			if (m_ifParent.StreamOverNetwork)
			{
				m_ifParent.RealTimeStreamStop();
				return;
			}
			byte[] buf = new byte[NUM_CHANNELS * 2];
			buf[0] = (byte)'A';
			buf[1] = (byte)'Q';
			buf[7] = (byte)('A' + 'Q');
			if (!m_ifParent.Serial(m_hSerial, buf, 8, 0))
				return;
			for (int n = 0; n < 256 && m_ifParent.Serial(m_hSerial, buf, 0, buf.Length); n++)
			{
			}
		}

		public bool RetrieveLastDataSetWithDelete_Open(out InterfaceBase.RetrieveDataType nRetrieveType)
		{
			nRetrieveType = InterfaceBase.RetrieveDataType.Continuous;
			m_nRetrieveIndex = 0;
			return m_bFinished && m_nSamples > 0;
		}

		public bool RetrieveDataSet_GetAnalogueInfo(out int nNumChannels, out int nNumSamples, out bool bPreTriggerExists,
			out int nPreTriggerSample, out TimeSpan tsInterval, out DateTime dtStartTime, out string strDescription)
		{
			nNumChannels = 0;
			for (int i = 0; i < NUM_CHANNELS; i++)
				if ((m_cChannels & (1 << i)) != 0)
					nNumChannels++;
			nNumSamples = m_nSamples;
			bPreTriggerExists = m_nPreTriggerSample > 0;
			nPreTriggerSample = m_nPreTriggerSample;
			tsInterval = m_tsInterval;
			dtStartTime = m_dtStartTime;
			strDescription = "";
			return true;
		}

		/// <summary>
		/// nChannel counts the logged channels only; with mask 0x0A, 1 is channel 3.
		/// </summary>
		public bool RetrieveDataSet_GetAnalogueChannelInfo(int nChannel, out string strName, out string strUnits,
			out float fMin, out float fMax, out int nDps, out InterfaceBase.SensorClass nSensorClass)
		{
			int nReal = PhysicalChannel(nChannel);
			strName = "";
			strUnits = "";
			fMin = fMax = 0;
			nDps = 0;
			nSensorClass = InterfaceBase.SensorClass.SC00_NoSensor;
			if (nReal < 0)
				return false;
			InterfaceBase.SensorCalInfo sci = m_ifParent.m_aSensorCalInfo[nReal];
			strName = sci.strName;
			strUnits = sci.strUnits;
			fMin = Math.Min(sci.fFirst, sci.fLast);
			fMax = Math.Max(sci.fFirst, sci.fLast);
			nDps = sci.nDps;
			nSensorClass = sci.nSensorClass;
			return true;
		}

		private int PhysicalChannel(int nChannel)
		{
			for (int i = 0; i < NUM_CHANNELS; i++)
				if ((m_cChannels & (1 << i)) != 0 && nChannel-- == 0)
					return i;
			return -1;
		}

		/// <summary>
		/// One sample set per call, the logged channels packed from index 0.
		/// </summary>
		public bool RetrieveDataSet_GetAnalogueSamples(ref float[] fAnalogueData)
		{
			if (m_nRetrieveIndex >= m_nSamples)
				return false;
			int nCounter = 0;
			for (int i = 0; i < NUM_CHANNELS; i++)
			{
				if ((m_cChannels & (1 << i)) != 0)
					fAnalogueData[nCounter++] = m_ifParent.Calibrate(m_anSamples[m_nRetrieveIndex, i], ref m_ifParent.m_aSensorCalInfo[i]);
			}
			m_nRetrieveIndex++;
			return true;
		}
	}
}
