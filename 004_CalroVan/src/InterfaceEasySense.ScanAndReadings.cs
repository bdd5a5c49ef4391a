using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Sockets;

using JalreNex;

namespace CalroVan 
{
	// Interface Handler EasySense class
    public partial class InterfaceEasySense : InterfaceBase 
    {
        // Called when subclassing to return commands that are device specific.
        public override bool RetrieveDataSet_GetSnapshotTime(ref TimeSpan ts)
        {
            m_buf[0] = (byte)'C'; 
            m_buf[1] = (byte)'U';
            m_buf[2] = (byte) m_nRetrieveSetNumber;
            // Index is sent big-endian in two bytes as both the start and end of the range, so one
            // snapshot is requested. Indices above 65535 would wrap.
            m_buf[3] = (byte) (m_nRetrieveData_SnapshotIndex / 256);
            m_buf[4] = (byte) (m_nRetrieveData_SnapshotIndex % 256);
            m_buf[5] = (byte) (m_nRetrieveData_SnapshotIndex / 256);
            m_buf[6] = (byte) (m_nRetrieveData_SnapshotIndex % 256);
            m_buf[7] = 0; // Calc checksum
            
            // The checksum is the byte-wise sum of the first seven bytes, wrapping modulo 256
            // because m_buf is byte-typed.
            for (int i = 0 ; i < 7 ; i++)
                m_buf[7] += m_buf[i];
            
            if (!Serial(m_ahSerial[0], m_buf, 
                8,  // Bytes to be sent
                8)) // Max bytes that could be returned 
                return false;
            
            
            // Bytes 1..6 are BCD year, month, day, hour, minute and second; byte 0 is the reply
            // header and stays unconverted.
            for (int i = 1 ; i < 7 ; i++)
                m_buf[i] = (byte) FromBcd(m_buf[i]);

            DateTime dt;

            try 
            {
                // Invalid BCD fields such as month 0 make the DateTime constructor throw, which
                // lands in the fallback below.
                dt = new DateTime (m_buf[1] + 2000,  // Year - 2 digit years will be interpreted as not prior to 2000
                    (int) m_buf[2], // Month
                    (int) m_buf[3], // Day
                    (int) m_buf[4], // Hour
                    (int) m_buf[5], // Minute
                    (int) m_buf[6]); // Second
            }
            catch
            {
                // Some error has occurred, set the time to an arbitrary time that will stand out
                // when user looks at it
                dt = new DateTime(2000, 1, 1, 0, 0, 0);
            }	

            // The snapshot time is relative to the data set start, so the fallback date gives a
            // large negative or odd offset that stands out to the user.
            ts = dt - m_dtRetrieveDataSetStartTime;
            
            // The index advances even when the timestamp was unreadable, so snapshots stay aligned
            // with the readings.
            m_nRetrieveData_SnapshotIndex++;
            return true;
        }


        public override bool RetrieveDataSet_GetSnapshotComment(out string str)
        {
            str = "";

            m_buf[0] = (byte)'C'; 
            m_buf[1] = (byte)'V';
            m_buf[2] = (byte) m_nRetrieveSetNumber;
            m_buf[3] = (byte) (m_nRetrieveData_SnapshotIndex / 256);
            m_buf[4] = (byte) (m_nRetrieveData_SnapshotIndex % 256);
            m_buf[5] = 0; 
            m_buf[6] = 0;

            m_buf[7] = 0; // Calc checksum
            
            for (int i = 0 ; i < 7 ; i++)
                m_buf[7] += m_buf[i];

            // Over HID2 the whole report must be read to keep the stream aligned. Other transports
            // read just 4 bytes first, enough to tell a SNAK from a length-prefixed reply.
            if (m_nTransportType == Transports.USBHID2)
            {
                // In the HID2 case we have to receive the packet even if we don't want it
                if (!Serial (m_ahSerial[0], m_buf, 8, -1)) return false;
            }
            else
            {
                // Need to read checksum byte
                if (!Serial (m_ahSerial[0], m_buf, 8, 4)) return false;
            }

            // Check for "SNAK" failure code
            if (m_buf[0] == (byte) 'S' && m_buf[1] == (byte) 'N' && m_buf[2] == (byte) 'A' && m_buf[3] == (byte) 'K')
            {
                // Non-HID2 transports leave the SNAK trailing checksum byte in the queue; it must
                // be drained or the next command's reply is shifted.
                if (m_nTransportType != Transports.USBHID2)
                {
                    // Need to clear extra checksum byte
                    if (!Serial(m_ahSerial[0], m_buf, 0, 1)) return false;
                }
                // String not set, is blank
                return true;
            }

            // Else, we should have been sent length and one character
            int nLen = m_buf[2] - 3;

            if (nLen == 0) 
            {
                return true;
            }
            
            StringBuilder sb = new StringBuilder();
            sb.Append ((char) m_buf[3]);
            
            // The remaining nLen bytes are the other nLen-1 characters plus a checksum byte, which
            // is why the copy below stops one short.
            if (!Serial(m_ahSerial[0], m_buf, 0, nLen))
            return false;
            
            for (int i = 0 ; i < nLen - 1 ; i++)
                sb.Append ((char) m_buf[i]);

            str = sb.ToString();

            return true;
        }

