/*
 * Talks to a data logger and its plugged-in sensors over its serial handles: it reads timing
 * edges, asks sensors about ranges, names and EEPROM, reads serial numbers and raw ADC values, and
 * keeps calibration tables under integer handles. Requests are built as 8-byte frames in the
 * shared m_buf, with byte 7 holding the sum of bytes 0 to 6, and are exchanged through Serial.
 * Each reply is then read back from that same buffer, so a reply must be used before the next
 * request overwrites it. Sensor queries take the newer 'D' commands when the capability allows,
 * and otherwise a two-step 'SG' send then 'SH' read. Model E1L keeps one serial handle per sensor,
 * so the sensor number picks the handle and sensor 0 is addressed on it.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Sockets;
using JalreNex;

namespace CalroVan
{
	public partial class InterfaceEasySense : InterfaceBase
	{
		/// <summary>
		/// Returns true with bValue false when no full 5-byte edge record is waiting, and false
		/// only on a transport error. When a record is present it is decoded at the end: the low
		/// two bits of byte 0 go to cData, and bytes 1 to 4 form a big-endian tick count that is
		/// scaled by GetTimingResolution.
		/// </summary>
		public override bool Timing_ReadEdge(out bool bValue, out byte cData, out double fTime)
		{
			bool bSampleRead = false;

			if (m_nTransportType == Transports.WiFi)
			{
				cData = 0;
				fTime = 0;
				bValue = false;

				int BytesToRead;
				try
				{
					// Only the bytes already waiting are checked, so the Serial read below does
					// not block on a partial record.
					BytesToRead = m_tcpClient.Available;
				}
				catch (IOException)
				{
					// Sometimes we get an IOException. I think that this happens if the connection has gone away.
					// In that case I don't know how to recover. Return false.
					return false;
				}
				if (BytesToRead >= 5)
				{
					// A write length of -1 is passed, and the 5 bytes read land in m_buf, where
					// the shared decoding after the if/else picks them up.
					if (!Serial(m_ahSerial[0], m_buf, -1, 5))
					{
						return false;
					}

				}
				else
				{
					bValue = false;
					return true;
				}

			}
			else
			{
				uint dwErrors = 0;
				uint dwBytesInQueue = 0;
				if (m_nPortType == InterfaceHandler.PortType.ComPort)
				{
					Win32.COMSTAT stat = new Win32.COMSTAT();
					// ClearCommError fills COMSTAT, and cbInQue there is the number of bytes
					// waiting in the driver's input queue.
					Win32.ClearCommError(m_ahSerial[0], ref dwErrors, ref stat);
					dwBytesInQueue = stat.cbInQue;
				}
				else if (m_nPortType == InterfaceHandler.PortType.USBPort)
				{
					if (m_nTransportType == Transports.USBHID2)
					{
						// GetTimingSample fills m_buf itself, so bSampleRead skips the Serial read
						// below; a false return means there is no sample yet, which is not an
						// error.
						if (!m_iphtr.GetTimingSample(ref m_buf))
						{
							cData = 0;
							fTime = 0;
							bValue = false;
							return true;
						}
						bSampleRead = true;
					}
					else
					{
						if (m_nModel == Model.PrimaryLogger)
						{
							if (!m_iphtr.GetTimingSample(ref m_buf))
							{
								cData = 0;
								fTime = 0;
								bValue = false;
								return true;
							}
							bSampleRead = true;
						}
						else if (m_nModel == Model.VisionPCUSB)
						{
							uint nBytesInBuffer;
							// The sample is copied straight into m_buf, which is why the Serial
							// read below is skipped for VisionPCUSB even when 5 or more bytes are
							// reported.
							_HidStream.GetTimingData(ref m_buf, out nBytesInBuffer);
							dwBytesInQueue = nBytesInBuffer;
						}
						else
						{
							Win32.FTCOMSTAT stat = new Win32.FTCOMSTAT();
							Win32.FT_W32_ClearCommError(m_ahSerial[0], ref dwErrors, ref stat);
							dwBytesInQueue = stat.cbInQue;

						}
					}
				}
				else
				{
					int nReceivedBytes;
					unsafe
					{
						fixed( byte* p = m_buf )
						{
							// This asks the driver for up to 10 bytes in m_buf. A nonzero first
							// byte is taken as a full record waiting, and the record is then
							// fetched with Serial below.
							Win32.DeviceIoControl(m_ahSerial[0], 0x222010, null, 0, p, 10, &nReceivedBytes, null);
						}
					}
					if (m_buf[0] > 0)
					{
						dwBytesInQueue = 5;
					}
					else
					{
						dwBytesInQueue = 0;
					}
				}

				if (!bSampleRead)
				{
					cData = 0;
					fTime = 0;
					if (dwBytesInQueue < 5)
					{
						bValue = false;
						return true;
					}

					// A write length of 0 means this is a pure read of the 5-byte record into
					// m_buf.
					if ((m_nModel != Model.VisionPCUSB) && (!Serial(m_ahSerial[0], m_buf, 0, 5)))
					{
						bValue = false;
						return false;
					}
				}
			}
			   
			bValue = true;
			cData = (byte)(m_buf[0] & 3);
			// Example: bytes 1 to 4 of 0x00, 0x01, 0x00, 0x10 give 65536 + 16 = 65552 ticks, which
			// is then multiplied by the timing resolution to get fTime.
			uint nTiming = (uint)(m_buf[1] * 16777216) + (uint)(m_buf[2] * 65536) + (uint)(m_buf[3] * 256) + (uint)(m_buf[4]);
			fTime = (double)nTiming * GetTimingResolution();

			return true;
		}

		/// <summary>
		/// Passes the caller's buffer unchanged to Serial on the first handle, so the caller owns
		/// the framing and checksum.
		/// </summary>
		public override bool RAW_Serial(byte[] buf, int nWriteLen, int nReadLen)
		{
			return Serial(m_ahSerial[0], buf, nWriteLen, nReadLen);
		}

		public void RAW_GetFirstADC(int nChannel, out int nFirst)
		{
			// Returns the cached value for that channel without any device traffic; nChannel must
			// be a valid index into m_aSensorCalInfo.
			nFirst = m_aSensorCalInfo[nChannel].nFirstADC;
		}

		//methods
		public override bool SensorIsConfigurable(int nSensor, out bool bConfigurable)
		{

			// A failed or empty exchange leaves the sensor reported as not configurable.
			bConfigurable = false;


			if (GetInternalCapabilities(IntCapabilities.SensorRangeUseNewCommands) != 0)
			{
				int nOffset = 0;

				if (m_nModel == Model.E1L)
				{
					// For E1L, a sensor number beyond the handle count is answered as not
					// configurable without sending anything.
					if (nSensor >= m_ahSerial.Length)
					{
						bConfigurable = false;
						return true;
					}
					else
					{
						nOffset = nSensor;
						nSensor = 0;
					}
				}

				m_buf[0] = (byte)('D');
				m_buf[1] = (byte)('A');

				m_buf[2] = (byte)nSensor;

				m_buf[3] = (byte)'\0';
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				// The checksum is the sum of bytes 0 to 6, modulo 256. Example for sensor 2: 'D'
				// (68) + 'A' (65) + 2 = 135, which goes into byte 7. Byte 7 is zeroed first so the
				// loop yields just that sum.
				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (!Serial(m_ahSerial[nOffset], m_buf, 8, 5))
					return false;

				// A reply not starting with 'S' counts as a failed exchange, not as a "no" answer.
				if (m_buf[0] != (byte)'S')
					return false;

				if (m_buf[1] == 0)
				{
					bConfigurable = false;
				}
				else
				{
					bConfigurable = true;
				}
			}
			else
			{
				// On the older command set a failed send is taken to mean no responding sensor, so
				// the method reports false for bConfigurable but still returns true.
				if (!SensorSendCommandTo(nSensor, 1, 0x90, 0, 0))
				{
					bConfigurable = false;
					return true;
				}

				byte Ack;

				if (!SensorGetAccFrom(nSensor, out Ack))
					return false;

				if (Ack == 0)
				{
					bConfigurable = false;
				}
				else
				{
					bConfigurable = true;
				}
			}
			return true;
		}

		public override bool SensorIsInternal(int nSensor, out bool bInternalSensor)
		{
			bInternalSensor = false;

			// This gate uses the second new-commands capability; without it the sensor is reported
			// as not internal, with no device traffic.
			if (GetInternalCapabilities(IntCapabilities.SensorRangeUseNewCommands2) != 0)
			{
				int nOffset = 0;

				if (m_nModel == Model.E1L)
				{
					if (nSensor >= m_ahSerial.Length)
					{
						bInternalSensor = false;
						return true;
					}
					else
					{
						nOffset = nSensor;
						nSensor = 0;
					}
				}

				m_buf[0] = (byte)('D');
				m_buf[1] = (byte)('A');

				m_buf[2] = (byte)nSensor;

				m_buf[3] = (byte)'\x3';
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (!Serial(m_ahSerial[nOffset], m_buf, 8, 5))
					return false;

				if (m_buf[0] != (byte)'S')
					return false;

				if (m_buf[1] == 0)
				{
					bInternalSensor = false;
				}
				else
				{
					bInternalSensor = true;
				}
			}
			else
			{
				bInternalSensor = false;
			}

			return true;
		}

		public override bool SensorIsInternalEnabled(int nSensor, out bool bInternalEnabled)
		{
			bInternalEnabled = false;

			if (GetInternalCapabilities(IntCapabilities.SensorRangeUseNewCommands2) != 0)
			{
				int nOffset = 0;

				if (m_nModel == Model.E1L)
				{
					if (nSensor >= m_ahSerial.Length)
					{
						// The defaults here lean the other way from SensorIsInternal: out-of-range
						// E1L sensors, and devices without the capability, count as enabled.
						bInternalEnabled = true;
						return true;
					}
					else
					{
						nOffset = nSensor;
						nSensor = 0;
					}
				}

				m_buf[0] = (byte)('D');
				m_buf[1] = (byte)('A');

				m_buf[2] = (byte)nSensor;

				m_buf[3] = (byte)'\x4';
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (!Serial(m_ahSerial[nOffset], m_buf, 8, 5))
					return false;

				if (m_buf[0] != (byte)'S')
					return false;

				if (m_buf[1] == 0)
				{
					bInternalEnabled = false;
				}
				else
				{
					bInternalEnabled = true;
				}
			}
			else
			{
				bInternalEnabled = true;
			}

			return true;
		}

		public override bool SensorGetNumRanges(int nSensor, out int nNumRanges)
		{
			nNumRanges = 0;

			if (GetInternalCapabilities(IntCapabilities.SensorRangeUseNewCommands) != 0)
			{

				int nOffset = 0;

				if (m_nModel == Model.E1L)
				{
					if (nSensor >= m_ahSerial.Length)
					{
						nNumRanges = 0;
						return true;
					}
					else
					{
						nOffset = nSensor;
						nSensor = 0;
					}
				}

				m_buf[0] = (byte)('D');
				m_buf[1] = (byte)('A');

				m_buf[2] = (byte)nSensor;

				m_buf[3] = (byte)'\x1';
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (!Serial(m_ahSerial[nOffset], m_buf, 8, 5))
					return false;

				if (m_buf[0] != (byte)'S')
					return false;

				// The range count is the single byte that follows the 'S' in the reply.
				nNumRanges = m_buf[1];
			}
			else
			{
				// Unlike SensorIsConfigurable, a failed send here is returned as an error.
				if (!SensorSendCommandTo(nSensor, 1, 0x91, 0, 0))
					return false;

				byte Ack;

				if (!SensorGetAccFrom(nSensor, out Ack))
					return false;

				nNumRanges = Ack;
			}

			return true;
		}

		public override bool SensorGetCurrentRange(int nSensor, out int nCurrentRange)
		{
			nCurrentRange = 0;

			if (GetInternalCapabilities(IntCapabilities.SensorRangeUseNewCommands) != 0)
			{

				int nOffset = 0;

				if (m_nModel == Model.E1L)
				{
					if (nSensor >= m_ahSerial.Length)
					{
						nCurrentRange = 0;
						return true;
					}
					else
					{
						nOffset = nSensor;
						nSensor = 0;
					}
				}

				m_buf[0] = (byte)('D');
				m_buf[1] = (byte)('A');

				m_buf[2] = (byte)nSensor;

				m_buf[3] = (byte)'\x2';
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (!Serial(m_ahSerial[nOffset], m_buf, 8, 5))
					return false;

				if (m_buf[0] != (byte)'S')
					return false;

				nCurrentRange = m_buf[1];
			}
			else
			{

				if (!SensorSendCommandTo(nSensor, 1, 0x92, 0, 0))
					return false;

				byte Ack;

				if (!SensorGetAccFrom(nSensor, out Ack))
					return false;

				nCurrentRange = Ack;
			}
			return true;
		}

		public override bool SensorSetCurrentRange(int nSensor, int nNewRange)
		{
			if (GetInternalCapabilities(IntCapabilities.SensorRangeUseNewCommands) != 0)
			{
				int nOffset = 0;

				if (m_nModel == Model.E1L)
				{
					if (nSensor >= m_ahSerial.Length)
						return true;
					else
					{
						nOffset = nSensor;
						nSensor = 0;
					}
				}

				m_buf[0] = (byte)('D');
				m_buf[1] = (byte)('B');
				m_buf[2] = (byte)nSensor;
				m_buf[3] = (byte)nNewRange;
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				// Success depends only on the exchange itself; the 5 reply bytes read into m_buf
				// are not inspected.
				if (!Serial(m_ahSerial[nOffset], m_buf, 8, 5))
					return false;

			}
			else
			{
				if (!SensorSendCommandTo(nSensor, 2, 0x93, (byte)nNewRange, 0))
					return false;
			}
			return true;
		}

		public override bool SensorGetGeneralString(int nSensor, out string strGenStr)
		{
			//Test the Sensor Override to see if it wants something different.
			EasySenseSensorOverride.ResultType retval;
			// The override object is asked first; if it supplies the whole string, the device is
			// never queried.
			m_eso.RIOS_GetGeneralString( out strGenStr, out retval );
			if( retval == EasySenseSensorOverride.ResultType.AllTranslated )
			{
				return true;
			}

			//If the Sensor Override continue processing then we get on with operation.
			byte[] buf = new byte[32];
			strGenStr = "";

			if (GetInternalCapabilities(IntCapabilities.SensorRangeUseNewCommands) != 0)
			{
				int nOffset = 0;

				if (m_nModel == Model.E1L)
				{
					if (nSensor >= m_ahSerial.Length)
						return true;
					else
					{
						nOffset = nSensor;
						nSensor = 0;
					}
				}

				m_buf[0] = (byte)('D');
				m_buf[1] = (byte)('C');

				m_buf[2] = (byte)nSensor;

				m_buf[3] = (byte)'\0';
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (m_nTransportType == Transports.USBHID2)
				{
					// With a read length of -1 the whole reply lands in m_buf at once. Byte 2
					// holds a length that counts the 3 header bytes, so a value of 8 means 5
					// characters taken from m_buf[3] to m_buf[7].
					if (!Serial(m_ahSerial[nOffset], m_buf, 8, -1))
						return false;

					int nBytesInStr = (int)m_buf[2] - 3;

					char[] c = new char[32];

					// The length is checked against both the char array and m_buf before copying,
					// so an oversized count fails rather than overruns.
					if (nBytesInStr < 0 || nBytesInStr > c.Length || nBytesInStr + 3 > m_buf.Length)
						return false;

					for (int x = 0; x < nBytesInStr; x++)
					{
						c[x] = (char)m_buf[x + 3];
					}

					strGenStr = new string(c, 0, nBytesInStr);

					return true;
				}

				// Other transports read a 4-byte header first. Byte 2 is the total count including
				// 3 header bytes, and byte 3 is already the first character.
				if (!Serial(m_ahSerial[nOffset], m_buf, 8, 4))
					return false;

				int count = (int)(m_buf[2]);

				if (count < 3 || count - 3 > buf.Length)
					return false;

				// The remaining count - 3 bytes go into the local buf, because m_buf still holds
				// the first character. With count 8, 5 bytes are read and the string is m_buf[3]
				// followed by buf[0] to buf[3], so the last byte read is not placed in the string.
				if (!Serial(m_ahSerial[nOffset], buf, 0, count - 3))
					return false;

				char[] c2 = new char[32];
				c2[0] = (char)m_buf[3];

				for (int x = 1; x < count - 3; x++)
				{
					c2[x] = (char)buf[x - 1];
				}

				strGenStr = new string(c2, 0, count - 3);
			}
			else
			{
				// The older commands fetch one character per round trip, with x as the position; a
				// zero byte ends the string, so it holds at most 20 characters.
				for (int x = 0; x < 20; x++)
				{
					if (!SensorSendCommandTo(nSensor, 2, 0x94, (byte)x, 0))
					{
						return false;
					}

					byte Result;

					if (!SensorGetAccFrom(nSensor, out Result))
					{
						return false;
					}

					if (Result == 0) break;

					strGenStr += (char)Result;
				}
			}
			return true;
		}

		public override bool SensorGetRangeString(int nSensor, int nIndex, out string strRangeStr)
		{
			//Test the Sensor Override to see if it wants something different.
			EasySenseSensorOverride.ResultType retval;
			// nIndex is passed to the override so it can answer per range; a full answer skips the
			// device.
			m_eso.RIOS_GetRangeString( nIndex, out strRangeStr, out retval );
			if( retval == EasySenseSensorOverride.ResultType.AllTranslated )
			{
				return true;
			}

			//If the Sensor Override continues processing then we get on with operation.
			byte[] buf = new byte[32];
			strRangeStr = "";

			if (GetInternalCapabilities(IntCapabilities.SensorRangeUseNewCommands) != 0)
			{
				int nOffset = 0;

				if (m_nModel == Model.E1L)
				{
					if (nSensor >= m_ahSerial.Length)
						return true;
					else
					{
						nOffset = nSensor;
						nSensor = 0;
					}
				}

				m_buf[0] = (byte)('D');
				m_buf[1] = (byte)('D');
				m_buf[2] = (byte)nSensor;
				// Byte 3 selects which range's name is wanted. The reply handling below matches
				// SensorGetGeneralString.
				m_buf[3] = (byte)nIndex;
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (m_nTransportType == Transports.USBHID2)
				{
					if (!Serial(m_ahSerial[nOffset], m_buf, 8, -1))
						return false;

					int nBytesInStr = (int)m_buf[2] - 3;

					char[] c = new char[32];

					if (nBytesInStr < 0 || nBytesInStr > c.Length || nBytesInStr + 3 > m_buf.Length)
						return false;

					for (int x = 0; x < nBytesInStr; x++)
					{
						c[x] = (char)m_buf[x + 3];
					}

					strRangeStr = new string(c, 0, nBytesInStr);

					return true;
				}

				if (!Serial(m_ahSerial[nOffset], m_buf, 8, 4))
					return false;

				int count = (int)(m_buf[2]);

				if (count < 3 || count - 3 > buf.Length)
					return false;

				if (!Serial(m_ahSerial[nOffset], buf, 0, count - 3))
					return false;

				char[] c2 = new char[32];
				c2[0] = (char)m_buf[3];

				for (int x = 1; x < count - 3; x++)
				{
					c2[x] = (char)buf[x - 1];
				}

				strRangeStr = new string(c2, 0, count - 3);
			}
			else
			{

				for (int x = 0; x < 20; x++)
				{
					// This uses a 3-byte command: the range index and the character position are
					// sent as the two parameters.
					if (!SensorSendCommandTo(nSensor, 3, 0x95, (byte)nIndex, (byte)x))
					{
						return false;
					}

					byte Result;

					if (!SensorGetAccFrom(nSensor, out Result))
					{
						return false;
					}

					if (Result == 0) break;

					strRangeStr += (char)Result;
				}
			}
			return true;
		}

		public override bool SensorGetUserCalibrationType(int nSensor, int nRange, out int nCalbrationType)
		{
			nCalbrationType = 0;

			// PrimaryLogger gives calibration type 0 without any device traffic.
			if (m_nModel == Model.PrimaryLogger)
			{
				return true;
			}

			if (!SensorSendCommandTo(nSensor, 2, 0x96, (byte)nRange, 0))
			{
				return false;
			}

			byte Result;

			if (!SensorGetAccFrom(nSensor, out Result))
			{
				return false;
			}

			nCalbrationType = (int)Result;

			return true;
		}

		public override bool SensorGetFirmwareVersionNumber(int nSensor, out int nVersion)
		{
			nVersion = 0;

			if (!SensorSendCommandTo(nSensor, 1, 0x86, 0, 0))
			{
				return false;
			}

			byte Result;

			if (!SensorGetAccFrom(nSensor, out Result))
			{
				return false;
			}

			nVersion = (int)Result;

			return true;
		}

		public override bool ReadLoggerString(out string strModel, out string strFirmware)
		{
			// Several USB, WiFi and BLE variants share one lookup key, so they show the same model
			// name. Any model not listed maps to the unknown key.
			switch (m_nModel)
			{
				case Model.Interface:
					strModel = MT.LU("IES_ITYPE_INTFCE"); break;

				case Model.RealTime:
					strModel = MT.LU("IES_ITYPE_REALTM"); break;

				case Model.Logger:
					strModel = MT.LU("IES_ITYPE_LOGGER"); break;

				case Model.Advanced:
					strModel = MT.LU("IES_ITYPE_ADV"); break;

				case Model.Fast:
					strModel = MT.LU("IES_ITYPE_FAST"); break;

				case Model.Professional:
					strModel = MT.LU("IES_ITYPE_PRO"); break;

				case Model.Flash:
					strModel = MT.LU("IES_ITYPE_FLASH"); break;

				case Model.QAdvanced:
					strModel = MT.LU("IES_ITYPE_QADV"); break;

				case Model.Q3:
					strModel = MT.LU("IES_ITYPE_Q3"); break;

				case Model.Q5:
					strModel = MT.LU("IES_ITYPE_Q5"); break;

				case Model.Link:
					strModel = MT.LU("IES_ITYPE_LINK"); break;

				case Model.QTimer:
					strModel = MT.LU("IES_ITYPE_QTIMER"); break;

				case Model.Q3p:
					strModel = MT.LU("IES_ITYPE_Q3P"); break;

				case Model.Q5p:
					strModel = MT.LU("IES_ITYPE_Q5P"); break;

				case Model.E1L:
					strModel = MT.LU("IES_ITYPE_1Link"); break;

				case Model.E3L:
					strModel = MT.LU("IES_ITYPE_3Link"); break;

				case Model.E4L:
					strModel = MT.LU("IES_ITYPE_4Link"); break;

				case Model.VisionCE:
					strModel = MT.LU("IES_ITYPE_VisionCE"); break;

				case Model.VisionPCUSB:
					strModel = MT.LU("IES_ITYPE_VisionPC"); break;

				case Model.PrimaryLogger:
					strModel = MT.LU("IES_ITYPE_PRIMARY"); break;

				case Model.VLog4USB:
					strModel = MT.LU("IES_ITYPE_VLOG4"); break;
				case Model.VLog4WiFi:
					strModel = MT.LU("IES_ITYPE_VLOG4"); break;

				case Model.VLog8USB:
					strModel = MT.LU("IES_ITYPE_VLOG8"); break;

				case Model.VLog8WiFi:
					strModel = MT.LU("IES_ITYPE_VLOG8"); break;

				case Model.VisionPCWiFi:
					strModel = MT.LU("IES_ITYPE_VisionPC"); break;

				case Model.VuPlusUSB:
					strModel = MT.LU("IES_ITYPE_VUPLUS"); break;

				case Model.VuPlusBLE:
					strModel = MT.LU("IES_ITYPE_VUPLUS"); break;

				case Model.VHub4USB:
				case Model.VHub4WiFi:
				case Model.VHub4BLE:
					strModel = MT.LU("IES_ITYPE_VHUB4"); break;

				case Model.VHub8USB:
				case Model.VHub8WiFi:
				case Model.VHub8BLE:
					strModel = MT.LU("IES_ITYPE_VHUB8"); break;

				default:
					strModel = MT.LU("IES_ITYPE_UNKNOWN"); break;
			}

			// The firmware byte is shown as high nibble, a dot, then low nibble: 0x23 (35) becomes
			// "2.3".
			strFirmware = ((m_nFirmwareVersion >> 4).ToString()) + "." + ((m_nFirmwareVersion & 0xF).ToString());
			return true;
		}

		public override bool ReadSerialString(out string str)
		{
			str = "";

			// The capability picks the reply format: -1 means no serial number, which is returned
			// as an empty string with success.
			int nSnFormat = GetInternalCapabilities(IntCapabilities.SerialNumberFormat);

			if (nSnFormat == -1)
			{
				return true;
			}

			if (nSnFormat == 0)
			{
				//OLD STYLE 4 BYTE
				m_buf[0] = (byte)('A');
				m_buf[1] = (byte)('L');
				m_buf[2] = (byte)'\0';
				m_buf[3] = (byte)'\0';
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (!Serial(m_ahSerial[0], m_buf, 8, 5))
					return false;

				// The first four reply bytes form a big-endian integer shown in decimal: 0, 0, 1,
				// 2 gives 258.
				str = ((((int)m_buf[0]) * 16777216) +
					(((int)m_buf[1]) * 65536) +
					(((int)m_buf[2]) * 256) +
					(((int)m_buf[3]))).ToString();

				return true;
			}

			if (nSnFormat == 1)
			{
				//NEW STYLE STRING
				m_buf[0] = (byte)('A');
				m_buf[1] = (byte)('L');
				// Byte 2 set to 1 asks for the string form rather than the 4-byte number.
				m_buf[2] = (byte)('\x1');
				m_buf[3] = (byte)'\0';
				m_buf[4] = (byte)'\0';
				m_buf[5] = (byte)'\0';
				m_buf[6] = (byte)'\0';
				m_buf[7] = (byte)'\0';

				for (int x = 0; x < 7; x++)
				{
					m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
				}

				if (m_nTransportType == Transports.USBHID2)
				{
					if (!Serial(m_ahSerial[0], m_buf, 8, -1))
						return false;

					int nStrLen = (int)m_buf[2] - 3;

					if (nStrLen < 0 || nStrLen + 3 > m_buf.Length)
						return false;

					if (nStrLen == 0)
					{
						return true;
					}

					// The string part begins after the 3 header bytes and is decoded as UTF-8,
					// unlike the character-by-character path below.
					str = System.Text.Encoding.UTF8.GetString(m_buf, 3, nStrLen);

					return true;
				}

				if (!Serial(m_ahSerial[0], m_buf, 8, 4))
					return false;

				// CheckResponseOKAndTidy must succeed before byte 2 is trusted as a length.
				if (!CheckResponseOKAndTidy())
					return false;

				int count2 = (int)(m_buf[2]) - 3;

				if (count2 < 0 || count2 > m_buf.Length)
					return false;

				if (count2 == 0)
				{
					return true;
				}

				// The first character is saved now, because the next Serial call reads into m_buf
				// from index 0 and overwrites byte 3.
				char c2 = Convert.ToChar(m_buf[3]);

				if (!Serial(m_ahSerial[0], m_buf, 0, count2))
					return false;


				System.Text.StringBuilder strb = new System.Text.StringBuilder();

				strb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", c2);

				// Only count2 - 1 of the newly read bytes are appended, since the first character
				// came from the header. Each byte becomes one char by its numeric value.
				for (int x = 0; x < count2 - 1; x++)
				{
					c2 = Convert.ToChar(m_buf[x]);
					strb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", c2);
				}

				str = strb.ToString();

				return true;
			}

			// Any other format value shows a message box and returns success with an empty string.
			MessageBox.Show("Program Bug");
			return true;
		}

		/// <summary>
		/// Sends one 'SG' frame carrying the sensor, a byte count, a command and two parameters,
		/// then expects a reply starting with "SACK". For E1L, an out-of-range sensor returns true
		/// without sending anything, so callers then go on to SensorGetAccFrom, which also returns
		/// true with a 0 value in that case.
		/// </summary>
		private bool SensorSendCommandTo(int nSensor, byte cNumBytes, byte cCommand, byte cParam1, byte cParam2)
		{
			int nOffset = 0;

			if (m_nModel == Model.E1L)
			{
				if (nSensor >= m_ahSerial.Length)
					return true;
				else
				{
					nOffset = nSensor;
					nSensor = 0;
				}
			}

			m_buf[0] = (byte)('S');
			m_buf[1] = (byte)('G');
			m_buf[2] = (byte)nSensor;
			m_buf[3] = cNumBytes;
			m_buf[4] = cCommand;
			m_buf[5] = cParam1;
			m_buf[6] = cParam2;
			m_buf[7] = (byte)'\0';

			for (int x = 0; x < 7; x++)
			{
				m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
			}

			if (!Serial(m_ahSerial[nOffset], m_buf, 8, 5))
				return false;


			if (m_buf[0] != (byte)('S'))
				return false;

			if (m_buf[1] != (byte)('A'))
				return false;

			if (m_buf[2] != (byte)('C'))
				return false;

			if (m_buf[3] != (byte)('K'))
				return false;

			return true;
		}

		/// <summary>
		/// Reads back a sensor's one-byte answer to the previous SensorSendCommandTo. It must be
		/// called after that send, and the reply must start with "PT", with the value in byte 2.
		/// </summary>
		private bool SensorGetAccFrom(int nSensor, out byte cAcc)
		{
			cAcc = 0;

			int nOffset = 0;

			if (m_nModel == Model.E1L)
			{
				if (nSensor >= m_ahSerial.Length)
					return true;
				else
				{
					nOffset = nSensor;
					nSensor = 0;
				}
			}

			m_buf[0] = (byte)('S');
			m_buf[1] = (byte)('H');
			m_buf[2] = (byte)nSensor;
			m_buf[3] = (byte)'\0';
			m_buf[4] = (byte)'\0';
			m_buf[5] = (byte)'\0';
			m_buf[6] = (byte)'\0';
			m_buf[7] = (byte)'\0';

			for (int x = 0; x < 7; x++)
			{
				m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
			}

			if (!Serial(m_ahSerial[nOffset], m_buf, 8, 5))
				return false;

			if (m_buf[0] != (byte)('P'))
				return false;
			if (m_buf[1] != (byte)('T'))
				return false;

			cAcc = m_buf[2];

			return true;
		}

		/// <summary>
		/// A single Random is shared by all instances, and access is locked because Random is not
		/// safe for concurrent use. Handles come from Next(), so they are non-negative ints.
		/// </summary>
		private static readonly Random m_rndHandle = new Random();

		public override bool SensorLoadCalTableToStorage(int nChannel, out int nHandle)
		{
			nHandle = 0;

			SensorCalInfo sci = new SensorCalInfo();

			// The whole table for the channel is read from the device now, so later lookups
			// through the handle need no device traffic.
			if (!ReadCalTable(nChannel, 255, ref sci))
				return false;

			SensorCalInfoWithHandle sciwh = new SensorCalInfoWithHandle();
			sciwh.sci = sci;
			lock (m_rndHandle)
			{
				nHandle = m_rndHandle.Next();
			}
			sciwh.nHandle = nHandle;

			// Lookups by handle take the first entry in m_alSciwh that matches.
			m_alSciwh.Add(sciwh);

			return true;
		}

		public override void SensorDeleteCalTableFromStorage(int nHandle)
		{
			int i = 0;

			foreach (SensorCalInfoWithHandle sciwh in m_alSciwh)
			{
				if (sciwh.nHandle == nHandle)
				{
					// The loop breaks right after RemoveAt, so the enumeration never resumes over
					// the changed list. A handle that is not found leaves the list unchanged.
					m_alSciwh.RemoveAt(i);
					break;
				}
				++i;
			}
		}

		public override bool SensorReadRawADC(int nChannel, out int nRawAdc)
		{
			nRawAdc = 0;

			m_buf[0] = (byte)('A');
			m_buf[1] = (byte)('E');
			m_buf[2] = (byte)nChannel;
			m_buf[3] = (byte)'\0';
			m_buf[4] = (byte)'\0';
			m_buf[5] = (byte)'\0';
			m_buf[6] = (byte)'\0';
			m_buf[7] = (byte)'\0';

			for (int x = 0; x < 7; x++)
			{
				m_buf[7] = (byte)(m_buf[7] + m_buf[x]);
			}

			if (!Serial(m_ahSerial[0], m_buf, 8, 5))
				return false;

			// Reply bytes 2 and 3 form a big-endian 16-bit reading: 0x03 and 0xE8 give 1000.
			nRawAdc = (m_buf[2] * 256) + m_buf[3];

			return true;
		}

		public override bool SensorGetDetailsOfStorage(int nHandle,
			out string strName,
			out string strUnits,
			out float fMin,
			out float fMax,
			out int nDps,
			out SensorClass nSensorClass,
			out int nSensorID,
			out bool bIsNoSensor,
			out int nFirstADC,
			out int[] anCalPoints)
		{

			strName = "";
			strUnits = "";
			fMin = 0;
			// If the handle is not found, the method returns false and these defaults stay in the
			// outputs.
			fMax = 100;
			nDps = 1;
			nSensorClass = SensorClass.SC00_NoSensor;
			nSensorID = 0;
			bIsNoSensor = false;
			nFirstADC = 0;
			anCalPoints = null;

			bool bFound = false;
			SensorCalInfo sci = new SensorCalInfo();

			foreach (SensorCalInfoWithHandle sciwh in m_alSciwh)
			{
				if (sciwh.nHandle == nHandle)
				{
					bFound = true;
					sci = sciwh.sci;
					break;
				}
			}

			if (!bFound)
				return false;

			strName = sci.strName;
			strUnits = sci.strUnits;
			// Min and max are taken across both ends, so a table whose first value is above its
			// last still gives fMin below fMax.
			fMin = Math.Min(sci.fFirst, sci.fLast);
			fMax = Math.Max(sci.fLast, sci.fFirst);
			nDps = sci.nDps;
			nSensorClass = sci.nSensorClass;
			nSensorID = sci.nSensorID;
			bIsNoSensor = sci.bIsNoSensor;
			nFirstADC = sci.nFirstADC;
			anCalPoints = sci.nCalData;

			return true;
		}

		public override bool SensorCalibrateAdcAgainstStorage(int nRawAdc, int nHandle, out float fResult)
		{
			fResult = 0;

			bool bFound = false;
			SensorCalInfo sci = new SensorCalInfo();

			foreach (SensorCalInfoWithHandle sciwh in m_alSciwh)
			{
				if (sciwh.nHandle == nHandle)
				{
					bFound = true;
					sci = sciwh.sci;
					break;
				}
			}

			if (!bFound)
				return false;

			// The ADC value is converted with the stored table rather than the channel's current
			// one, so results are tied to the handle, not to whatever sensor is now connected.
			fResult = Calibrate(nRawAdc, ref sci);

			return true;
		}

		//Some Hall sensors have an EEPROM on them. This next methods allow interegation
		//of the sensor. In practice all things about its operation are hard coded in the
		//sensor code.

		public override bool SensorProgramEEPROM(int nSensor, int nAddress, byte cData)
		{
			// The address is sent as high byte then low byte: 0x1234 becomes 0x12 and 0x34. Only
			// the low 16 bits of nAddress are used.
			if (!SensorSendCommandTo(nSensor, 3, 0x83, (byte)((nAddress & 0xFF00) / 256), (byte)(nAddress & 0xFF)))
				return false;

			if (!SensorSendCommandTo(nSensor, 2, 0x84, cData, 0))
				return false;

			// Each programmed byte is followed by a 5 ms pause, so a run of writes is spaced at
			// least that far apart.
			System.Threading.Thread.Sleep(5);

			return true;
		}

		public override bool SensorReadEEPROM(int nSensor, int nAddress, out byte cData)
		{
			cData = 0;

			// The address is set the same way as in SensorProgramEEPROM. The read command is then
			// sent, and its one-byte answer is fetched with SensorGetAccFrom.
			if (!SensorSendCommandTo(nSensor, 3, 0x83, (byte)((nAddress & 0xFF00) / 256), (byte)(nAddress & 0xFF)))
				return false;

			if (!SensorSendCommandTo(nSensor, 1, 0x85, 0, 0))
				return false;

			if (!SensorGetAccFrom(nSensor, out cData))
				return false;

			return true;
		}

		public override bool StartRangeOverrideStrings(int nSensorID)
		{
			// m_eso is the same override object that SensorGetGeneralString and
			// SensorGetRangeString ask first; this call always reports success.
			m_eso.RIOS_StartLookingUpRangeStrings(nSensorID);
			return true;
		}

		public override bool StopRangeOverrideStrings()
		{
			m_eso.RIOS_StopLookingUpRangeStrings();
			return true;
		}

		public override int GetChannelANo()
		{
			// The channel number is the capability value as it stands, with no device traffic.
			return GetInternalCapabilities(IntCapabilities.DigitalAChannel);
		}

		public override int GetChannelBNo()
		{
			return GetInternalCapabilities(IntCapabilities.DigitalBChannel);
		}
	}

}
