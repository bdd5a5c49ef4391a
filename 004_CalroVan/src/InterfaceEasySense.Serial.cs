/*
 * Handles the device link for this interface: Serial sends a request from a buffer and reads the
 * reply back into the same buffer, over WiFi TCP, second-generation USB HID, a COM port, an FTDI
 * handle or a HID report. ReadCalTable builds an 'AJ' request in the shared m_buf and reads the
 * variable-length reply. It checks the reply's byte-sum checksum, then has ParseCalTable fill the
 * SensorCalInfo and looks up names and units in the override table. ReSync and its model-specific
 * variants recover a lost link by sending an 'AA' request and expecting an 'SV' reply. Most
 * helpers read and write m_buf in place, so each reply must be consumed before the next request
 * overwrites it.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using JalreNex;

namespace CalroVan
{
	public partial class InterfaceEasySense : InterfaceBase
	{
		/// <summary>
		/// Flags passed to PurgeComm to discard the receive and transmit queues during the advanced
		/// serial resync.
		/// </summary>
		const uint	PURGE_TXCLEAR = 0x0004;
		const uint	PURGE_RXCLEAR = 0x0008;

		unsafe private bool ReadCalTable(int nChannel, int nSet, ref SensorCalInfo sci)
		{
			// When set, byte 4 of the request is 1 and ParseCalTable is told to expect the
			// extended table layout.
			bool	bReturnMax2ExtraCoefficients = false;
			
			if (GetInternalCapabilities (IntCapabilities.SupportsExtendedCalTable) == 1) {
				bReturnMax2ExtraCoefficients = true;
			}
			int	nOriginalChannel = nChannel;
			int	nSerialAddress = 0;
			bool	bNoSensorConnected = false;
			
			// On E1L each channel has its own serial handle, so the channel picks the handle and
			// is sent as 0. A channel past the last handle gets a one-point placeholder table and
			// skips the device query entirely.
			if (m_nModel == Model.E1L) {
				if (nChannel < m_ahSerial.Length) {
					nSerialAddress = nChannel;
					nChannel = 0;
				}
				else {
					sci.nSensorID = 0;
					sci.nNumCalPoints = 1;
					sci.nCalData = new int[1];
					bNoSensorConnected = true;
				}
			}
			byte[]	bytesTemp = new byte[4];
			int		nBaudDetectAttempt;
				
			// Allows at most two attempts; every continue uses one, and only a successful
			// ParseCalTable breaks out early.
			for(nBaudDetectAttempt = 0; bNoSensorConnected == false && nBaudDetectAttempt < 2; nBaudDetectAttempt++)
			{
				m_buf[0] = (byte)'A';
				m_buf[1] = (byte)'J';
				m_buf[2] = (byte)nSet;
				m_buf[3] = (byte)nChannel;
				if (bReturnMax2ExtraCoefficients == false) {
					m_buf[4] = 0;
				}
				else {
					m_buf[4] = 1;
				}
				m_buf[5] = 0;
				m_buf[6] = 0;
				m_buf[7] = 0;
				// Checksum is the byte-wrapped sum of bytes 0 to 6; for 'A'(65), 'J'(74), set 2,
				// channel 1 and flag 0 it is 142.
				for (int i = 0; i < 7; i++)
					m_buf[7] += m_buf[i];
				// The USBHID2 reply is collected whole by SerialUSBHID2, with -1 disabling its
				// length check, so it skips the header and checksum handling below.
				if(m_nTransportType == Transports.USBHID2) {
					if (Serial (m_ahSerial[nSerialAddress], m_buf, 8, -1) == false)
						return false;
				}
				else {
					// Reads only the 4-byte header first; byte 2 holds the reply length. A failed
					// exchange triggers ReSync and another attempt.
					if(Serial(m_ahSerial[nSerialAddress], m_buf, 8, 4) == false) {
						if (ReSync () == false)
							return false;
						else
							continue;
					}
					if (CheckResponseOKAndTidy () == false)
						continue;
					for (int j = 0; j < 4; j++)
						bytesTemp [j] = m_buf [j];
					if (GetInternalCapabilities (IntCapabilities.OverPICHID) == 0) {
						// Reads the remaining length-3 bytes to the start of m_buf, then shifts
						// them up by four so the header can be restored in front. For length 10,
						// seven bytes land in 0..6 and move to 4..10, leaving the checksum at
						// index 10.
						if (Serial (m_ahSerial [nSerialAddress], m_buf, 0, bytesTemp [2] - 3) == false)
							continue;
						for (int i = bytesTemp [2]; i > 3; i--)
							m_buf [i] = m_buf [i - 4];
						m_buf [0] = bytesTemp [0];
						m_buf [1] = bytesTemp [1];
						m_buf [2] = bytesTemp [2];
						m_buf [3] = bytesTemp [3];
					}
					else {
						// Over the PIC HID bridge the body arrives in chunks of at most 58 bytes.
						// For 120 body bytes that is (119/58)+1 = 3 chunks of 58, 58 and 4.
						int nNumFragments = ((bytesTemp [2] - 3) - 1) / 58 + 1;
						byte[][] bytesFragment = new byte[nNumFragments][];
						int nDataToRead = bytesTemp [2] - 3;
						bool bFragmentFailed = false;
						for (int i = 0; i < nNumFragments; i++) {
							bytesFragment [i] = new byte[64];
							int nFragmentLength;
							if (nDataToRead >= 58) {
								nFragmentLength = 58;
							}
							else {
								nFragmentLength = nDataToRead;
							}
							nDataToRead -= 58;
							if (Serial (m_ahSerial [nSerialAddress], bytesFragment [i], 0, nFragmentLength) == false) {
								bFragmentFailed = true;
								break;
							}
		    			}
						if (bFragmentFailed)
							continue;
						m_buf[0] = bytesTemp[0];
						m_buf[1] = bytesTemp[1];
						m_buf[2] = bytesTemp[2];
						m_buf[3] = bytesTemp[3];
						
						// Copies a full 58 bytes from every chunk, so bytes past the real data
						// come from the unread, zero-filled tail of the last chunk.
						for (int frag = 0; frag < nNumFragments; frag++) {
							int thisByte = 4 + frag * 58;
							for (int nFragmentLength = 0; nFragmentLength < 58; nFragmentLength++) {
								m_buf [thisByte++] = bytesFragment [frag] [nFragmentLength];
							}
						}
					}
					// The checksum sits at index length and covers every byte before it.
					if (CheckCS (bytesTemp [2]) == false)
						continue;
					
					// For the Interface model a zero byte is inserted at index 3 and the length
					// raised by one, after the checksum has already been verified.
					if(m_nModel == Model.Interface) {
						for(int i = m_buf[2] + 1; i >= 4; i--)
							m_buf [i] = m_buf [i - 1];
						m_buf [3] = 0;
						m_buf [2]++;
					}
				}

				if(ParseCalTable (m_buf, ref sci, bReturnMax2ExtraCoefficients)) 
					break;
			}
			// Reaching 2 means both attempts failed; the E1L placeholder path never enters the
			// loop, so it still counts as success.
			if (bNoSensorConnected == false && nBaudDetectAttempt == 2)
				return false;

			// Sensor ID 0 means nothing is attached, so the no-sensor defaults are used. nCalData
			// must already hold at least one element at this point.
			if(sci.nSensorID == 0) {
				string	strThisName;
				string	strThisUnits;
				float	fThisFirst;
				float	fThisLast;
				int		nThisDps;
				SensorClass	nThisSensorClass;
				
				GetNoSensorChannelInfo(out strThisName, out strThisUnits, out fThisFirst, out fThisLast, out nThisDps, out nThisSensorClass);
				sci.strName = strThisName;
				sci.strUnits = strThisUnits;
				sci.fFirst = fThisFirst;
				sci.fLast = fThisLast;
				sci.nDps = nThisDps;
				sci.nSensorClass = nThisSensorClass;
				sci.bIsNoSensor = true;
				sci.nFirstADC = 0;
				
				if(m_nModel == Model.Interface) 
					sci.nCalData[0] = 4095;
				else 
					sci.nCalData[0] = 65535;
			}
			else
				sci.bIsNoSensor = false;
			
			// The Interface model returns before the override lookup, so its names come only from
			// the table or the no-sensor defaults.
			if(m_nModel == Model.Interface)
				return true;
			
			EasySenseSensorOverride.ResultType	Result;
			int	nCurrentRange;

			m_eso.RIOS_GetCalibrationString(sci.nSensorID, 0, EasySenseSensorOverride.LookupSpecified.JustSensorID, 
											ref sci.strName, ref sci.strUnits, out Result);
		    if (m_bDebugMode && Result == EasySenseSensorOverride.ResultType.NotFound)
			    MessageBox.Show("The sensor was not found in the lookup table. SensorID=" + sci.nSensorID + ". Name (English)=" + sci.strName, "Development Error");
		    // A range-dependent sensor is looked up again using the current range, but only when
		    // set 255 was read. The range is queried with the caller's channel, not the
		    // E1L-remapped 0.
		    if(Result == EasySenseSensorOverride.ResultType.ReDoWithRange && nSet == 255) {
				if (SensorGetCurrentRange (nOriginalChannel, out nCurrentRange) == false)
					return false;
				m_eso.RIOS_GetCalibrationString (sci.nSensorID, nCurrentRange, EasySenseSensorOverride.LookupSpecified.SensorIDAndRange, 
												 ref sci.strName, ref sci.strUnits, out Result);
				if (m_bDebugMode && Result == EasySenseSensorOverride.ResultType.NotFound)
					MessageBox.Show ("The sensor was not found in the lookup table. SensorID=" + sci.nSensorID + ". Name (English)=" + sci.strName + ". Range=" + nCurrentRange, "Development Error");
		    }
	  		return true;
		}

		/// <summary>
		/// Writes nWriteLen bytes from buf, then reads exactly nReadLen bytes into buf from index
		/// 0. It returns false on a bad length or too many short reads.
		/// </summary>
		unsafe public bool Serial(IntPtr hSer, byte[] buf, int nWriteLen, int nReadLen)
		{
			if(m_nTransportType == Transports.WiFi) {
				return SerialWiFi(buf, nWriteLen, nReadLen);
			}
			if(m_nTransportType == Transports.USBHID2) {
				return SerialUSBHID2(hSer, buf, nWriteLen, nReadLen);
			}
			// A zero-length write is skipped unless the model or the PIC HID bridge needs an
			// output report for every exchange. With no FTDI handle, the HID report also carries
			// the expected read length.
			if (nWriteLen != 0 || m_nModel == Model.VisionPCUSB || GetInternalCapabilities (IntCapabilities.OverPICHID) == 1)
				if (m_nPortType == InterfaceHandler.PortType.ComPort || m_nPortType == InterfaceHandler.PortType.Flash)
					fixed (byte* vp = &buf [0])
						Win32.WriteFile (hSer, vp, (uint) nWriteLen, ref _dwResult, IntPtr.Zero); 
				else
					fixed (byte* vp = &buf [0])
					{
						if(hSer != IntPtr.Zero)
							Win32.FT_W32_WriteFile (hSer, vp, (uint) nWriteLen, ref _dwResult, IntPtr.Zero);
						else
							_VisionHid.WriteOpReport(buf, nWriteLen, nReadLen);
					}
			if (nReadLen == 0)
				return true;
			// A negative length is rejected here; only the WiFi and USBHID2 paths handle it.
			if (nReadLen < 0 || nReadLen > buf.Length)
				return false;
			
			_CommsRetry = 0;
			_dwOffset = 0;
			_dwStillToRead = (uint)nReadLen;
			// The Flash model starts the retry counter at HID_COMMS_RETRY instead of 0, which
			// changes how many empty reads it tolerates.
			if (m_nModel == Model.Flash)
				_CommsRetry = HID_COMMS_RETRY;
			while (true) {
				if (m_nPortType == InterfaceHandler.PortType.ComPort || m_nPortType == InterfaceHandler.PortType.Flash)
					fixed (byte* vp = &buf [0]) {
						Win32.ReadFile (hSer, vp + _dwOffset, _dwStillToRead, ref _dwResult, IntPtr.Zero);
					}
				else
					fixed (byte* vp = &buf [0])
					{
						if(hSer != IntPtr.Zero)
							Win32.FT_W32_ReadFile (hSer, vp + _dwOffset, _dwStillToRead, ref _dwResult, IntPtr.Zero);
						else
							_VisionHid.ReadIpReport (vp + _dwOffset, ref _dwResult);
					} 
				// Partial reads advance the offset, but only zero-byte reads raise the counter.
				// The check runs before the increment, so after five empty reads the next short
				// read fails.
				if (_dwResult == _dwStillToRead)
					break;
				if (_CommsRetry >= 5)
					return false;
				if (_dwResult == 0)
					_CommsRetry++;
				_dwOffset += _dwResult;
				_dwStillToRead -= _dwResult;
			}
			return true;
		}

		/// <summary>
		/// Sends the whole buf as one output report, then gathers input reports until the device
		/// says no data remains. A negative nWriteLen means write only.
		/// </summary>
		public bool SerialUSBHID2(IntPtr hSer, byte[] buf, int nWriteLen, int nReadLen) {
			// VHub models skip the write when nothing is to be sent, so a read-only call just
			// collects pending reports.
			if(!(((m_nModel == Model.VHub4USB || m_nModel == Model.VHub8USB) && nWriteLen == 0))) {
				if(!_VisionHid.WriteHIDPIC2OpReport(buf))
					return false;
			}
			if(nWriteLen < 0)
				return true;
			
			byte[] bytes = new byte[64];
			int nTotalBytesRead = 0;
			int nThisFragmentSize;
			int nTotalDataLeft;
			while(true) {
				bool bResult = _VisionHid.ReadHIDPIC2IpReport(ref bytes);
				if(!bResult)
					return false;
				// Each report carries the remaining total, big-endian in bytes 1 and 2, the chunk
				// size in byte 3, and payload from byte 4. Remaining 100 with chunk 60 continues;
				// then remaining 40 with chunk 40 ends the loop.
				nThisFragmentSize = bytes[3];
				nTotalDataLeft = bytes[1] * 256 + bytes[2];
				if(nThisFragmentSize > bytes.Length - 4 || nThisFragmentSize > buf.Length - nTotalBytesRead)
					return false;
				Array.Copy(bytes, 4, buf, nTotalBytesRead, nThisFragmentSize);
				nTotalBytesRead += nThisFragmentSize;
				if(nTotalDataLeft <= nThisFragmentSize)
					break;
			}
			// A negative nReadLen accepts whatever total arrived.
			if(nReadLen >= 0 && nTotalBytesRead != nReadLen)
				return false;
			return true;
		}
		
		/// <summary>
		/// Frames a request over the TCP connection with an 8-byte header whose first byte is the
		/// low 8 bits of the payload length and whose other bytes are zero.
		/// </summary>
		public bool SerialWiFi(byte[] buf, int nWriteLen, int nReadLen) {
			if(!m_tcpClient.Connected)
				return false;
			if(nWriteLen > 0) {
				byte[] writeByte = new byte[nWriteLen + 8];
				writeByte[0] = (byte)nWriteLen;
				for(int i = 1; i < 8; i++) 
					writeByte[i] = 0;
				for(int i = 0; i < nWriteLen; i++)
					writeByte[i + 8] = buf[i];
				try { m_tcpStream.Write(writeByte, 0, writeByte.Length); } 
				catch(System.IO.IOException) {
					return false;
				}
			}
			if(nReadLen > 0) {
				int nOffset = 0;
				// When a request was sent, the reply is expected with the same 8-byte header,
				// which is stripped. Writing 8 and reading 5 sends 16 bytes, reads 13 and copies
				// bytes 8 to 12.
				if(nWriteLen != 0)
					nOffset = 8;
				byte[] readByte = new byte[nReadLen + nOffset];
				try {
					// A reply can arrive in more than one piece.
					for(int nGot = 0, n; nGot < readByte.Length; nGot += n)
						if((n = m_tcpStream.Read(readByte, nGot, readByte.Length - nGot)) == 0)
							return false;
				}
				catch(System.IO.IOException) {
					return false;
				}
				for(int i = 0; i < nReadLen; i++)
					buf[i] = readByte[i + nOffset];
			}
			return true;
		}
		
		/// <summary>
		/// Advanced serial models and Flash ports have their own recovery. Other links first try a
		/// plain 'AA' exchange, then nudge the device with single zero bytes.
		/// </summary>
		private bool ReSync ()
		{
			if (m_nModel == Model.RealTime || m_nModel == Model.Logger || m_nModel == Model.Advanced || m_nModel == Model.Fast || m_nModel == Model.Professional)
				return Resync_SerialAdvanced ();
			if (m_nPortType == InterfaceHandler.PortType.Flash)
				return Resync_Flash();
			
			m_buf[0] = (byte)'A';
			m_buf[1] = (byte)'A';
			m_buf[2] = 0;
			m_buf[3] = 0;
			m_buf[4] = 0;
			m_buf[5] = 0;
			m_buf[6] = 0;
			// Checksum of 'A' plus 'A' is 130, since the other bytes are zero.
			m_buf[7] = (byte)'A' + (byte)'A';
			
			if (Serial (m_ahSerial [0], m_buf, 8, 5) == false)
				return false;
			// A good reply is five bytes, 'S', 'V', two more bytes and a checksum over bytes 0 to
			// 3.
			if (m_buf [0] == 'S' && m_buf [1] == 'V' && CheckCS (4))
				return true;
			int nSpinDelay;
			if (m_nPortType == InterfaceHandler.PortType.ComPort && m_nModel == Model.QAdvanced)
				nSpinDelay = 100;
			else
				nSpinDelay = 20;
			Win32.COMSTAT nsComStat = new Win32.COMSTAT ();
			Win32.FTCOMSTAT ftComStat = new Win32.FTCOMSTAT ();
			uint uDummy = 0;
			int nCommsQueueBytes = 0;
			// Sends up to eight zero bytes with a pause after each. Any bytes then waiting in the
			// input queue are drained and count as recovery.
			for (int i = 0; i < 8; i++) {
				m_buf [0] = 0;
				Serial (m_ahSerial [0], m_buf, 1, 0);
				Thread.Sleep (nSpinDelay);
				if (m_nPortType == InterfaceHandler.PortType.ComPort) {
					Win32.ClearCommError (m_ahSerial [0], ref uDummy, ref nsComStat);
					nCommsQueueBytes = (int)nsComStat.cbInQue;
				}
				else if (m_nModel != Model.VisionPCUSB && m_nModel != Model.PrimaryLogger) {
					Win32.FT_W32_ClearCommError (m_ahSerial [0], ref uDummy, ref ftComStat);
					nCommsQueueBytes = (int)ftComStat.cbInQue;
				}
				else 
					if (_VisionHid.ClearCommError (ref nCommsQueueBytes))
						return true;
				if (nCommsQueueBytes > 0) {
					Serial (m_ahSerial [0], m_buf, 0, nCommsQueueBytes);
					return true;
				}
			}
			return false;
		}
        
		/// <summary>
		/// Toggles a line with EscapeCommFunction, drops to 9600 baud and clears the queues,
		/// confirms the link with 'AA'/'SV', then sends 'AF' with argument 2 and raises the port to
		/// 38400 baud.
		/// </summary>
		bool Resync_SerialAdvanced() {
			Win32.DCB	Dcb = new Win32.DCB ();
			Dcb.DCBlength = Marshal.SizeOf (typeof (Win32.DCB));
			Thread.Sleep (20);
			Win32.EscapeCommFunction(m_ahSerial[0],6);
			Thread.Sleep (20);
			Win32.EscapeCommFunction(m_ahSerial[0],5);
			Win32.GetCommState(m_ahSerial[0],ref Dcb);
			Dcb.BaudRate = 9600;
			Win32.SetCommState(m_ahSerial[0],ref Dcb);
			Thread.Sleep (50);
			
			Win32.PurgeComm(m_ahSerial[0],PURGE_RXCLEAR);
			Win32.PurgeComm(m_ahSerial[0],PURGE_TXCLEAR);
			
			m_buf[0] = (byte)'A';
			m_buf[1] = (byte)'A';
			m_buf[2] = 0;
			m_buf[3] = 0;
			m_buf[4] = 0;
			m_buf[5] = 0;
			m_buf[6] = 0;
			m_buf[7] = (byte)'A' + (byte)'A';
		
			if(Serial(m_ahSerial[0], m_buf, 8, 5) == false)
				return false;
			if(m_buf[0] != 'S' || m_buf[1] != 'V' || CheckCS(4) == false)
				return false;

			m_buf[0] = (byte)'A';
			m_buf[1] = (byte)'F';
			m_buf[2] = 0x02;
			m_buf[3] = 0;
			m_buf[4] = 0;
			m_buf[5] = 0;
			m_buf[6] = 0;
			m_buf[7] = 0;
			for (int i = 0; i < 7; i++)
				m_buf[7] += m_buf[i];
			if(Serial(m_ahSerial[0], m_buf, 8, 5) == false)
				return false;
			Thread.Sleep (100);			
			Win32.GetCommState(m_ahSerial[0],ref Dcb);
			// The baud switch must follow the 'AF' request and its pause; the receive queue is
			// purged again so bytes from the old rate are discarded.
			Dcb.BaudRate = 38400;
			Win32.SetCommState(m_ahSerial[0],ref Dcb);
			Win32.PurgeComm(m_ahSerial[0],PURGE_RXCLEAR);		
			return true;
		}
		
		/// <summary>
		/// Sends a fixed device I/O control code to the handle, ignores the result and always
		/// reports success.
		/// </summary>
		unsafe bool Resync_Flash() {
			int nReturnedBytes;
            Win32.DeviceIoControl(m_ahSerial[0], 0x22200C, null, 0, null, 0, &nReturnedBytes, null);
			return true;
		}

		/// <summary>
		/// Sums m_buf[0] to m_buf[nPosition-1] in the shared _CsByte and _CsIndex fields and
		/// compares the sum with m_buf[nPosition]. For nPosition 4 this covers the first four
		/// bytes.
		/// </summary>
		private bool CheckCS (int nPosition)
		{
			_CsByte = 0;
			for (_CsIndex = 0; _CsIndex < nPosition; _CsIndex++)
				_CsByte += m_buf [_CsIndex];
			if (_CsByte != m_buf [nPosition])
					return false;
			return true;
		}
		
		/// <summary>
		/// Returns true unless the 4-byte header is SNAK, SCKS, SINV, SINM or SDSO.
		/// </summary>
		bool CheckResponseOKAndTidy() {
			if(!(m_buf[0] == (int)'S' && m_buf[1] == (int)'N' && m_buf[2] == (int)'A' && m_buf[3] == (int)'K')) {
				if(!(m_buf[0] == (int)'S' && m_buf[1] == (int)'C' && m_buf[2] == (int)'K' && m_buf[3] == (int)'S')) {
					if(!(m_buf[0] == (int)'S' && m_buf[1] == (int)'I' && m_buf[2] == (int)'N' && m_buf[3] == (int)'V')) {
						if(!(m_buf[0] == (int)'S' && m_buf[1] == (int)'I' && m_buf[2] == (int)'N' && m_buf[3] == (int)'M')) {
							if(!(m_buf[0] == (int)'S' && m_buf[1] == (int)'D' && m_buf[2] == (int)'S' && m_buf[3] == (int)'O')) {
								return true;
							}
						}
					}
				}
			}
			// For those headers one trailing byte is read and discarded, and false makes
			// ReadCalTable try again.
			Serial(m_ahSerial[0], m_buf, 0, 1);
			return false;
		}
		
		/// <summary>
		/// Byte 4 must be '"' (34), the byte-wrapped sum of 'S', 'A', 'C' and 'K': 83+65+67+75 =
		/// 290, and 290-256 = 34.
		/// </summary>
		bool CheckSACKReturnedAndChecksumOK() {
			if(m_buf[0] == (int)'S' && m_buf[1] == (int)'A' && m_buf[2] == (int)'C' && m_buf[3] == (int)'K' && m_buf[4] == (int)'"')
				return true;
			return false;
		}
		
		/// <summary>
		/// Returns the number of bytes waiting in the first handle's COM input queue, as reported
		/// by ClearCommError.
		/// </summary>
		public override uint CheckPicForData()
		{
			uint uDummy = 0;
			Win32.COMSTAT	nsComStat = new Win32.COMSTAT();
			Win32.ClearCommError(m_ahSerial[0], ref uDummy, ref nsComStat);
			return nsComStat.cbInQue;
		}
		
		public override int GetUnitType()
		{
			return (int)m_nModel;
		}
    }
}