        public override bool RetrieveDataSet_GetTimingSample(ref double fTime, ref byte cData)
        {
            // The buffer refills only once it has been fully consumed, so the caller must start
            // with m_nRetrieveData_BufIndex equal to nBufSizeTimingCounting to force the first
            // fetch.
            if (m_nRetrieveData_BufIndex == nBufSizeTimingCounting)
            {
                // Need to fetch 
                int nNumReadings;
                // A partial final block is fetched when fewer than a full buffer remain. With 100
                // readings and a buffer of 16, the last fetch at index 96 asks for 100 % 16 = 4
                // readings.
                if (m_nRetrieveData_Index + nBufSizeTimingCounting > m_nRetrieveDataSetNumReadings)
                    nNumReadings = m_nRetrieveDataSetNumReadings % nBufSizeTimingCounting;
                else
                    nNumReadings = nBufSizeTimingCounting;

                // Read 1 + n packets in binary, header + one data byte + time over 4 bytes
                m_buf[0] = (byte)'C'; 
                m_buf[1] = (byte)'S';
                m_buf[2] = (byte) m_nRetrieveSetNumber;
                m_buf[3] = (byte) (m_nRetrieveData_Index / 256);
                m_buf[4] = (byte) (m_nRetrieveData_Index % 256);
                // The end index is inclusive, so a block starting at 96 with 4 readings requests
                // 96..99.
                m_buf[5] = (byte) ((m_nRetrieveData_Index + nNumReadings - 1) / 256);
                m_buf[6] = (byte) ((m_nRetrieveData_Index + nNumReadings - 1) % 256);
                m_buf[7] = 0; // Calc checksum
            
                for (int i = 0 ; i < 7 ; i++)
                    m_buf[7] += m_buf[i];
            
                // The expected reply is a 1-byte header, 5 bytes per reading and a trailing
                // checksum byte, so 16 readings give 82 bytes.
                if (!Serial(m_ahSerial[0], m_buf, 
                                  8,  // Bytes to be sent
                                  1 + nNumReadings * 5 + 1)) // Max bytes that could be returned 
                                  return false;

                for (int i = 0 ; i < nNumReadings ; i++)
                {
                    // The 16777216L and other long multipliers keep the top byte from overflowing
                    // int when it is 0x80 or higher.
                    long l = m_buf[1 + 5 * i + 1] * 16777216L + 
                        m_buf[1 + 5 * i + 2] * 65536L + 
                        m_buf[1 + 5 * i + 3] * 256L + 
                        m_buf[1 + 5 * i + 4];
        
                    // Each 5-byte record holds the data byte first, then a 4-byte big-endian tick
                    // count, after a 1-byte reply header. Record i therefore starts at m_buf[1 +
                    // 5*i]; e.g. ticks 00 00 01 2C give 300 ticks, scaled by the timing resolution
                    // into seconds.
                    m_fRetrieveData_Buffer[i] = l * GetTimingResolution();
                    m_cRetrieveData_Buffer[i] = m_buf[1 + 5 * i];
                }

                m_nRetrieveData_BufIndex = 0;
            }

            fTime = m_fRetrieveData_Buffer[m_nRetrieveData_BufIndex];
            cData = m_cRetrieveData_Buffer[m_nRetrieveData_BufIndex];

            m_nRetrieveData_BufIndex++;
            m_nRetrieveData_Index++;

            return true;
        }

        public override bool RetrieveDataSet_GetCountingSample(ref double fTime, ref byte cData)
        {
            if (m_nRetrieveData_BufIndex == nBufSizeTimingCounting)
            {
                // Need to fetch 
                int nNumReadings;
                // The same partial-block rule as the timing download applies here.
                if (m_nRetrieveData_Index + nBufSizeTimingCounting > m_nRetrieveDataSetNumReadings)
                    nNumReadings = m_nRetrieveDataSetNumReadings % nBufSizeTimingCounting;
                else
                    nNumReadings = nBufSizeTimingCounting;

                // Read 1 + n packets in binary, header + one data byte + time over 4 bytes
                m_buf[0] = (byte)'C'; 
                m_buf[1] = (byte)'I';
                m_buf[2] = (byte) m_nRetrieveSetNumber;
                m_buf[3] = (byte) (m_nRetrieveData_Index / 256);
                m_buf[4] = (byte) (m_nRetrieveData_Index % 256);
                m_buf[5] = (byte) ((m_nRetrieveData_Index + nNumReadings - 1) / 256);
                m_buf[6] = (byte) ((m_nRetrieveData_Index + nNumReadings - 1) % 256);
                m_buf[7] = 0; // Calc checksum
            
                for (int i = 0 ; i < 7 ; i++)
                    m_buf[7] += m_buf[i];
            
                if (!Serial(m_ahSerial[0], m_buf, 
                                  8,  // Bytes to be sent
                                  1 + nNumReadings * 5 + 1)) // Max bytes that could be returned 
                                  return false;

                for (int i = 0 ; i < nNumReadings ; i++)
                {
                    long l = m_buf[1 + 5 * i + 1] * 16777216L + 
                        m_buf[1 + 5 * i + 2] * 65536L + 
                        m_buf[1 + 5 * i + 3] * 256L + 
                        m_buf[1 + 5 * i + 4];
        
                    // This is the same layout as the timing download but scaled by the counting
                    // resolution instead.
                    m_fRetrieveData_Buffer[i] = l * GetCountingResolution();
                    m_cRetrieveData_Buffer[i] = m_buf[1 + 5 * i];
                }

                m_nRetrieveData_BufIndex = 0;
            }

            fTime = m_fRetrieveData_Buffer[m_nRetrieveData_BufIndex];
            cData = m_cRetrieveData_Buffer[m_nRetrieveData_BufIndex];

            m_nRetrieveData_BufIndex++;
            m_nRetrieveData_Index++;

            return true;
        }

