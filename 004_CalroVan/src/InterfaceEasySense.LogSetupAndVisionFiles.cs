/*
 * Builds the command frames that configure a logging run on the device, and fetches stored data
 * sets back from it. Scope and log setups write into the shared m_buf and append an additive
 * checksum. They exchange it through Serial on the first handle in m_ahSerial and check a
 * four-byte reply; the fast-scan path instead hands streaming devices to a separate stream logger.
 * Vision models retrieve files over HID: a request is written with WriteOpReport, a freshly
 * created receive thread fills _HidCache, and the caller pumps UI messages until that thread
 * clears _RxThreadRunning. These transfers share the HID buffers, flags and thread field, so each
 * must finish before the next starts.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using JalreNex;

namespace CalroVan
{
    public partial class InterfaceEasySense : InterfaceBase
    {
		#region INTERFACE IMPLEMENTATIONS
		//INTERFACE IMPLEMENTATIONS

		/// <summary>
		/// get the permissable intersample period
		/// and sample period per sample
		/// </summary>
		public override void GetScopeIntersamples(out ScopeInfo[] aSi)
		{
			// Each branch leaves i at the count of model-specific entries it wrote, and the five
			// shared entries after the switch fill the rest. So each array length must equal that
			// count plus five: 9+5=14, 4+5=9, 0+5=5. A TimeSpan built from one number counts 100
			// ns ticks, so 200 is 20 us and 5000 is 500 us; the millisecond constructor form gives
			// 1 to 500 ms.
			int i = 0;
			switch (m_nModel)
			{
				case Model.Interface:
				case Model.RealTime:
				case Model.Logger:
				case Model.Advanced:
				case Model.Fast:
				case Model.Professional:
					aSi = new ScopeInfo[5];
					break;
				case Model.QAdvanced:
					if (m_nPortType == InterfaceHandler.PortType.USBPort)
					{
						aSi = new ScopeInfo[14];

						// Here and in the matching lists below, the second value rises 1, 2, 4, 8
						// with the interval and stays 8 from 200 us upward.
						aSi[i++] = new ScopeInfo(new TimeSpan(200),  1);
						aSi[i++] = new ScopeInfo(new TimeSpan(500),  2);
						aSi[i++] = new ScopeInfo(new TimeSpan(1000), 4);
						aSi[i++] = new ScopeInfo(new TimeSpan(2000), 8);
						aSi[i++] = new ScopeInfo(new TimeSpan(5000), 8);
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 1), 8);		// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 2), 8);		// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 5), 8);		// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 10), 8);		// msec
					}
					else
					{
						aSi = new ScopeInfo[5];
					}
					break;
				case Model.Flash:
				case Model.Q3:
				case Model.Q5:
					aSi = new ScopeInfo[5];
					break;
				case Model.Link:
					aSi = new ScopeInfo[14];

					// Same list as the 20 us models except that the first interval is 250 ticks,
					// which is 25 us.
					aSi[i++] = new ScopeInfo(new TimeSpan(250),  1);
					aSi[i++] = new ScopeInfo(new TimeSpan(500),  2);
					aSi[i++] = new ScopeInfo(new TimeSpan(1000), 4);
					aSi[i++] = new ScopeInfo(new TimeSpan(2000), 8);
					aSi[i++] = new ScopeInfo(new TimeSpan(5000), 8);
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 1), 8);			// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 2), 8);			// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 5), 8);			// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 10), 8);			// msec
					break;
				case Model.QTimer:
					aSi = new ScopeInfo[5];
					break;
				case Model.Q3p:
					aSi = new ScopeInfo[5];
					break;
				case Model.Q5p:
					if (m_nPortType == InterfaceHandler.PortType.USBPort)
					{
						aSi = new ScopeInfo[9];
						// USB Q5p adds only the millisecond intervals, so its shortest period is 1
						// ms; over other ports it gets just the shared five.
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 1), 8);		// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 2), 8);		// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 5), 8);		// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 10), 8);		// msec
					}
					else
					{
						aSi = new ScopeInfo[5];
					}
					break;
				case Model.E1L:
					// The microsecond list is offered only while fewer than two loggers were
					// connected at the last open; with two or more the shortest period is 20 ms.
					if (m_nNumLoggersConnectedAtLastOpen < 2)
					{
						aSi = new ScopeInfo[14];

						aSi[i++] = new ScopeInfo(new TimeSpan(200),  1);
						aSi[i++] = new ScopeInfo(new TimeSpan(500),  2);
						aSi[i++] = new ScopeInfo(new TimeSpan(1000), 4);
						aSi[i++] = new ScopeInfo(new TimeSpan(2000), 8);
						aSi[i++] = new ScopeInfo(new TimeSpan(5000), 8);
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 1), 8);			// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 2), 8);			// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 5), 8);			// msec
						aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 10), 8);			// msec
					}
					else
					{
						aSi = new ScopeInfo[5];
					}
					break;
				case Model.E3L:
				case Model.E4L:
				case Model.VisionCE:
					aSi = new ScopeInfo[14];

					aSi[i++] = new ScopeInfo(new TimeSpan(200),  1);
					aSi[i++] = new ScopeInfo(new TimeSpan(500),  2);
					aSi[i++] = new ScopeInfo(new TimeSpan(1000), 4);
					aSi[i++] = new ScopeInfo(new TimeSpan(2000), 8);
					aSi[i++] = new ScopeInfo(new TimeSpan(5000), 8);
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 1), 8);				// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 2), 8);				// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 5), 8);				// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 10), 8);				// msec
					break;
				case Model.VisionPCUSB:
				case Model.PrimaryLogger:
				case Model.VisionPCWiFi:
				case Model.VuPlusUSB:
				case Model.VuPlusBLE:
					aSi = new ScopeInfo[5];
					break;
				case Model.VLog4USB:
				case Model.VLog8USB:
				case Model.VHub4USB:
				case Model.VHub8USB:
					aSi = new ScopeInfo[14];
					aSi[i++] = new ScopeInfo(new TimeSpan(200), 1);
					aSi[i++] = new ScopeInfo(new TimeSpan(500), 2);
					aSi[i++] = new ScopeInfo(new TimeSpan(1000), 4);
					aSi[i++] = new ScopeInfo(new TimeSpan(2000), 8);
					aSi[i++] = new ScopeInfo(new TimeSpan(5000), 8);
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 1), 8);	// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 2), 8);	// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 5), 8);	// msec
					aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 10), 8);	// msec
					break;
				case Model.VLog4WiFi:
				case Model.VLog8WiFi:
				case Model.VHub4WiFi:
				case Model.VHub4BLE:
				case Model.VHub8WiFi:
				case Model.VHub8BLE:
					aSi = new ScopeInfo[5];
					break;
				default:
					aSi = new ScopeInfo[5];
					break;
			}
			// Shared tail for every model; for the five-slot models these are the only entries, so
			// 20 ms is their shortest interval.
			aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 20), 8);	// msec (not used by Q1)
			aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 50), 8);	// msec (not used by Q1)
			aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 100), 8);	// msec (not used by Q1)
			aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 200), 8);	// msec (not used by Q1)
			aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 500), 8);	// msec (not used by Q1)
		}

		/// <summary>
		/// tell the device which program mode is in use
		/// </summary>
		/// <param name="pm">	typeof program mode</param>
		public override bool IndicateProgramMode(ProgramMode pm)
		{
			// Devices without the AT command need no notice and count as success. The loop makes
			// at most two attempts. A send failure followed by a successful ReSync, or a reply
			// failing CheckCS(4), each use up one attempt.
			if (GetInternalCapabilities(IntCapabilities.SupportsATCommand) == 0)
			{
				return true;
			}

			int nTestCounter = 0;
			while (true)
			{
				if (nTestCounter >= 2)
				{
					return false;
				}
				nTestCounter++;

				// Frame is 'A', 'T', the mode byte, four zeros and a checksum.
				m_buf[0] = 0x41;							//[A]T
				m_buf[1] = 0x54;							//[T]
				m_buf[2] = (byte)pm;						//pm
				m_buf[3] = 0x00;
				m_buf[4] = 0x00;
				m_buf[5] = 0x00;
				m_buf[6] = 0x00;
				m_buf[7] = 0x00;
				// Checksum is the byte sum of bytes 0 to 6, wrapping at 256; for example 0x41 +
				// 0x54 + mode 2 = 0x97.
				for (int i = 0; i < 7; i++)
				{
					m_buf[7] += m_buf[i];
				}
				if (!Serial(m_ahSerial[0], m_buf, 8, 5))
				{
					if (ReSync())
					{
						continue;
					}
					return false;
				}
				if (CheckCS(4))
				{
					break;
				}
			}
			// A reply reading SACK gets a further Serial call with a count of zero; any other
			// reply that passed CheckCS still returns true.
			if (m_buf[0] == 'S' && m_buf[1] == 'A' &&
				m_buf[2] == 'C' && m_buf[3] == 'K')
			{
				if (!Serial(m_ahSerial[0], m_buf, 0, 5))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Plain remote logging: no byte-9 flags and no RAM logging.
		/// </summary>
		public override bool SetupRemote(TriggerOnType nTriggerOn, DateTime dtStart,
			TriggerComparisonType nTriggerComparison, int nAnalogueTriggerChannel, float fAnalogueValue, TriggerDigitalChannelType nDigitalTriggerChannel, 
			TriggerPrePositionType nPreTriggerPos, TimeSpan tsInterval, int nChannelsToLog, int nLogsToTake)
		{
			return (SetupRemoteLog(nTriggerOn, dtStart, nTriggerComparison, nAnalogueTriggerChannel, fAnalogueValue, nDigitalTriggerChannel, nPreTriggerPos, tsInterval, nChannelsToLog, nLogsToTake, 0, false));
		}

		public override bool SetupFastScopeScan(TriggerOnType nTriggerOn, DateTime dtStart,
			TriggerComparisonType nTriggerComparison, int nAnalogueTriggerChannel, float fAnalogueValue, TriggerDigitalChannelType nDigitalTriggerChannel, 
			TriggerPrePositionType nPreTriggerPos, TimeSpan tsInterval, int nChannelsToLog, int nLogsToTake, ScanCommsAction nScanCommsAction, AutoResetEvent areLogFinished)
		{
			// Devices reporting the stream capability get a new stream logger on each call, kept
			// in m_isl, which does all setup itself; the rest use the standard setup frame.
			if (GetInternalCapabilities(IntCapabilities.SupportsStreamCommand) == 1)
			{
				m_nCurrentFastMode = FastMode.Streaming;
				m_isl = new InterfaceEasySenseStreamLogger(this, m_ahSerial[0]);
				return m_isl.SetupStreamLog(nTriggerOn, dtStart, nTriggerComparison, nAnalogueTriggerChannel, fAnalogueValue, nDigitalTriggerChannel, nPreTriggerPos, tsInterval, nChannelsToLog, nLogsToTake, areLogFinished);
			}
			else
			{
				bool bUseRAMLogging = false;
				m_nCurrentFastMode = FastMode.Standard;

				byte cByte9;

				// Byte 9 of the setup frame carries the comms action: 0x00 for None, 0x05 for
				// Abort, 0x03 for any other value.
				if (nScanCommsAction == ScanCommsAction.None)
				{
					cByte9 = 0x00;
				}
				else if (nScanCommsAction == ScanCommsAction.Abort)
				{
					cByte9 = 0x05;
				}
				else
				{
					cByte9 = 0x03;
				}

				// Only the USBHID2 transport asks the device to log into RAM.
				if (m_nTransportType == Transports.USBHID2)
				{
					bUseRAMLogging = true;
				}
				else
				{
					bUseRAMLogging = false;
				}
				bool bRetVal = SetupRemoteLog(nTriggerOn, dtStart, nTriggerComparison, nAnalogueTriggerChannel, fAnalogueValue, nDigitalTriggerChannel, nPreTriggerPos, tsInterval, nChannelsToLog, nLogsToTake, cByte9, bUseRAMLogging);
				if (!bRetVal)
				{
					return false;
				}

				// The SACK tester is created only after the device accepted the setup, so a failed
				// setup leaves none running.
				if (m_nTransportType == Transports.USBHID2)
				{
					m_iSACKTestThread = new InterfaceEasySenseUSBHID2SACKTest(this, _VisionHid);
					m_iSACKTestThread.StartTesting();
				}

				return true;
			}
		}

		/// <summary>
		/// Two exchanges, in order. First a BD command carrying the RAM-logging flag, which must
		/// get its fixed four-byte answer. Then the 23-byte setup frame, which must be acknowledged
		/// with the same reply IndicateProgramMode tests for. A failed send or any other reply
		/// returns false with no retry.
		/// </summary>
		private bool SetupRemoteLog(TriggerOnType nTriggerOn, DateTime dtStart,
			TriggerComparisonType nTriggerComparison, int nAnalogueTriggerChannel, float fAnalogueValue, TriggerDigitalChannelType nDigitalTriggerChannel, 
			TriggerPrePositionType nPreTriggerPos, TimeSpan tsInterval, int nChannelsToLog, int nLogsToTake, byte cByte9, bool bUseRAMLogging)
		{
			// Mode and RAM flag are recorded before any exchange, so they stay set even when the
			// setup then fails.
			m_nCurrentFastMode = FastMode.Standard;
			m_bUseRAMLogging = bUseRAMLogging;

			//2 start missions then accept setup
			m_buf[0] = 0x42;							//[B]D
			m_buf[1] = 0x44;							//B[D]
			if (bUseRAMLogging)
			{
				m_buf[2] = 0x01;
			}
			else
			{
				m_buf[2] = 0x00;
			}
			m_buf[3] = 0x00;
			m_buf[4] = 0x00;
			m_buf[5] = 0x00;
			m_buf[6] = 0x00;
			m_buf[7] = 0x00;
			for (int i = 0; i < 7; i++)
			{
				m_buf[7] += m_buf[i];
			}
			if (!Serial(m_ahSerial[0], m_buf, 8, 5))
			{
				return false;
			}
			if (m_buf[0] != 0x53 || m_buf[1] != 0x57 ||
				m_buf[2] != 0x44 || m_buf[3] != 0x4E)
			{
				return false;
			}

			//3 format m_buf

			m_buf[0] = (byte)ToBcd(dtStart.Year % 100);
			// Bytes 0 to 5 are the start time passed through ToBcd, with the year reduced to two
			// digits; a minute of 37 puts ToBcd(37) in byte 4.
			m_buf[1] = (byte)ToBcd(dtStart.Month);
			m_buf[2] = (byte)ToBcd(dtStart.Day);
			m_buf[3] = (byte)ToBcd(dtStart.Hour);
			m_buf[4] = (byte)ToBcd(dtStart.Minute);
			m_buf[5] = (byte)ToBcd(dtStart.Second);
			m_buf[6] = 0x00;
			// Byte 6's high nibble is the trigger kind. For analogue and digital triggers the
			// comparison picks 0x40, 0x50, 0x60 or 0x70; a comparison not listed leaves the nibble
			// zero.
			switch (nTriggerOn)
			{
				case TriggerOnType.None:
					m_buf[6] |= 0x00;
					break;
				case TriggerOnType.Time:
					m_buf[6] |= 0x10;
					break;
				case TriggerOnType.EnterPressed:
					m_buf[6] |= 0x20;
					break;
				case TriggerOnType.Analogue:
					switch (nTriggerComparison)
					{
						case TriggerComparisonType.Higher:
							m_buf[6] |= 0x40;
							break;
						case TriggerComparisonType.Lower:
							m_buf[6] |= 0x60;
							break;
						case TriggerComparisonType.RisingEdge:
							m_buf[6] |= 0x50;
							break;
						case TriggerComparisonType.FallingEdge:
							m_buf[6] |= 0x70;
							break;
					}
					// The low three bits hold the channel modulo 8, but the calibration lookup
					// uses the full channel number, so it must be a valid index into
					// m_aSensorCalInfo.
					m_buf[6] |= (byte)(nAnalogueTriggerChannel % 8);
					int nRawValue = ReverseCalibValue(fAnalogueValue, ref m_aSensorCalInfo[nAnalogueTriggerChannel]);
					// The raw threshold goes high byte first: 1000 gives 0x03, 0xE8. Only analogue
					// triggers write bytes 7 and 8.
					m_buf[7] = (byte)(nRawValue / 256);
					m_buf[8] = (byte)(nRawValue % 256);
					break;
				case TriggerOnType.Digital:
					switch (nTriggerComparison)
					{
						case TriggerComparisonType.Higher:
							m_buf[6] |= 0x40;
							break;
						case TriggerComparisonType.Lower:
							m_buf[6] |= 0x60;
							break;
						case TriggerComparisonType.RisingEdge:
							m_buf[6] |= 0x50;
							break;
						case TriggerComparisonType.FallingEdge:
							m_buf[6] |= 0x70;
							break;
					}
					// Bit 0x08 marks a digital trigger. The channel number OR'd in comes from the
					// device capabilities for input A or B, and stays 0 for any other value.
					m_buf[6] |= 0x08;
					int nDigitalChan = 0;
					switch (nDigitalTriggerChannel)
					{
						case TriggerDigitalChannelType.A:
							nDigitalChan = GetInternalCapabilities(IntCapabilities.DigitalAChannel);
							break;
						case TriggerDigitalChannelType.B:
							nDigitalChan = GetInternalCapabilities(IntCapabilities.DigitalBChannel);
							break;
					}
					m_buf[6] |= (byte)nDigitalChan;
					break;
			}
			m_buf[9] = cByte9;
			m_buf[10] = 0x00;
			m_buf[11] = 0x00;
			m_buf[12] = 0x00;
			// Pre-trigger position codes: 0% gives 0x00, 25% gives 0x03, 50% gives 0x05, 75% gives
			// 0x07, 100% gives 0x09.
			switch (nPreTriggerPos)
			{
				case TriggerPrePositionType.N_0PC:
					m_buf[12] |= 0x00;
					break;
				case TriggerPrePositionType.N_25PC:
					m_buf[12] |= 0x03;
					break;
				case TriggerPrePositionType.N_50PC:
					m_buf[12] |= 0x05;
					break;
				case TriggerPrePositionType.N_75PC:
					m_buf[12] |= 0x07;
					break;
				case TriggerPrePositionType.N_100PC:
					m_buf[12] |= 0x09;
					break;
			}
			m_buf[13] = 0x00;
			m_buf[14] = 0x00;

			// Ticks / 10 gives microseconds. Below 1000 us the raw count is sent
			// with no unit flag; 1000 us to under 1 s becomes milliseconds with bit 0x1000; 1 s
			// and up becomes whole seconds with bit 0x2000, dropping any fraction. Example: 250 ms
			// is 250000 us, then 250 | 0x1000 = 0x10FA, sent as 0x10, 0xFA.
			long nTimeBase = tsInterval.Ticks;
			nTimeBase /= 10;
			// Under 1000 us the count is sent raw: 200 ticks is 20 us, sent as 0x00, 0x14. At the
			// other end, 10 s is 10000000 us, which becomes 10 | 0x2000 = 0x200A.
			if (nTimeBase >= 1000)
			{
				if (nTimeBase < 1000000)
				{
					//msecs
					nTimeBase /= 1000;
					nTimeBase |= 0x1000;
				}
				else
				{
					//seconds (up to 56 days)
					nTimeBase /= 1000000;
					nTimeBase |= 0x2000;	// no fraction
				}
			}
			m_buf[15] = (byte)(nTimeBase / 256);
			m_buf[16] = (byte)(nTimeBase % 256);
			m_buf[17] = 0x00;
			m_buf[18] = 0x00;
			// Channel count is truncated to one byte. The log count is split high then low, so
			// counts above 65535 lose their upper bits.
			m_buf[19] = (byte)nChannelsToLog;
			m_buf[20] = (byte)(nLogsToTake / 256);		// was MaxLogsUpper
			m_buf[21] = (byte)(nLogsToTake % 256);		// was MaxLogsLower
			m_buf[22] = 0x00;
			// Checksum byte 22 is the wrapping sum of bytes 0 to 21.
			for (int i = 0; i < 22; i++)
			{
				m_buf[22] += m_buf[i];
			}
			if (!Serial(m_ahSerial[0], m_buf, 23, 5))
			{
				return false;
			}
			if (m_buf[0] != 0x53 || m_buf[1] != 0x41 ||
				m_buf[2] != 0x43 || m_buf[3] != 0x4B)
			{
				return false;
			}

			return true;
		}
		#endregion

		#region RETRIEVE FUNCTIONS
		//RETRIEVE FUNCTIONS

		public override bool RetrieveDataSet_Open(out RetrieveDataType nRetrieveType)
		{
			// Defaults to Continuous so the out value is set on every path; only a successful
			// Vision retrieval changes it.
			nRetrieveType = RetrieveDataType.Continuous;
			// A set chosen here is a stored one, whatever the last scan streamed.
			m_nCurrentFastMode = FastMode.Standard;
            // The two Vision PC models use the HID file dialog; every other model goes through
            // RetrieveDataSetNormal.
            if ((m_nModel == Model.VisionPCUSB) || (m_nModel == Model.VisionPCWiFi))
            {
                if (!RetrieveDataSetVision(out nRetrieveType))
                {
                    return false;
                }
            }
            else
            {
                if (!RetrieveDataSetNormal(out nRetrieveType))
                {
                    return false;
                }
            }
			return true;
		}

		/// <summary>
		/// The directory tree is fetched and shown in a dialog. On OK the chosen file is fetched
		/// into a temporary file and the type becomes Vision. Cancel, a failed listing or a failed
		/// fetch returns false with Continuous.
		/// </summary>
		private bool RetrieveDataSetVision(out RetrieveDataType nRetrieveType)
		{
			nRetrieveType = RetrieveDataType.Continuous;

			//init some stuff
			_HidCache.Length = 0;

			//open remote dialog
			if (GetDirStructure())
			{
				ParseDirStructure();
				// The cache is emptied after parsing so that the file transfer starts from an
				// empty buffer.
				_HidCache.Length = 0;
				TreeNodeCollection TRC = BuildTreeView();
				DialogRetrieveVision RTV = new DialogRetrieveVision(this, TRC);
				DialogResult Result = RTV.ShowDialog();

				if (Result != DialogResult.OK)
				{
					return false;
				}
				else
				{
					//create the full path if there  is one
					string sFileName = Path.Combine(RTV.PathWay, RTV.FileName);
					//show progress dialog
					_ProgressDialog = new DialogProgress(this);
					// The progress dialog is closed by setting CloseForm, both after success and
					// in the failure path below.
					_ProgressDialog.Show();
					//call GetRemoteFile
					string sTempFile;
					if (GetRemoteFile(sFileName, RTV.DeleteFile, out sTempFile))
					{
						_ProgressDialog.CloseForm = true;
						nRetrieveType = RetrieveDataType.Vision;
						return true;
					}
				}
			}
			// Closes the progress dialog if one exists, covering a fetch that failed after it was
			// shown.
			if (_ProgressDialog != null)
			{
				_ProgressDialog.CloseForm = true;
			}
			return false;
		}

		/// <summary>
		/// Sends a three-byte directory request, then runs ReadThreadProc on a new thread and waits
		/// for it to stop. The result in _HidCache is read afterwards by ParseDirStructure.
		/// </summary>
		private bool GetDirStructure()
		{
			//initialise the read thread

			_HidCommsError = false;
			_HidRxThread = new Thread(new ThreadStart(this.ReadThreadProc));
			_HidTxBuff = new byte[HID_FULL_FRAME + 4];
			_HidTxBuff[0] = 0x3F;
			_HidTxBuff[1] = 0x52;
			_HidTxBuff[2] = 0x44;
			_VisionHid.WriteOpReport(_HidTxBuff, 3, 0);

			//start read thread
			if (!_HidRxThread.IsAlive)
			{
				_RxThreadRunning = true;
				_HidRxThread.Start();
			}
			else
			{
				return false;
			}

			//wait for transmission end
			while (_RxThreadRunning)
			{
				Application.DoEvents(); 
			}

			if (_HidCommsError)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Unlike the structure request, the directory name follows the four-byte header and is
		/// streamed in frames; the 100 ms pause lets the header through first. The returned list is
		/// _VisionFiles itself, not a copy.
		/// </summary>
		public bool GetDirListing(string Dir, out ArrayList DirListing)
		{
			//initialise the read thread
			_HidCommsError = false;
			_HidRxThread = new Thread(new ThreadStart(this.ReadThreadProc));
			DirListing = null;
			DirListing = new ArrayList();
			_HidTxBuff = new byte[HID_FULL_FRAME + 4];
			_HidTxBuff[0] = 0x3F;
			_HidTxBuff[1] = 0x52;
			_HidTxBuff[2] = 0x4C;
			_HidTxBuff[3] = 0x3C;
			_VisionHid.WriteOpReport(_HidTxBuff, 4, 0);
			Thread.Sleep(100);
			StreamHidDataOut(Dir);

			//start read thread
			if (!_HidRxThread.IsAlive)
			{
				_RxThreadRunning = true;
				_HidRxThread.Start();
			}
			else
			{
				return false;
			}

			//wait for transmission end
			while (_RxThreadRunning)
			{
				Application.DoEvents(); 
			}

			if (_HidCommsError)
			{
				return false;
			}
			//parse the dir
			ParseDirList();

			DirListing = _VisionFiles;

			return true;
		}

		/// <summary>
		/// Byte 3 of the request is the delete flag sent with the file name. Uses RecieveFileProc,
		/// which acknowledges each report and honours _CancelRetrieve. A cancel sets
		/// _HidCommsError, so this returns false.
		/// </summary>
		private bool GetRemoteFile(string FileName, bool DeleteFile, out string TempFile)
		{
			TempFile = "";
			_HidCommsError = false;
			_CancelRetrieve = false;
			_HidRxThread = new Thread(new ThreadStart(this.RecieveFileProc));
			_HidTxBuff = new byte[HID_FULL_FRAME + 4];
			_HidTxBuff[0] = 0x3F;
			_HidTxBuff[1] = 0x52;
			_HidTxBuff[2] = 0x46;
			if (DeleteFile)
			{
				_HidTxBuff[3] = 0x01;
			}
			else
			{
				_HidTxBuff[3] = 0x00;
			}
			_HidTxBuff[4] = 0x3C;
			_VisionHid.WriteOpReport(_HidTxBuff, 5, 0);
			Thread.Sleep(100);
			StreamHidDataOut(FileName);

			//start read thread
			if (!_HidRxThread.IsAlive)
			{
				_RxThreadRunning = true;
				_HidRxThread.Start();
			}
			else
			{
				return false;
			}

			//wait for transmission end
			while (_RxThreadRunning)
			{
				Application.DoEvents(); 
			}

			if (_HidCommsError)
			{
				return false;
			}

			//setup a temp file to write to
			string TempPath = Path.GetTempPath();
			// Always the same name in the temp folder, so each retrieval overwrites the previous
			// file.
			TempFile = Path.Combine(TempPath, "Retrieve.SSL");

			//write the text to the file
			try
			{
				using (StreamWriter HidFile = new StreamWriter(TempFile))
				{
					string sLine = "";
					// Writes the text between each '<' and the following '>' as one line and skips
					// anything outside brackets; a cache of "<a>x<bc>" gives the lines "a" and
					// "bc".
					for (int i = 0; i < _HidCache.Length; i++)
					{
						if (_HidCache[i] == '<')
						{
							i++;
							while (_HidCache[i] != '>')
							{
								sLine += _HidCache[i];
								i++;
							}
							HidFile.WriteLine(sLine);
						}
						sLine = "";
					}
				}
			}
			catch
			{
				throw;
			}
			//empty the HidCache
			_HidCache.Length = 0;
			// _VisionRemoteFile is set only when the file exists, but true is returned either way.
			if (File.Exists(TempFile))
			{
				_VisionRemoteFile = TempFile;
			}
			return true;
		}

		//helper to stream data out
		private void StreamHidDataOut(string ToSend)
		{
			// Sends the text in reports of up to HID_FULL_FRAME characters, with a 100 ms pause
			// after each, then a two-byte end marker. A length of exactly HID_FULL_FRAME goes out
			// through the else branch as one report. An empty string sends only the marker. Each
			// char is cast to a byte, keeping its low 8 bits.
			char[] Buffer = ToSend.ToCharArray();
			int n = Buffer.Length;
			int i = 0;

			while (n > 0)
			{
				if (n > HID_FULL_FRAME)
				{
					LoadToHidBuff(Buffer, i, HID_FULL_FRAME);
					_VisionHid.WriteOpReport(_HidTxBuff, HID_FULL_FRAME, 0);
					i += HID_FULL_FRAME;
					n -= HID_FULL_FRAME;
					Thread.Sleep(100); //needed to allow data through
				}
				else
				{
					LoadToHidBuff(Buffer, i, n);
					_VisionHid.WriteOpReport(_HidTxBuff, n, 0);
					n = 0;
					Thread.Sleep(100); //needed to allow data through
				}
			}

			_HidTxBuff[0] = 0x3E;
			_HidTxBuff[1] = 0x2A;
			_VisionHid.WriteOpReport(_HidTxBuff, 2, 0);
		}

		/// <summary>
		/// Copies into the start of _HidTxBuff, overwriting any earlier header bytes. nCount must
		/// not exceed the buffer length of HID_FULL_FRAME + 4.
		/// </summary>
		private void LoadToHidBuff(char[] Source, int nStart, int nCount)
		{
			for (int s = 0; s < nCount; s++)
			{
				_HidTxBuff[s] = (byte)Source[nStart + s];
			}
		}

		//the read thread proc
		private void ReadThreadProc()
		{
			// Runs on the receive thread and spins without reading while _Caching is set. Each
			// good report is appended through CacheRxData and resets the count. Only
			// HID_COMMS_RETRY consecutive failed reads end the loop with _HidCommsError set;
			// otherwise it ends when _RxThreadRunning becomes false.
			int RetryCount = 0;
			_HidCommsError = false;
			while (_RxThreadRunning && (RetryCount < HID_COMMS_RETRY))
			{
				if (!_Caching)
				{
					ReadFromHid(out _HidRxBuff);
					if (_VisionHid.ReportInOk)
					{
						CacheRxData();
						RetryCount = 0;
					}
					else
					{
						RetryCount++;
					}
				}
			}

			if (RetryCount == HID_COMMS_RETRY)
			{
				_HidCommsError = true;
			}

			// Clearing the flag releases the caller's wait loop; Abort then ends this thread,
			// which is the one held in _HidRxThread.
			_RxThreadRunning = false;
			_HidRxThread.Abort();
		}

		//Special for File Transfers - abort on command
		private void RecieveFileProc()
		{
			// Works like ReadThreadProc, with two differences. A cancel sends a two-byte cancel
			// report and ends with _HidCommsError set. After each good report, a two-byte
			// acknowledgement is sent before the next read. It does not check _Caching.
			int RetryCount = 0;
			_HidCommsError = false;
			bool NeedHandShake = false;
			while (_RxThreadRunning && (RetryCount < HID_COMMS_RETRY))
			{
				if (_CancelRetrieve)
				{
					_HidTxBuff[0] = 0x3F;
					_HidTxBuff[1] = 0x43;
					_VisionHid.WriteOpReport(_HidTxBuff, 2, 0);
					_HidCommsError = true;
					break;
				}
				if (NeedHandShake)
				{
					_HidTxBuff[0] = 0x3F;
					_HidTxBuff[1] = 0x52;
					_VisionHid.WriteOpReport(_HidTxBuff, 2, 0);
					NeedHandShake = false;
				}
				ReadFromHid(out _HidRxBuff);
				if (_VisionHid.ReportInOk)
				{
					CacheRxData();
					RetryCount = 0;
					NeedHandShake = true;
				}
				else
				{
					RetryCount++;
				}
			}

			if (RetryCount == HID_COMMS_RETRY)
			{
				_HidCommsError = true;
			}

			_RxThreadRunning = false;
			_HidRxThread.Abort();
		}
		//END OF RETRIEVE FUNCTIONS
		#endregion


	}
}