        public override bool RetrieveDataSet_Close() 
        {
            // Streaming captures hold no stored set on the device, so there is nothing to delete.
            if (m_nCurrentFastMode == FastMode.Streaming) return true;

            // If user wants to delete data from flash, then do that
            if (m_bDeleteAfterDownload)
            {
                m_buf[0] = (byte)'B'; 
                m_buf[1] = (byte)'J';
                m_buf[2] = (byte) m_nRetrieveSetNumber;
                m_buf[3] = 0; 
                m_buf[4] = 0;
                m_buf[5] = 0;
                m_buf[6] = 0;
                m_buf[7] = 0; // Calc checksum
                
                for (int i = 0 ; i < 7 ; i++)
                    m_buf[7] += m_buf[i];

                // Deletion is by set number; its 5-byte acknowledgement is read so the port is
                // left empty.
                if (!Serial(m_ahSerial[0], m_buf, 
                    8,  // Bytes to be sent
                    5)) // Max bytes that could be returned 
                    return false;
            }

            return true;
        }




		public override bool FastAndScopeIsScanFinished(out bool bResult)
		{
            // In streaming mode the stream object owns the link and the scan state.
            if (m_nCurrentFastMode == FastMode.Streaming)
                return m_isl.FastAndScopeIsScanFinished(out bResult);

            // Else its not streaming
            uint dwErrors = 0; // Don't care about errors

			uint dwBytesInQueue = 0;

			// Depending on whether using COM port interface or USBHID interface, use different system calls
			// to find whether input queue has sufficient bytes yet

            if (GetInternalCapabilities(IntCapabilities.CanReturnSACKAfterLog) > 0)
            {
                // This is the EasySense Log Device
                bResult = false;


                if (m_nTransportType == Transports.WiFi)
                {
                    if (!m_tcpClient.Connected) 
                        return false;

                    // Still scanning?
                    bResult = false;
                    // Over WiFi any pending bytes are taken as the SACK, and all 13 bytes are read
                    // to drain it.
                    if (m_tcpClient.Available > 0)
                    {
                        // Read the sack
                        bResult = true;
                        if(!Serial (m_ahSerial[0], m_buf, 0, 13)) return false;
                    }
                }
                else if (m_nTransportType == Transports.USBHID2)
                {
                    // This doesnt return the sack in the normal way, instead its delegated
                    // to the sack test thread which uses a hid thread per device.
                    // This is more efficient and avoids us using long timeouts

                    if (m_iSACKTestThread.HasSACKBeenRead())
                    {
                        bResult = true;
                        return true;
                    }

                    bResult = false;
                    return true;
                }
                else
                {
                    // We dont care about errors, but clear them
                    if (m_nPortType == InterfaceHandler.PortType.ComPort)
                    {
                        Win32.COMSTAT comStat = new Win32.COMSTAT();

                        // ClearCommError is called for the queue count and also clears any error
                        // state that would otherwise stall the port.
                        Win32.ClearCommError(m_ahSerial[0],
                            ref dwErrors,
                            ref comStat);

                        dwBytesInQueue = comStat.cbInQue;
                    }
                    else
                    {
                        Win32.FTCOMSTAT comStat = new Win32.FTCOMSTAT();

                        Win32.FT_W32_ClearCommError(m_ahSerial[0],
                            ref dwErrors,
                            ref comStat);

                        dwBytesInQueue = comStat.cbInQue;
                    }

                    // The SACK is 5 bytes; fewer means it has not fully arrived and the scan is
                    // still reported as running.
                    if (dwBytesInQueue < 5)
                    {
                        // Not ready yet!
                        return true;
                    }

                    // Else bytes are ready
                    bResult = true;

                    // Read SASK 
                    if(!Serial (m_ahSerial[0], m_buf, 0, 5)) return false;
                }
            }
            else // When its an EasySense Flash we get different behaviour
            {
                // Must be an EasySense Flash, so need to be able to terminate scan
                //  If scan is finished need to consume the scan buffer
                bResult = false;

                if (m_nPortType == InterfaceHandler.PortType.ComPort)
                {
                    Win32.COMSTAT comStat = new Win32.COMSTAT();

                    Win32.ClearCommError(m_ahSerial[0],
                        ref dwErrors,
                        ref comStat);

                    dwBytesInQueue = comStat.cbInQue;
                }
                else
                {
                    Win32.FTCOMSTAT comStat = new Win32.FTCOMSTAT();

                    Win32.FT_W32_ClearCommError(m_ahSerial[0],
                        ref dwErrors,
                        ref comStat);

                    dwBytesInQueue = comStat.cbInQue;
                }

                // On the Flash, a full 5-byte reply ends the scan and the receive buffer is purged
                // rather than parsed.
                if (dwBytesInQueue >= 5)
                {
                    // Clear all characters
                    if (m_nPortType == InterfaceHandler.PortType.ComPort)
                    {
                        Win32.PurgeComm(m_ahSerial[0], Win32.PURGE_RXCLEAR);
                    }
                    else
                    {
                        Win32.FT_W32_PurgeComm(m_ahSerial[0], Win32.PURGE_RXCLEAR);
                    }

                    bResult = true;
                    return true;
                }

                // Didn't get characters, so see if we can just fetch one character to check comms is up
                m_buf[0] = 0x00;
                // Sending one zero byte with no reply expected only checks that the link is still
                // up.
                if(!Serial (m_ahSerial[0], m_buf, 1, 0)) return false;
            }

			return true;

		}

        public override bool FastAndScopeAbortScan()
        {
            int nRetry = 0;

            if (m_nCurrentFastMode == FastMode.Streaming)
            {
                m_isl.AbortLogging();
                // Sack returned
                return true;
            }

            // Only devices that return a SACK after logging need the handshake below; others just
            // return true at the end.
            if (GetInternalCapabilities(IntCapabilities.CanReturnSACKAfterLog)>0)
            {
                bool bResult;

                // This is the EasySense Log device

                if (m_nTransportType == Transports.WiFi)
                {
                    // This is EasySense WiFi
                    m_buf[0] = 0x41;  // 'A'
                    m_buf[1] = 0x51;  // 'Q'
                    m_buf[2] = 0x03; // Byte1Param: Send SACK
                    m_buf[3] = 0;
                    m_buf[4] = 0;
                    m_buf[5] = 0;
                    m_buf[6] = 0;
                    m_buf[7] = 0; // Calc checksum

                    // Over WiFi the SACK is not waited for here; a later
                    // FastAndScopeIsScanFinished call picks it up from the socket.
                    for (int i = 0; i < 7; i++)
                        m_buf[7] += m_buf[i];

                    // Generating SACK requires that we flush the comms buffers
                    // We should not expect a reply, or the comms will block
                    if (!Serial(m_ahSerial[0], m_buf, 8, 0))
                        return false;
                }
                else if (m_nTransportType == Transports.USBHID2)
                {
                    // This device requires that we read it using thread the test thread
                    m_buf[0] = 0x41;  // 'A'
                    m_buf[1] = 0x51;  // 'Q'
                    m_buf[2] = 0x03; // Byte1Param: Send SACK
                    m_buf[3] = 0;
                    m_buf[4] = 0;
                    m_buf[5] = 0;
                    m_buf[6] = 0;
                    m_buf[7] = 0; // Calc checksum

                    for (int i = 0; i < 7; i++)
                        m_buf[7] += m_buf[i];

                    // Generating SACK requires that we flush the comms buffers
                    // We should not expect a reply, or the comms will block
                    if (!Serial(m_ahSerial[0], m_buf, -8, 0))
                        return false;

                    Thread.Sleep(50);

                    // Now sleep for around 2 seconds to give the flash logger
                    // a change to return the SACK

                    Thread.Sleep(0500); // Sack sent in 1st 500 ms 90% of time
                    // Polling is 500 ms plus up to 12 × 500 ms, about 6.5 s, before giving up.
                    for (nRetry = 0; nRetry < 12; nRetry++)
                    {
                        if (!FastAndScopeIsScanFinished(out bResult)) return false;

                        if (bResult == true)
                        {
                            // Sack has been returned
                            return true;
                        }

                        Thread.Sleep(500);
                    }

                    // The logger failed to return sack, but we must not keep the HID port (and maybe other ports) open
                    // so we must abort the thread 
                    m_iSACKTestThread.AbortThread();

                    return true;
                }
                else
                {
                    m_buf[0] = (byte)'A';  // 'A'
                    m_buf[1] = (byte)'Q';  // 'Q'
                    // The serial form sends parameter 0, unlike the 0x03 used over WiFi and HID2.
                    m_buf[2] = 0x00; // Byte1Param: Send SACK
                    m_buf[3] = 0;
                    m_buf[4] = 0;
                    m_buf[5] = 0;
                    m_buf[6] = 0;
                    m_buf[7] = 0; // Calc checksum

                    for (int i = 0; i < 7; i++)
                        m_buf[7] += m_buf[i];


                    // Generating SACK requires that we flush the comms buffers
                    // We should not expect a reply, or the comms will block
                    if (!Serial(m_ahSerial[0], m_buf,
                        8,  // Bytes to be sent
                        0)) // Max bytes that could be returned, OR zero for they are expected, OR more than zero to check they have been returned
                        return false;

                    // Now sleep for around 2 seconds to give the flash logger
                    // a change to return the SACK
                    Thread.Sleep(50);

                    // Here the retries last 12 × 250 ms, about 3 s, and running out returns false,
                    // unlike HID2.
                    for (nRetry = 0; nRetry < 12; nRetry++)
                    {
                        if (!FastAndScopeIsScanFinished(out bResult)) return false;

                        // After the first SACK is seen, a second check 10 ms later must also pass,
                        // otherwise a message box is shown and the abort fails.
                        if (bResult == true)
                        {
                            // Sack has been returned
                            Thread.Sleep(10);
                            if(!FastAndScopeIsScanFinished(out bResult)) return false;
                            if(!bResult )
                            {
                                RTLHelp.RTLMessageBoxShow("No characters where 5 expected");
                                return false;
                            }

                            return true;
                        }

                        Thread.Sleep(250);
                    }

                    // Sorry, the flash logger failed to return SACK after 2 seconds
                    return false;
                }
  
                // Sack returned
                return true;
            }

            // Else, must be an EasySense Flash
            return true;
        }

        public bool ScopeStart()
        {
            // Devices without native streaming record scope captures as data sets, so the count is
            // taken now and extra sets can be deleted later.
            if (GetInternalCapabilities(IntCapabilities.SupportsStreamCommand) == 0)
            {
                // Need to check how many data sets are in this device so we can delete any extra one in case user does not avail himself of capability
                m_buf[0] = (byte)'B';  // 'B'
                m_buf[1] = (byte)'H';  // 'H'
                m_buf[2] = 0; 
                m_buf[3] = 0;
                m_buf[4] = 0;
                m_buf[5] = 0;
                m_buf[6] = 0;
                // The fixed 138 is the byte sum 'B'+'H' for an otherwise-zero packet; change it if
                // any byte changes.
                m_buf[7] = 138; // Calc checksum
                       
                if (!Serial(m_ahSerial[0], m_buf, 8, 5))
                    return false;

                // Byte 2 of the reply is the number of stored data sets.
                m_nScopeStartNumDataSets = m_buf[2];
            }

            return true;
        }

        public void ScopeStop()
        {
            if (m_nCurrentFastMode == FastMode.Streaming)
                m_isl.Stop();
        }

        public bool ScopeReadCalTables(byte cChansToLog)
        {
            // Cal tables may not be needed if all channels are PT100s, however they often are so read all tables

                byte b = 0x01;
                // Bit i of cChansToLog selects channel i, from bit 0 up to bit 7.
                for (int i = 0; i < 8; i++)
                {
                    if ((cChansToLog & b) > 0)
                    {
                        if (!ReadCalTable(i, 0xFF, ref m_aSensorCalInfo[i]))
                            return false;
                    }

                    b <<= 1;
                }
            return true;
        }

        public void ScopeAbortScan()
        {
            m_isl.AbortLogging();
        }
        public void ScopeDoAutoScan()
        {
            m_isl.ForceTrigger();
        }

        public bool TestScopeCommsError()
        {
            return m_isl.TestScopeCommsError();
        }

        public bool SupportsStreamMode()
        {
            if (GetInternalCapabilities(IntCapabilities.SupportsStreamCommand) == 1)
                return true;

            return false;
        }

        public bool ScopeDeleteExtraDataSets()
        {
            // This device (uniquely) doesnt support auto logging and stream modes natively, so we have to do that in the DLL
            // for that purpose.
            if (GetInternalCapabilities(IntCapabilities.SupportsStreamCommand) == 1)
                return true;

           
                // Now we can delete data
                // Need to state how many data sets are in device
                m_buf[0] = (byte)'B';  // 'B'
                m_buf[1] = (byte)'H';  // 'H'
                m_buf[2] = 0; 
                m_buf[3] = 0;
                m_buf[4] = 0;
                m_buf[5] = 0;
                m_buf[6] = 0;
                // This is the same fixed checksum as in ScopeStart.
                m_buf[7] = 138; // Calc checksum
                       
                if (!Serial(m_ahSerial[0], m_buf, 8, 5))
                    return false;

                // Now we have to delete everything above m_nScopeStartNumDataSets
                int nFinal = m_buf[2];

                // Sets are deleted from the highest down to the count recorded at ScopeStart,
                // using 0-based set numbers (i-1). If there are no new sets, nothing is sent.
                for (int i = nFinal; i > m_nScopeStartNumDataSets; i--)
                {
                    m_buf[0] = (byte)'B';  // 'B'
                    m_buf[1] = (byte)'J';  // 'J'
                    m_buf[2] = (byte)(i-1); 
                    m_buf[3] = 0;
                    m_buf[4] = 0;
                    m_buf[5] = 0;
                    m_buf[6] = 0;
                    m_buf[7] = 0; // Calc checksum

                    for (int j = 0; j < 7; j++)
                        m_buf[7] += m_buf[j];
                       
                    if (!Serial(m_ahSerial[0], m_buf, 8, 5))
                        return false;
                }

            return true;
        }

		public override bool ReadAllChannels()
		{
            // Streaming mode devices dont support this command very quickly!
            // Use HidReadAllChannels instead

            _Retry = 0;
            // Only Flash ports lower the retry limit; otherwise _RetryLimit keeps whatever value
            // it already had.
            if (m_nPortType == InterfaceHandler.PortType.Flash)
            {
                // EasySense flash loggers have low redundancy since they dont support hid stream timing
                _RetryLimit = 2;
            }
            
            // EasySense E1L doesnt support sack, so must be treated differently
            if (m_nModel != Model.E1L)
            {
                bool bReadOK = false;

                while (_Retry < _RetryLimit)
                {
                    // Fist retry should reveal itself as such
                    _Retry++;

                    // EasySense Interface/Flash
                    if (m_nModel == Model.Interface || m_nModel == Model.Flash)
                    {
                        m_buf[0] = (byte)'A'; 
                        m_buf[1] = (byte)'I';
                        m_buf[2] = 0;
                        m_buf[3] = 0;
                        m_buf[4] = 0;
                        m_buf[5] = 0;
                        m_buf[6] = 0;
                        m_buf[7] = 0; // Calc checksum

                        for (int i = 0 ; i < 7 ; i++)
                            m_buf[7] += m_buf[i];

                        if (!Serial(m_ahSerial[0], m_buf, 
                            8,  // Bytes to be sent
                            11)) // Max bytes that could be returned 
                        {
                            // A failed exchange is followed by a resync before the next try. A
                            // failed resync aborts at once.
                            if (!ReSync()) return false;
                            continue;
                        }

                        // Check the checksum
                        if (!CheckCS(10)) continue;

                        // Clear all excess/unnecessary data, since its a little bit untidy doing it at device level
                        // From the checksum byte 10 on, so channels 4 to 7 read 0
                        for (int i = 10; i < 19; i++)
                        {
                            m_buf[i] = 0x00;
                        }
                    }
                    else // This can only be the EasySense Vision
                    {
                        // Vision USB

                        m_buf[0] = (byte)'A'; 
                        m_buf[1] = (byte)'S';
                        m_buf[2] = 0;
                        m_buf[3] = 0;
                        m_buf[4] = 0;
                        m_buf[5] = 0;
                        m_buf[6] = 0;
                        m_buf[7] = 0; // Calc checksum

                        for (_Index = 0 ; _Index < 7 ; _Index++)
                            m_buf[7] += m_buf[_Index];

                        if (!Serial(m_ahSerial[0], m_buf, 
                            8,  // Bytes to be sent
                            19)) // Max bytes that could be returned 
                        {
                            if (!ReSync()) return false;
                            continue;
                        }

                        // EasySense USB clears out the Analog channel data in order to make it clearer that either a comms error or a sensor failed
                        // EasySense Log(E24) doesnt, and nor do the WiFi devices
                        if (!CheckCS(18))
                        {
                            // Only the USB and WiFi PC Vision models resync after a checksum
                            // failure.
                            if (m_nModel == Model.VisionPCUSB || m_nModel == Model.VisionPCWiFi)
                            {
                                // Do the resync now, but stay in the loop under the ref
                                if (!ReSync()) return false;
                            }
                            continue;
                        }
                    }

                   // Exit loop
                   bReadOK = true;
                   break;
                } // while Retry < RetryLimit

                if (!bReadOK) return false;

               
                // Channel data is 8 big-endian 16-bit values starting at byte 2; for example bytes
                // 0x03 0xE8 give 1000.
                for (_Index = 0 ; _Index < 8 ; _Index++)
                {
                    m_nRawData[_Index] = m_buf[(_Index * 2) + 2] * 256 + m_buf[(_Index * 2) + 2 + 1];
                }
            }
            else // Only EasySense E1L should be using this path
            {
                // We have to call the device once for each flash logger chained

                // Invalidate all channels
                for (int i = 0 ; i < 8 ; i++)
                    m_nRawData[i] = 0;

                for (int i = 0; i < m_ahSerial.Length; i++)
                {
                    m_buf[0] = (byte)'A';
                    m_buf[1] = (byte)'S';
                    m_buf[2] = 0;
                    m_buf[3] = 0;
                    m_buf[4] = 0;
                    m_buf[5] = 0;
                    m_buf[6] = 0;
                    m_buf[7] = 0; // Calc checksum

                    for (int j = 0; j < 7; j++)
                        m_buf[7] += m_buf[j];

                    if (!Serial(m_ahSerial[i],
                        m_buf,
                        8,  // Bytes to be sent
                        19)) // Max bytes that could be returned 
                        return false;

                    // Only the first reading of each logger's reply is used, as channel i.
                    m_nRawData[i] = m_buf[2] * 256 + m_buf[3];
                }
            }

			return true;
		}


        public override bool HidReadAllChannels(InterfaceEasySenseHidStream HidStream)
        {
            // This device supports streaming, so this is a more efficient way to read all the channels

            int[] anMsg;
            // anMsg must hold at least 8 values.
            HidStream.GetNextSamples(out anMsg);

            for (int i = 0; i < 8; i++)
            {
                m_nRawData[i] = anMsg[i];
            }

            return true;
        }


		public override bool GetAnalogueChannelInfo(int nChannel, out string strName, out string strUnits, out float fMin, out float fMax, out int nDps, out SensorClass nSensorClass, out int nSensorID, out bool bIsNoSensor)
		{

            // On failure the outputs get placeholder values of a 0..100 range with 1 dp, and false
            // is returned.
            if (!ReadCalTable(nChannel, 255, ref m_aSensorCalInfo[nChannel])) 
            {
                strName = "";
                strUnits = ""; 
                fMin = 0; 
                fMax = 100; 
                nDps = 1;
                nSensorClass = SensorClass.SC00_NoSensor;
                nSensorID = 0;
                bIsNoSensor = false;
                return false;
            }	

            strName = m_aSensorCalInfo[nChannel].strName;
            strUnits = m_aSensorCalInfo[nChannel].strUnits; 
            // Min/Max are used because a calibration can run in descending order, with fFirst
            // greater than fLast.
            fMin = Math.Min(m_aSensorCalInfo[nChannel].fFirst, m_aSensorCalInfo[nChannel].fLast); 
            fMax = Math.Max(m_aSensorCalInfo[nChannel].fLast, m_aSensorCalInfo[nChannel].fFirst); 
            nDps = m_aSensorCalInfo[nChannel].nDps;
            nSensorClass = m_aSensorCalInfo[nChannel].nSensorClass;
            nSensorID = m_aSensorCalInfo[nChannel].nSensorID;
            bIsNoSensor = m_aSensorCalInfo[nChannel].bIsNoSensor;
			
			return true;
		}
		public override bool GetAnalogueCalibratedValue(int nChannel, out float fCalVal)
		{
			// This uses the last raw value from ReadAllChannels or HidReadAllChannels, so one of
			// them must run first.
			fCalVal = Calibrate(m_nRawData[nChannel], ref m_aSensorCalInfo[nChannel]);
					
			return true;
		}

        public override bool GetReverseCalibratedValue(int nChannel, float fCalVal, out int nRawADC)
        {
            nRawADC = (ReverseCalibValue(fCalVal, ref m_aSensorCalInfo[nChannel]));

            return true;
        }

        public override int GetSettleTime(int nChannel)
        {
            return m_aSensorCalInfo[nChannel].nSettleTime;
        }


        public override bool SensorRailsOff()
        {
            const int nLimit = 3;
            int nRetry = 0;

            while (nRetry < nLimit)
            {
                // Retry setting
                nRetry++;

                m_buf[0] = (byte)'A'; 
                m_buf[1] = (byte)'Q';
                m_buf[2] = 0x04;  // Byte1Param indicates sensor power
                m_buf[3] = 0;
                m_buf[4] = 0;
                m_buf[5] = 0;
                m_buf[6] = 0;
                // 150 is the precomputed sum of 'A','Q' and 0x04; keep it in step with the bytes
                // above.
                m_buf[7] = 150; // Calc checksum
                       
                if (!Serial(m_ahSerial[0], m_buf, 8, 5))
                {
                    if (!ReSync()) return false;
                    continue;
                }

                // Succeeded
                return true;
            }

            return false;
        }
        public override bool SensorRailsOn()
        {
            // Power-on gets more retries than power-off (10 against 3), with a pause after each
            // resync.
            const int nLimit = 10;
            int nRetry = 0;

            while (nRetry < nLimit)
            {
                // Retry setting
                nRetry++;
                
                m_buf[0] = (byte)'A'; 
                m_buf[1] = (byte)'A';
                m_buf[2] = 0;
                m_buf[3] = 0;
                m_buf[4] = 0;
                m_buf[5] = 0;
                m_buf[6] = 0;
                // 130 is the precomputed sum of 'A','A'.
                m_buf[7] = 130; // Calc checksum

                if (Serial(m_ahSerial[0], m_buf, 8, 5))
                {
                    // Succeeded
                    return true;
                }

                if (!ReSync()) return false;

                Thread.Sleep(10);

                // Else retry again, until limit reached
            }

            return false;
        }

        // Real time stream operation (E24, E3 or EasySense)
        public override bool RealTimeStreamStart(TimeSpan tsIntersample)
        {
            // Whilst could work in PC USB mode, doesnt
            if (m_nTransportType != Transports.WiFi)  
            {
                m_bRealTimestreamCommsError = true;
                return false;
            }

            // Empty buffer of any old garbage
            while (true)
            {
                // Without this sleep, we were dropping samples on slower machines
                Thread.Sleep(50);

                int nAvailable;
                
                // Have to do the sleep outside of the try block because we dont want to dump out
                // of streamluxmonitor due to a timeout
                try
                {
                    nAvailable = m_tcpClient.Available;
                }
                catch (IOException)
                {
                    return false;
                }

                if(nAvailable == 0) break;

                byte[] buf = new byte[nAvailable];

                try
                {
                    m_tcpStream.Read(buf, 0, nAvailable);
                }
                 catch (IOException)
                {
                    return false;
                }
            }

            m_bRealTimestreamCommsError = false;

            // EasySense WiFi             
            // Although enhanced intersample is available send 'existing' version on first try
            int nIntersample =  (int)tsIntersample.TotalMilliseconds;
            // The intersample is capped at 1000 ms before bit 12 is OR-ed in, so the flag never
            // collides with the value bits.
            if (nIntersample > 1000) { nIntersample = 1000; }

            // Add bit 12 to indicate to device that we are stream luxmonitor
            // so any log errors should be reported immediately
            nIntersample |= 0x1000; 
                
            // Send command to go into stream mode
            m_buf[0] = (byte)'A'; 
            m_buf[1] = (byte)'W';
            // The value goes out big-endian; for example 500 ms with the flag set is 0x11F4,
            // giving bytes 0x11 and 0xF4.
            m_buf[2] = 0xFF; // Specify all 8 channels
            m_buf[3] = (byte)(nIntersample / 256);
            m_buf[4] = (byte)(nIntersample % 256);
            m_buf[5] = 0;
            m_buf[6] = 0; // Analog mask

            m_buf[7] =  0;
            
            int i;
            for (i = 0 ; i < 7 ; i++)
                m_buf[7] += m_buf[i];

            // Need to get out quickly if comms has the problem,
            // since this function is called a lot when remote operating EasySense WiFi
            if (!Serial(m_ahSerial[0], m_buf, 8, 0))
            {
                m_bRealTimestreamCommsError = true;
                return false;
            }

            return true;
        }
        // Real time stream operation (E24, E3 or EasySense)
        public override bool RealTimeStreamStop()
        {
            if (m_nTransportType != Transports.WiFi) return false;
    
            // EasySense WiFi
            // Send command to go out of stream mode
            m_buf[0] = (byte)'A'; 
            m_buf[1] = (byte)'Q';
            m_buf[2] = 0; 
            m_buf[3] = 0;
            m_buf[4] = 0;
            m_buf[5] = 0;
            m_buf[6] = 0;
            m_buf[7] = 0; // Calc checksum

            for (int i = 0 ; i < 7 ; i++)
                m_buf[7] += m_buf[i];

            // No reply is read because stream data may still be arriving; the drain below clears
            // it instead.
            if (!Serial(m_ahSerial[0], m_buf, 8, 0))
            {
                return false;
            }

            // Empty buffer of any old garbage
            while (true)
            {
                Thread.Sleep(100);

                int nAvailable;
                
                try
                {
                    nAvailable = m_tcpClient.Available;
                }
                catch (IOException)
                {
                    return false;
                }

                if(nAvailable == 0) break;

                byte[] buf = new byte[nAvailable];

                try
                {
                    m_tcpStream.Read(buf, 0, nAvailable);
                }
                 catch (IOException)
                {
                    return false;
                }
            }



            return true;
        }

        // Real time stream operation (E24, E3 or EasySense)
        public override bool RealTimeStreamIsThereData(ref bool bNewData)
        {
            // EasySense WiFi

            bNewData = false;

            if (m_nTransportType != Transports.WiFi) return false;
                // We'll wait until we have a full set of 8 analog channels

            int nAvailable;
                // EasySense handles read itself

                try
                {
                    nAvailable = m_tcpClient.Available;
                }
                catch(IOException)
                {
                    return false;
                }
 
                // 24 bytes is the threshold used for a full set, though only 16 are read per set.
                if (nAvailable < 8 * 3) return true;

                // Else we have 8 analog samples, could be 'older' than requested, however
            bNewData = true;

            return true;
        }

        // Real time stream operation (E24, E3 or EasySense)
        public override bool RealTimeStreamGetData(ref float[] afCalDataSpacedOut, ref bool bNewData)
        {
            if (m_bRealTimestreamCommsError)
                return false;

            bNewData = false;

            // EasySense WiFi
            // Already set
            if (m_nTransportType != Transports.WiFi) return false;
    
            // We'll wait until we have a full set of 8 analog channels
            int nAvailable;

                try
                {
                    nAvailable = m_tcpClient.Available;
                }
                catch(IOException)
                {
                    return false;
                }

                if (nAvailable < 8 * 3) return true;

            // Now fetch 8 (the first 8) samples
            if (!Serial(m_ahSerial[0], m_buf, -1, 8 * 2))
            {
                return false;
            }
            
            // Apply calibration
            int nRaw;
            // afCalDataSpacedOut must have no more than 8 elements, or the reads run past the
            // fetched samples and calibration entries.
            for (int i = 0; i < afCalDataSpacedOut.Length; i++)
            {
                nRaw = m_buf[i * 2] * 256 + m_buf[i * 2 + 1];
                afCalDataSpacedOut[i] = Calibrate(nRaw, ref m_aSensorCalInfo[i]);
            }
            
            // Indicate that data was fetched
            bNewData = true;

   
            return true;
           

        }

        public override bool Timing_Start()
        {
            // Not supported on normal USB devices, but supported over WiFi and VCI
            if (m_nModel != Model.VisionPCUSB)
            {
                m_buf[0] = (byte)'A'; 
                m_buf[1] = (byte)'G';
                // PICHID devices over USB need the SACK checked and a reader thread to buffer
                // timing pairs, and Timing_Stop must stop that thread.
                m_buf[2] = 2;  // Round down divider to next higher power of 2
                m_buf[3] = 4; // Only load 16 readings at a time
                m_buf[4] = 0;
                m_buf[5] = 0;
                m_buf[6] = 0; // Unused on this device
                m_buf[7] = 0; // Calc checksum

                for (int i = 0 ; i < 7 ; i++)
                    m_buf[7] += m_buf[i];
                
                if (m_nTransportType == Transports.WiFi)
                {
                    // EasySense WiFi

                        // let this function work out what RxBytesExpected is
                        if (!Serial(m_ahSerial[0], m_buf, 8, 5))
                            return false;
                    return true;
                }

                // PicHID
                // EasySense USB2
                if (GetInternalCapabilities(IntCapabilities.OverPICHID) == 0)
                {
                    // EasySense USB.  There is no thread for both of these, nor does either rely solely on the timing services
                        if(!Serial (m_ahSerial[0], m_buf, 8, 1))
							return false;
                    return true;
                }

                // This is mainly true of USB2 and VCI
                if (!Serial(m_ahSerial[0], m_buf, 8, 5))
                    return false;

                if(!CheckSACKReturnedAndChecksumOK())
                    return false;

                // More than eight pairs in timing buffer at a time, USB2 and VCI
                // so set up thread
                m_iphtr = new InterfaceEasySensePICHIDTimingReader(this, _VisionHid);
                m_iphtr.StartBuffering();     

                return true;
            }

            // Else its a USB Vision
           
            _HidStream = new InterfaceEasySenseHidStream(this);
            if(!_HidStream.SetupHidTimingStream())
            {
                return false;
            }

            return true;
        }
        public override bool Timing_Stop()
        {
            // EasySense E24/E3 over WiFi
            if (m_nTransportType == Transports.WiFi)
            {
                // The same 'A','Q',0 as the stream's stop: edges still on their way and the
                // reply are drained with it, so they cannot be taken for later replies.
                if (!RealTimeStreamStop())
                    return false;
            }
            else if (m_nModel == Model.VisionPCUSB)
            {
                // Vision go thru drivers, so continue to do so
                if (!_HidStream.StopTiming()) 
                    return false;

            }
            else // EasySense GP2D12/Contact Closure dont go thru drivers
            {
                // The buffering thread is stopped before the stop command so it does not consume
                // the reply.
                if (GetInternalCapabilities(IntCapabilities.OverPICHID) == 1)
                {
                    // Shut down thread
                    m_iphtr.StopBuffering();
                }

                // Otherwise its a pure PIC, because it just waits to obtain a connection
                m_buf[0] = (byte)'A'; 
                m_buf[1] = (byte)'Q';
                m_buf[2] = 0; 
                m_buf[3] = 0;
                m_buf[4] = 0;
                m_buf[5] = 0;
                m_buf[6] = 0;
                m_buf[7] = 0; // Calc checksum

                for (int i = 0 ; i < 7 ; i++)
                    m_buf[7] += m_buf[i];

                if (!Serial(m_ahSerial[0], m_buf, 8, 5))
                    return false;
                
                // Empty buffer of any old garbage
                if (m_nPortType == InterfaceHandler.PortType.ComPort)
                {
                    Win32.PurgeComm(m_ahSerial[0], Win32.PURGE_RXCLEAR);
                }
                else
                {
                    if (m_nModel == Model.PrimaryLogger)
                    {
                        _VisionHid.FlushBuffers();
                    }
                    else
                    { 
                        if (m_nPortType == InterfaceHandler.PortType.USBPort)
                        {
                            if (GetInternalCapabilities(IntCapabilities.OverPICHID) != 1)
                            {
                                Win32.FT_W32_PurgeComm(m_ahSerial[0], Win32.PURGE_RXCLEAR);
                            }
                        }
                        else
                        {
                            int nReturnedBytes;

                            unsafe
                            {
                                // Non-USB, non-COM ports are flushed with a raw DeviceIoControl;
                                // the control code is kept as given.
                                Win32.DeviceIoControl(m_ahSerial[0], 0x22200C, null, 0, null, 0, &nReturnedBytes, null);
                            }


                        }
                    }
                
                }
                
            }
            return true; // Success
        }

	}
}
