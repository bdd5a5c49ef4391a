/*
 * Drives a four-channel data logger over a Win32 serial port. It sends short byte commands and
 * reads fixed-length replies through one private Serial helper and one shared 1024-byte scratch
 * buffer. Open or OpenInitial first configures the port, probes the unit and checks its firmware
 * byte, then copies the PC clock to it; every other device call needs that open handle. A download
 * is a strict sequence: a retrieve-open call reads sensor IDs, loads calibration tables and works
 * out channels, interval, start time and count, then sample calls pull readings in 128-reading
 * blocks and calibrate them. Remote logging and timing upload helper program files from the
 * application folder; many other members return fixed answers or throw.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using JalreNex;

namespace CalroVan
{
    /// <summary>
    /// The interface to a SenseAndControl datahub.
    /// </summary>
    public class InterfaceSenseAndControl : InterfaceBase
    {
        /// <summary>
        /// Size of each per-channel block fetched during download, and also the value of
        /// m_nRetrieveData_BufIndex that means the current block is used up.
        /// </summary>
        private const int nBufSize = 128;
        private string m_strComPort;
        /// <summary>
        /// Win32 handle to the port. It holds -1 (INVALID_HANDLE_VALUE) whenever closed, which
        /// OpenCOM and Close both test before acting.
        /// </summary>
        private IntPtr m_hSerial;
        /// <summary>
        /// Set only after OpenCOM has confirmed the reply byte is 4, so it reads 4 after a
        /// successful open and 0 before any.
        /// </summary>
        private int m_nFirmwareVersion;
        /// <summary>
        /// Scratch buffer for every command and reply. Serial writes from its start and reads back
        /// into its start, so each reply overwrites the command just sent, and LoadCalTable also
        /// fills it from files. Values needed later must be copied out before the next call, and
        /// calls on one instance must not overlap.
        /// </summary>
        private byte[] m_buf;
        /// <summary>
        /// Calibration data per physical channel 0..3, filled by LoadCalTable and read by Calibrate
        /// and ReverseCalibValue. The live-reading path and the download path both write into these
        /// same slots.
        /// </summary>
        private InterfaceBase.SensorCalInfo[] m_aSensorCalInfo;
        /// <summary>
        /// Live readings from ReadAllChannels on the 0..1023 scale, indexed by physical channel.
        /// </summary>
        private int[] m_nRawData;
        private bool m_bDeleteAfterDownload;
        private int m_nRetrieveDataSetNumChannels;
        private TimeSpan m_tsRetrieveDataSetTimeSpan;
        /// <summary>
        /// Bit n is set when physical channel n has a sensor. It is built in RetrieveOpenCommon and
        /// walked by the download channel-info and sample methods, so only populated channels are
        /// reported, in ascending order.
        /// </summary>
        private byte m_cRetrieveDataSetChannels;
        private int m_nRetrieveDataSetNumReadings;
        private DateTime m_dtRetrieveDataSetStartTime;
        /// <summary>
        /// Absolute number of the next reading to return during download; multiplied by the packet
        /// size it gives each block's logger address offset.
        /// </summary>
        private int m_nRetrieveData_Index;
        /// <summary>
        /// One block of readings per physical channel, already scaled to 0..1023; rows for channels
        /// without a sensor are left untouched.
        /// </summary>
        private int[,] m_nRetrieveData_Buffers;
        private int m_nRetrieveData_BufIndex;
        private string m_strRetrieveDescription;
        /// <summary>
        /// True when the logger reports the two-byte reading format. It selects the request
        /// addresses and the packet size (2 bytes against 1) used throughout a download.
        /// </summary>
        private bool m_bRetrieveData_TenBit;
        private string m_strAppStartupPath;

        /// <summary>
        /// Only stores settings and allocates buffers; no port is opened until Open or OpenInitial
        /// runs.
        /// </summary>
        public InterfaceSenseAndControl(string strComPort, string strAppStartupPath, bool bShareLocalLogger, string strLocalShareName)
        {
            m_hSerial = new IntPtr(-1);         // INVALID_HANDLE_VALUE
            m_strComPort = strComPort;
            m_bShareLocalInterface = bShareLocalLogger;
            m_strLocalInterfaceShareName = strLocalShareName;

            // Four slots, matching the four analogue channels declared in m_caps_SaC.
            m_aSensorCalInfo = new InterfaceBase.SensorCalInfo[4];
            m_nRawData = new int[4];
            m_buf = new byte[1024];

            // Block buffers: 4 channels by 128 readings.
            m_nRetrieveData_Buffers = new int[4, nBufSize];
            m_strAppStartupPath = strAppStartupPath;
        }

        /// <summary>
        /// Open the interface.
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            // Port setup must succeed first, because SetTime writes straight to m_hSerial.
            if (!OpenCOM(false))
            {
                return false;
            }
            if (!SetTime())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Differs from Open only in the flag passed to OpenCOM; the port setup and clock step are
        /// the same.
        /// </summary>
        public override bool OpenInitial()
        {
            if (!OpenCOM(true))
            {
                return false;
            }
            if (!SetTime())
            {
                return false;
            }
            return true;
        }

        private bool SetTime()
        {
            // Put the logger's clock to be the same as the PC's
            DateTime dt = DateTime.Now;

            // Nine-byte frame: a command byte and a zero, then hour, minute, second, month, day,
            // the year modulo 100 and the .NET DayOfWeek value (Sunday is 0). A year ending in 07
            // is sent as 7. Because no reply byte is requested, Serial returns true here without
            // checking the write.
            m_buf[0] = 0x15;
            m_buf[1] = 0x00;
            m_buf[2] = (byte)(dt.Hour);
            m_buf[3] = (byte)(dt.Minute);
            m_buf[4] = (byte)(dt.Second);
            m_buf[5] = (byte)(dt.Month);
            m_buf[6] = (byte)(dt.Day);
            m_buf[7] = (byte)(dt.Year % 100);
            m_buf[8] = (byte)dt.DayOfWeek;
            if (!Serial(m_buf, 9, 0)) return false;
            return true;
        }

        /// <summary>
        /// Open the COM port
        /// </summary>
        /// <param name="bShowEnhancedDialogue"></param>
        /// <returns></returns>
        private bool OpenCOM(bool bShowEnhancedDialogue)
        {
            Win32.DCB dcb = new Win32.DCB();
            // Win32 expects DCBlength set before the structure is passed to GetCommState.
            dcb.DCBlength = Marshal.SizeOf(typeof(Win32.DCB));

            // A handle left open from an earlier call is reused as it is, skipping creation,
            // timeouts and line settings; only the probe and firmware check below run again.
            if ((int)m_hSerial == -1)       // INVALID_HANDLE_VALUE
            {
                // Requests read and write access (0x80000000 | 0x40000000), no sharing (0) and
                // OPEN_EXISTING (3). The port must therefore already exist, and the call fails
                // while another handle holds it.
                m_hSerial = Win32.CreateFile(m_strComPort, 0x80000000 | 0x40000000, 0, 0, 3, 0, 0);
                int i = Marshal.GetLastWin32Error();
                if ((int)m_hSerial == -1)   // INVALID_HANDLE_VALUE
                {
                    RTLHelp.RTLMessageBoxShow(MT.LU("ISAC_E1_B") + " " + m_strComPort, MT.LU("ISAC_E1_H"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // These timeouts bound every ReadFile in Serial: 20 ms per requested byte plus 500
                // ms, so an 8-byte reply may take up to 660 ms before Serial sees a short count
                // and fails. Writes get 10 ms per byte plus 500 ms, and ReadIntervalTimeout 0 sets
                // no gap limit between bytes.
                Win32.COMMTIMEOUTS cto = new Win32.COMMTIMEOUTS();
                cto.ReadIntervalTimeout = 0;            
                cto.ReadTotalTimeoutMultiplier = 20;     
                cto.ReadTotalTimeoutConstant = 500;   
                cto.WriteTotalTimeoutMultiplier = 10;    
                cto.WriteTotalTimeoutConstant = 500;   
                Win32.SetCommTimeouts(m_hSerial, ref cto);

                Win32.GetCommState(m_hSerial, ref dcb);
                // Line settings are 9600 baud, 8 data bits, no parity and StopBits 2, which in a
                // DCB selects two stop bits. There is no CTS/DSR or XON/XOFF flow control, and DTR
                // and RTS are held on (control value 1 = enable).
                dcb.BaudRate = 9600;
                dcb.fBinary = 1;
                dcb.fParity = 0;
                dcb.fOutxCtsFlow = 0;
                dcb.fOutxDsrFlow = 0;
                dcb.fDtrControl = 1;                // true
                dcb.fDsrSensitivity = 0;
                dcb.fTXContinueOnXoff = 1;
                dcb.fOutX = 0;
                dcb.fInX = 0;
                dcb.fErrorChar = 0;
                dcb.fNull = 0;
                dcb.fRtsControl = 1;                // true
                dcb.fAbortOnError = 0;
                dcb.ByteSize = 8;
                dcb.Parity = 0;
                dcb.StopBits = 2;
                Win32.SetCommState(m_hSerial, ref dcb);
            }

            DialogResult dr = DialogResult.None;
            bool bLookingGood = false;

            // Both queues are purged so stale bytes cannot be taken as the reply; then one 0xFF
            // byte is sent and one byte read. Only a reply of 0x56 breaks out; otherwise the error
            // dialog runs, and the loop repeats for as long as the user picks Retry.
            do
            {
                Win32.PurgeComm(m_hSerial, Win32.PURGE_RXCLEAR);
                Win32.PurgeComm(m_hSerial, 4);           // PURGE_TXCLEAR 4

                // Is this a SenseandControl instrument?
                m_buf[0] = 0xFF;
                if (Serial(m_buf, 1, 1))
                {
                    if (m_buf[0] == 0x56)       // version query successful
                    {
                        bLookingGood = true;
                        break;
                    }
                }
                string[] list = new string[] { MT.LU("ISAC_E2_B") };
                DialogInitialCommsError dlgE2 = new DialogInitialCommsError(list);
                dr = dlgE2.ShowDialog();
                // Lets the window repaint after the modal dialog closes, before the next probe is
                // sent.
                Application.DoEvents();
            } while(dr == DialogResult.Retry);

            // When the probe never succeeded, the port is closed in both branches. A Cancel answer
            // returns true and any other answer returns false, so true here does not by itself
            // mean the handle is open.
            if (!bLookingGood)
            {
                if (dr == DialogResult.Cancel)
                {
                    Close();
                    return true;
                }
                Close();
                return false;
            }

            // Interrogate the firmware version
            m_buf[0] = 0x05;
            // A failed read closes the port, so the handle is not left open after a partial setup.
            if (!Serial(m_buf, 1, 1))
            {
                Close();
                return false;
            }

            // Should be 4
            if (m_buf[0] != 4)
            {
                RTLHelp.RTLMessageBoxShow(MT.LU("ISAC_E3_B"), MT.LU("ISAC_E3_H"));
                Close();
                return false;
            }

            // Only reached with m_buf[0] equal to 4.
            m_nFirmwareVersion = m_buf[0];
            return true;
        }

        /// <summary>
        /// There is no wireless link on this interface, so this reports success without any action.
        /// </summary>
        public override bool DisableWiFiDiscovery(bool State) { return true; }

        public override void Close()
        {
            // Can be called repeatedly: CloseHandle runs only for a live handle, and the field is
            // reset to -1 either way.
            if ((int)m_hSerial != -1)       // INVALID_HANDLE_VALUE
            {
                Win32.CloseHandle(m_hSerial);
            }
            m_hSerial = new IntPtr(-1);     // INVALID_HANDLE_VALUE
        }

        /// <summary>
        /// These three members return fixed values without touching the port.
        /// </summary>
        public override string GetTempFile()
        {
            return "";
        }

        public override uint CheckPicForData()
        {
            return 0;
        }

        public override int GetUnitType()
        {
            return 0;
        }

        /// <summary>
        /// GetCapabilities
        /// </summary>
        /// <returns></returns>
        public override InterfaceBase.Capabilities GetCapabilities()
        {
            // Returns the single static capabilities object declared at the end of the class.
            return m_caps_SaC;
        }

        public override int GetSpecialCaseTest(InterfaceBase.SpecialCaseTests nTest)
        {
            return 0;
        }

        /// <summary>
        /// Very simple version for getting the basic durations.  Simple = current + voltage.
        /// </summary>
        /// <param name="aRti"></param>
        public override void GetBasicRealTimeChoices(out BasicRTI[] aRti)
        {
            // Fills 30 preset entries, each with a label, a total duration, an intersample
            // interval and a sample count. The count is the duration divided by the interval: 10 s
            // / 50 ms = 200, 1 h / 5 s = 720 and 35 days / 1 h = 840. The array is sized exactly
            // for the 30 entries added, so adding one means enlarging it.
            int i = 0;
            aRti = new InterfaceBase.BasicRTI[30];

            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S11"), new TimeSpan(0, 0, 0, 10, 0),
                new TimeSpan(0, 0,0,0, 50), 200, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S12"), new TimeSpan(0, 0, 0, 20, 0),
                new TimeSpan(0, 0,0,0, 50), 400, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S13"), new TimeSpan(0, 0, 0, 30, 0),
                new TimeSpan(0, 0,0,0, 50), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S14"), new TimeSpan(0, 0, 1, 0, 0),
                new TimeSpan(0, 0,0,0,100), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S15"), new TimeSpan(0, 0, 2, 0, 0),
                new TimeSpan(0, 0,0,0,200), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S16"), new TimeSpan(0, 0, 5, 0, 0),
                new TimeSpan(0, 0,0,0,500), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S17"), new TimeSpan(0, 0, 10, 0, 0),
                new TimeSpan(0, 0,0, 1, 0), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S18"), new TimeSpan(0, 0, 20, 0, 0),
                new TimeSpan(0, 0,0, 2, 0), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S19"), new TimeSpan(0, 0, 30, 0, 0),
                new TimeSpan(0, 0,0, 2, 0), 900, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S20"), new TimeSpan(0, 1, 0, 0, 0),
                new TimeSpan(0, 0,0, 5, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S21"), new TimeSpan(0, 2, 0, 0, 0),
                new TimeSpan(0, 0,0,10, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S22"), new TimeSpan(0, 3, 0, 0, 0),
                new TimeSpan(0, 0,0,20, 0), 540, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S23"), new TimeSpan(0, 4, 0, 0, 0),
                new TimeSpan(0, 0,0,20, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S24"), new TimeSpan(0, 5, 0, 0, 0),
                new TimeSpan(0, 0,0,20, 0), 900, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S25"), new TimeSpan(0, 6, 0, 0, 0),
                new TimeSpan(0, 0,0,30, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S26"), new TimeSpan(0, 7, 0, 0, 0),
                new TimeSpan(0, 0,0,30, 0), 840, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S27"), new TimeSpan(0, 8, 0, 0, 0),
                new TimeSpan(0, 0,0,30, 0), 960, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S28"), new TimeSpan(0, 12, 0, 0, 0),
                new TimeSpan(0, 0,1, 0, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S29"), new TimeSpan(1, 0, 0, 0, 0),
                new TimeSpan(0, 0,2, 0, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S30"), new TimeSpan(2, 0, 0, 0, 0),
                new TimeSpan(0, 0,5, 0, 0), 576, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S31"), new TimeSpan(3, 0, 0, 0, 0),
                new TimeSpan(0, 0,5, 0, 0), 864, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S32"), new TimeSpan(4, 0, 0, 0, 0),
                new TimeSpan(0, 0,10, 0, 0), 576, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S33"), new TimeSpan(5, 0, 0, 0, 0),
                new TimeSpan(0, 0,10, 0, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S34"), new TimeSpan(6, 0, 0, 0, 0),
                new TimeSpan(0, 0,10, 0, 0), 864, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S35"), new TimeSpan(7, 0, 0, 0, 0),
                new TimeSpan(0, 0,20, 0, 0), 504, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S36"), new TimeSpan(10, 0, 0, 0, 0),
                new TimeSpan(0, 0,20, 0, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S37"), new TimeSpan(14, 0, 0, 0, 0),
                new TimeSpan(0, 0,30, 0, 0), 672, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S38"), new TimeSpan(21, 0, 0, 0, 0),
                new TimeSpan(0, 1,0, 0, 0), 504, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S39"), new TimeSpan(28, 0, 0, 0, 0),
                new TimeSpan(0, 1,0, 0, 0), 672, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S40"), new TimeSpan(35, 0, 0, 0, 0),
                new TimeSpan(0, 1,0, 0, 0), 840, 8);
        }

        public override void GetAdvancedDurations(out BasicRTI[] aRti)
        {
            // Builds the same 30 durations, intervals and counts as GetBasicRealTimeChoices;
            // changing one table without the other makes the two lists differ.
            int i = 0;
            aRti = new InterfaceBase.BasicRTI[30];

            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S11"), new TimeSpan(0, 0, 0, 10, 0),
                new TimeSpan(0, 0, 0, 0, 50), 200, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S12"), new TimeSpan(0, 0, 0, 20, 0),
                new TimeSpan(0, 0, 0, 0, 50), 400, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S13"), new TimeSpan(0, 0, 0, 30, 0),
                new TimeSpan(0, 0, 0, 0, 50), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S14"), new TimeSpan(0, 0, 1, 0, 0),
                new TimeSpan(0, 0, 0, 0, 100), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S15"), new TimeSpan(0, 0, 2, 0, 0),
                new TimeSpan(0, 0, 0, 0, 200), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S16"), new TimeSpan(0, 0, 5, 0, 0),
                new TimeSpan(0, 0, 0, 0, 500), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S17"), new TimeSpan(0, 0, 10, 0, 0),
                new TimeSpan(0, 0, 0, 1, 0), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S18"), new TimeSpan(0, 0, 20, 0, 0),
                new TimeSpan(0, 0, 0, 2, 0), 600, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S19"), new TimeSpan(0, 0, 30, 0, 0),
                new TimeSpan(0, 0, 0, 2, 0), 900, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S20"), new TimeSpan(0, 1, 0, 0, 0),
                new TimeSpan(0, 0, 0, 5, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S21"), new TimeSpan(0, 2, 0, 0, 0),
                new TimeSpan(0, 0, 0, 10, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S22"), new TimeSpan(0, 3, 0, 0, 0),
                new TimeSpan(0, 0, 0, 20, 0), 540, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S23"), new TimeSpan(0, 4, 0, 0, 0),
                new TimeSpan(0, 0, 0, 20, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S24"), new TimeSpan(0, 5, 0, 0, 0),
                new TimeSpan(0, 0, 0, 20, 0), 900, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S25"), new TimeSpan(0, 6, 0, 0, 0),
                new TimeSpan(0, 0, 0, 30, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S26"), new TimeSpan(0, 7, 0, 0, 0),
                new TimeSpan(0, 0, 0, 30, 0), 840, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S27"), new TimeSpan(0, 8, 0, 0, 0),
                new TimeSpan(0, 0, 0, 30, 0), 960, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S28"), new TimeSpan(0, 12, 0, 0, 0),
                new TimeSpan(0, 0, 1, 0, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S29"), new TimeSpan(1, 0, 0, 0, 0),
                new TimeSpan(0, 0, 2, 0, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S30"), new TimeSpan(2, 0, 0, 0, 0),
                new TimeSpan(0, 0, 5, 0, 0), 576, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S31"), new TimeSpan(3, 0, 0, 0, 0),
                new TimeSpan(0, 0, 5, 0, 0), 864, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S32"), new TimeSpan(4, 0, 0, 0, 0),
                new TimeSpan(0, 0, 10, 0, 0), 576, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S33"), new TimeSpan(5, 0, 0, 0, 0),
                new TimeSpan(0, 0, 10, 0, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S34"), new TimeSpan(6, 0, 0, 0, 0),
                new TimeSpan(0, 0, 10, 0, 0), 864, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S35"), new TimeSpan(7, 0, 0, 0, 0),
                new TimeSpan(0, 0, 20, 0, 0), 504, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S36"), new TimeSpan(10, 0, 0, 0, 0),
                new TimeSpan(0, 0, 20, 0, 0), 720, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S37"), new TimeSpan(14, 0, 0, 0, 0),
                new TimeSpan(0, 0, 30, 0, 0), 672, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S38"), new TimeSpan(21, 0, 0, 0, 0),
                new TimeSpan(0, 1, 0, 0, 0), 504, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S39"), new TimeSpan(28, 0, 0, 0, 0),
                new TimeSpan(0, 1, 0, 0, 0), 672, 8);
            aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S40"), new TimeSpan(35, 0, 0, 0, 0),
                new TimeSpan(0, 1, 0, 0, 0), 840, 8);
        }



        public override void GetAdvancedRealTimeIntersamples(out AdvancedII[] aAii)
        {
            // Seventeen intersample choices from 50 ms to 60 minutes; the first matches the 50 ms
            // minimum declared in m_caps_SaC.
            int i = 0;
            aAii = new AdvancedII[17];

            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S14"), new TimeSpan(0, 0, 0,0, 50), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S15"), new TimeSpan(0, 0, 0,0, 100), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S16"), new TimeSpan(0, 0, 0,0, 200), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S17"), new TimeSpan(0, 0, 0,0, 500), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S18"), new TimeSpan(0, 0, 0,1, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S19"), new TimeSpan(0, 0, 0,2, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S20"), new TimeSpan(0, 0, 0,5, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S21"), new TimeSpan(0, 0, 0,10, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S22"), new TimeSpan(0, 0, 0,20, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S23"), new TimeSpan(0, 0, 0, 30, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S24"), new TimeSpan(0, 0, 1,0, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S25"), new TimeSpan(0, 0, 2,0, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S26"), new TimeSpan(0, 0, 5,0, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S27"), new TimeSpan(0, 0, 10,0, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S28"), new TimeSpan(0, 0, 20,0, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S29"), new TimeSpan(0, 0, 30, 0, 0), 8);
            aAii[i++] = new AdvancedII(MT.LU("IG_INT_S30"), new TimeSpan(0, 0, 60, 0, 0), 8);
        }

        public override void GetScopeIntersamples(out ScopeInfo[] aSi)
        {
            // Five scope intervals, from 20 ms to 500 ms.
            int i = 0;
            aSi = new ScopeInfo[5];

            aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0,0, 20), 8);
            aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0,0, 50), 8);
            aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0,0, 100), 8);
            aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0,0, 200), 8);
            aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0,0, 500), 8);
        }

        /// <summary>
        /// Nothing is sent to the logger; the mode change is simply reported as accepted.
        /// </summary>
        public override bool IndicateProgramMode(InterfaceBase.ProgramMode pm)
        {
            return true;
        }

        public override bool SetupRemote(InterfaceBase.TriggerOnType nTriggerOn, DateTime dtStart,
            InterfaceBase.TriggerComparisonType nTriggerComparison,
            int nAnalogueTriggerChannel, float fAnalogueValue,
            InterfaceBase.TriggerDigitalChannelType nDigitalTriggerChannel,
            InterfaceBase.TriggerPrePositionType nPreTriggerPos,
            TimeSpan tsInterval, int nChannelsToLog, int nLogsToTake)        // 0 = infinity
        {
            // Forwards every argument to SetupRemoteLog with a final byte of 0.
            return SetupRemoteLog(nTriggerOn, dtStart, nTriggerComparison,
                nAnalogueTriggerChannel, fAnalogueValue,
                nDigitalTriggerChannel,
                nPreTriggerPos,
                tsInterval, nChannelsToLog, nLogsToTake, 0);
        }


        public override bool SetupFastScopeScan(InterfaceBase.TriggerOnType nTriggerOn, DateTime dtStart,
            InterfaceBase.TriggerComparisonType nTriggerComparison,
            int nAnalogueTriggerChannel, float fAnalogueValue,
            InterfaceBase.TriggerDigitalChannelType nDigitalTriggerChannel,
            InterfaceBase.TriggerPrePositionType nPreTriggerPos,
            TimeSpan tsInterval, int nChannelsToLog,
            int nLogsToTake, InterfaceBase.ScanCommsAction nScanCommsAction, AutoResetEvent areLogFinished)     // 0 = infinity
        {
            // Throws on every call, so any caller reaching it sees an exception rather than a
            // false result.
            throw new ApplicationException("Not expected to be called");
        }


        private bool SetupRemoteLog(InterfaceBase.TriggerOnType nTriggerOn, DateTime dtStart,
            InterfaceBase.TriggerComparisonType nTriggerComparison,
            int nAnalogueTriggerChannel, float fAnalogueValue,
            InterfaceBase.TriggerDigitalChannelType nDigitalTriggerChannel,
            InterfaceBase.TriggerPrePositionType nPreTriggerPos,
            TimeSpan tsInterval, int nChannelsToLog, int nLogsToTake, byte cByte9)
        {
            // Builds a 48-byte settings block, then runs a fixed sequence. It checks that
            // remote.dlp exists, sends a 7-byte header and the whole file, then a second header
            // and the settings block, may show a notice, and sends a closing 3-byte command. Any
            // Serial failure stops the sequence at that step, and a digital trigger returns false
            // before anything is sent.
            byte[] config = new byte[48];

            config[14] = 0;         // byte 14
            config[0] = 0x04;

            // The log count is offset by 0x800 and stored low byte first: 100 logs gives 0x864, so
            // config[1] is 0x64 and config[2] is 0x08.
            int i = 0x800 + nLogsToTake;
            config[1] = (byte)(i % 256);
            config[2] = (byte)(i / 256);

            
            // The trigger type is encoded in bytes 3 and 5. Time and Analogue also fill their own
            // fields, while None and EnterPressed leave only zeros.
            switch (nTriggerOn)
            {
                case InterfaceBase.TriggerOnType.None:
                case InterfaceBase.TriggerOnType.EnterPressed:
                    config[3] = 0;
                    config[5] = 0;
                    break;
                case InterfaceBase.TriggerOnType.Time:
                    config[3] = 0;
                    config[5] = 1;
                    config[25] = 0;         // ms
                    // Start-time fields go into bytes 26..31 as hour, minute, second, month, day
                    // and two-digit year, with the millisecond byte forced to 0.
                    config[26] = (byte)(dtStart.Hour);
                    config[27] = (byte)(dtStart.Minute);
                    config[28] = (byte)(dtStart.Second);
                    config[29] = (byte)(dtStart.Month);
                    config[30] = (byte)(dtStart.Day);
                    i = dtStart.Year;
                    config[31] = (byte)(dtStart.Year % 100);
                    config[32] = 0x80;            // NUM_LOGS
                    break;
                case InterfaceBase.TriggerOnType.Analogue:
                    // A comparison type not listed leaves config[3] at its zero default, the same
                    // value as Lower.
                    switch (nTriggerComparison)
                    {
                        // ANALOGUE
                        case InterfaceBase.TriggerComparisonType.Higher:
                        case InterfaceBase.TriggerComparisonType.RisingEdge:
                            config[3] = 1;
                            break;
                        case InterfaceBase.TriggerComparisonType.Lower:
                        case InterfaceBase.TriggerComparisonType.FallingEdge:
                            config[3] = 0;
                            break;
                    }
                    config[5] = 3;  //(X)T_CHAN
                    config[6] = (byte)nAnalogueTriggerChannel;  //(X)T_STRT_CHAN
                    // The threshold is reverse-calibrated to the 0..1023 raw scale and divided by
                    // 4 to fit one byte: raw 600 becomes 150. It uses whatever table the channel
                    // slot last received, so a calibration load must come first. The index must be
                    // 0..3 or the array access throws.
                    i = ReverseCalibValue(fAnalogueValue, ref m_aSensorCalInfo[nAnalogueTriggerChannel]);
                    i /= 4;
                    config[7] = (byte)i;
                    break;
                case InterfaceBase.TriggerOnType.Digital:
                    return false;
            }
            // Intervals of 2 s or more are sent as hours, minutes and seconds in bytes 34..36 with
            // byte 4 set to 0x09. TimeSpan.Hours excludes whole days, so a 25 h interval is sent
            // as 1 h. Shorter intervals go as a 4-byte little-endian millisecond count: 500 ms
            // gives 0xF4, 0x01, 0, 0.
            if (tsInterval.TotalSeconds >= 2)
            {
                config[4] = 0x09;
                config[39] = 0;  // ms
                config[37] = 0;  // hh
                config[38] = 0;  // mm
                config[34] = (byte)(tsInterval.Hours);
                config[35] = (byte)(tsInterval.Minutes);
                config[36] = (byte)(tsInterval.Seconds);
                config[33] = 0; // PERIOD (ms)
            }
            else
            {
                config[4] = 0x00;

                // ms
                if(true)
                {
                    int nVal = (int)tsInterval.TotalMilliseconds;

                    // Encode 4 Bytes
                    config[8] = (byte)(nVal % 256);
                    nVal = nVal / 256;
                    config[9] = (byte)(nVal % 256);
                    nVal = nVal / 256;
                    config[10] = (byte)(nVal % 256);
                    nVal = nVal / 256;
                    config[11] = (byte)(nVal % 256);
                }
            }



            // Channel Modes (Bytes 12-23)
            config[12] = 0; config[13] = 8;
            config[16] = 0; config[17] = 8;
            config[18] = 0; config[19] = 12;
            config[20] = 0; config[21] = 16;
            config[22] = 0; config[23] = 20;

            config[24] = 0x01;



            // The helper program is looked up relative to the application's startup folder;
            // without it nothing is sent and the method returns false.
            string strLogStreamFilePath = m_strAppStartupPath + "\\SaC_Support\\Downloads\\remote.dlp";

            if (!File.Exists(strLogStreamFilePath))
            {
                RTLHelp.RTLMessageBoxShow(MT.LU("ISAC_E5_B"));
                return false;
            }


            // Get the file
            FileStream fss = new FileStream(strLogStreamFilePath, FileMode.Open, FileAccess.Read);
            // The whole file is read into memory in one Read call, and its length sizes the header
            // range below.
            int nFileLen = (int)fss.Length;

            // Read and dispatch
            byte[] bufProgram = new byte[nFileLen];
            fss.Read(bufProgram, 0, nFileLen);
            fss.Close();

            int nNumToSend = nFileLen;

            // Bytes 3..4 hold 0xC000 plus the length, high byte first, and bytes 5..6 hold 0xC000,
            // so the range spans exactly the file: 300 bytes gives 0xC1, 0x2C then 0xC0, 0x00. The
            // same end-then-start pair layout appears in the read requests, where the reply length
            // equals end minus start.
            m_buf[0] = 0x80;
            m_buf[1] = 0xFE;
            m_buf[2] = 0x27;            // program download - individual
            m_buf[3] = (byte)((0xc000 + nNumToSend) / 256);
            m_buf[4] = (byte)((0xc000 + nNumToSend) % 256);
            m_buf[5] = (byte)((0xc000 + 0x000000) / 256);
            m_buf[6] = (byte)((0xc000 + 0x000000) % 256);

            if (!Serial(m_buf, 7, 0)) return false;

            // Write it
            if (!Serial(bufProgram, nNumToSend, 0)) return false;

            // The second header uses the same pair layout: 0x0680 - 0x0650 = 0x30 = 48 bytes, the
            // size of the config block sent next.
            m_buf[0] = 0x80;
            m_buf[1] = 0xFE;
            m_buf[2] = 0x27;
            m_buf[3] = 0x06;
            m_buf[4] = 0x80;
            m_buf[5] = 0x06;
            m_buf[6] = 0x50;
            if (!Serial(m_buf, 7, 0)) return false;

            // Write it
            if (!Serial(config, 48, 0)) return false;

            // The notice appears after the settings are written; the closing command is sent only
            // after the user dismisses the message box.
            if (nTriggerOn == InterfaceBase.TriggerOnType.Time ||
                (nTriggerOn == InterfaceBase.TriggerOnType.Analogue && tsInterval.TotalSeconds >= 2))
            {
                RTLHelp.RTLMessageBoxShow(MT.LU("ISAC_E6_B"));
            }

            m_buf[0] = 0xC0;
            m_buf[1] = 0xC0;
            m_buf[2] = 0x00;
            if (!Serial(m_buf, 3, 0)) return false;


            return true;
        }


        /// <summary>
        /// RetrieveDataSet_Open
        /// </summary>
        /// <param name="nRetrieveType"></param>
        /// <returns></returns>
        public override bool RetrieveDataSet_Open(out RetrieveDataType nRetrieveType)
        {
            // Both open calls share RetrieveOpenCommon and differ only in the flag stored here and
            // the bool passed in.
            m_bDeleteAfterDownload = false;
            return RetrieveOpenCommon(out nRetrieveType, true);
        }

        public override bool RetrieveLastDataSetWithDelete_Open(out RetrieveDataType nRetrieveType)
        {
            m_bDeleteAfterDownload = true;
            return RetrieveOpenCommon(out nRetrieveType, false);       // true  = ask which channel
        }

        private bool RetrieveOpenCommon(out RetrieveDataType nRetrieveType, bool bAskWhichChannels)       // true  = ask which channel
        {
            // Reads the stored run's description in a fixed order: format, sensor IDs, interval,
            // start time, then reading count. Each step is a 7-byte read request whose reply lands
            // in m_buf. The type is always Continuous and the description empty. A short reply
            // returns false and leaves the later fields unchanged, so the sample methods give no
            // sound result after a false.
            nRetrieveType = RetrieveDataType.Continuous;
            m_strRetrieveDescription = "";

            // Check for packed format
            m_buf[0] = 0x81;
            m_buf[1] = 0xFE;
            m_buf[2] = 0x27;
            m_buf[3] = 0x06;
            m_buf[4] = 0x5F;
            m_buf[5] = 0x06;
            m_buf[6] = 0x5E;

            // Requests the range 0x065F..0x065E, one byte; any non-zero value selects the two-byte
            // (ten-bit) format.
            if (!Serial(m_buf, 7, 1)) return false;
            if (m_buf[0] != 0x00)
            {
                // 10 bit
                m_bRetrieveData_TenBit = true;
            }
            else
            {
                m_bRetrieveData_TenBit = false;
            }


            // The sensor-ID location depends on the format. Either range spans 8 bytes (0x3815 -
            // 0x380D or 0x0680 - 0x0678): four low bytes followed by four high bytes.
            m_buf[0] = 0x81;
            m_buf[1] = 0xFE;
            m_buf[2] = 0x27;
            if (m_bRetrieveData_TenBit)
            {
                m_buf[3] = 0x38;
                m_buf[4] = 0x15;
                m_buf[5] = 0x38;
                m_buf[6] = 0x0D;
            }
            else
            {
                m_buf[3] = 0x06;
                m_buf[4] = 0x80;
                m_buf[5] = 0x06;
                m_buf[6] = 0x78;
            }

            if (!Serial(m_buf, 7, 8)) return false;

            int[] anSensorID = new int[4];

            for (int i = 0; i < 4; i++)
            {
                // Each sensor ID is built from a low byte in buf[0..3] and a high byte in buf[4..7].
                // Values outside 0..32767 are treated as 0, and LoadCalTable then falls back to
                // the no-sensor settings.
                anSensorID[i] = m_buf[i] + m_buf[4 + i] * 256;

                if (anSensorID[i] >= 32768 || anSensorID[i] < 0)
                {
                    anSensorID[i] = 0;
                }
            }

            // The IDs were copied into anSensorID first because LoadCalTable refills m_buf with
            // file contents, which would overwrite the remaining IDs.
            for (int i = 0; i < 4; i++)
            {
                // Gathers the following data
                // .iSensorID, .strName .strUnits .bIsNoSensor .nDps .fFirst .fLast
                if (!LoadCalTable(anSensorID[i], ref m_aSensorCalInfo[i])) return false;
            }


            m_nRetrieveData_Index = 0;
            m_cRetrieveDataSetChannels = 0;
            m_nRetrieveDataSetNumChannels = 0;
            // Builds the channel mask and count: sensors on channels 0 and 2 give mask 0x05 and a
            // count of two.
            byte cMask = 0x01;

            for (int i = 0; i < 4; i++)
            {
                if (!m_aSensorCalInfo[i].bIsNoSensor)
                {
                    m_nRetrieveDataSetNumChannels++;
                    m_cRetrieveDataSetChannels |= cMask;
                }
                cMask <<= 1;
            }

            // Get the time period
            int t;
            // In the two-byte format, the interval is a 4-byte little-endian value taken directly
            // as milliseconds.
            if (m_bRetrieveData_TenBit)
            {
                m_buf[0] = 0x81;
                m_buf[1] = 0xFE;
                m_buf[2] = 0x27;
                m_buf[3] = 0x38;
                m_buf[4] = 0x04;
                m_buf[5] = 0x38;
                m_buf[6] = 0x00;
                if (!Serial(m_buf, 7, 4)) return false;
                t = m_buf[0] + m_buf[1] * 256 + m_buf[2] * 65536 + m_buf[3] * 16777216;
            }
            else
            {
                // Read Data Mode
                m_buf[0] = 0x81;
                m_buf[1] = 0xFE;
                m_buf[2] = 0x27;
                m_buf[3] = 0x06;
                m_buf[4] = 0x55;
                m_buf[5] = 0x06;
                m_buf[6] = 0x54;
                if (!Serial(m_buf, 7, 1)) return false;


                // Only bit 0 of the mode byte is used. Count mode reads a 4-byte little-endian
                // value. Time mode combines byte 0 x 10 ms with hours, minutes, seconds and days
                // from bytes 1, 2, 3 and 5: bytes 0, 0, 0, 5 with byte 5 zero give 5000 ms.
                switch (m_buf[0] & 0x01)
                {
                    case 0x00:      // COUNT
                        m_buf[0] = 0x81;
                        m_buf[1] = 0xFE;
                        m_buf[2] = 0x27;
                        m_buf[3] = 0x06;
                        m_buf[4] = 0x5C;
                        m_buf[5] = 0x06;
                        m_buf[6] = 0x58;
                        if (!Serial(m_buf, 7, 4)) return false;
                        t = m_buf[0] + m_buf[1] * 256 + m_buf[2] * 65536 + m_buf[3] * 16777216;
                        break;
                    case 0x01:      // TIME
                        m_buf[0] = 0x81;
                        m_buf[1] = 0xFE;
                        m_buf[2] = 0x27;
                        m_buf[3] = 0x06;
                        m_buf[4] = 0x78;
                        m_buf[5] = 0x06;
                        m_buf[6] = 0x71;
                        if (!Serial(m_buf, 7, 7)) return false;

                        int iT = (m_buf[0]) * 10 + m_buf[1] * 3600000 + m_buf[2] * 60000 + m_buf[3] * 1000;
                        int msec = m_buf[4];
                        iT = iT + m_buf[5] * 86400000;
                        int nDayOfWeek = m_buf[6];
                        t = iT;
                        break;
                    default:
                        t = 1000;
                        break;
                }
            }
            // t is in milliseconds in every branch; it becomes the sample interval reported by
            // RetrieveDataSet_GetAnalogueInfo.
            m_tsRetrieveDataSetTimeSpan = new TimeSpan(0, 0, 0, 0, t);

            if (m_bRetrieveData_TenBit)
            {
                m_buf[0] = 0x81;
                m_buf[1] = 0xFE;
                m_buf[2] = 0x27;
                m_buf[3] = 0x38;
                m_buf[4] = 0x0D;
                m_buf[5] = 0x38;
                m_buf[6] = 0x07;
                if (!Serial(m_buf, 7, 6)) return false;
                // The six bytes are hour, minute, second, month, day and years since 2000. Any
                // combination DateTime rejects, such as month 0, falls back to the PC's current
                // time, as does the one-byte format, which reads no start time.
                try
                {
                    m_dtRetrieveDataSetStartTime = new DateTime((int)m_buf[5] + 2000, (int)m_buf[3], (int)m_buf[4],
                        (int)m_buf[0], (int)m_buf[1], (int)m_buf[2]);
                }
                catch
                {
                    m_dtRetrieveDataSetStartTime = DateTime.Now;
                }

            }
            else
            {
                m_dtRetrieveDataSetStartTime = DateTime.Now;
            }

            m_buf[0] = 0x81;
            m_buf[1] = 0xFE;
            m_buf[2] = 0x27;

            if (m_bRetrieveData_TenBit)
            {
                m_buf[3] = 0x38;
                m_buf[4] = 0x06;
                m_buf[5] = 0x38;
                m_buf[6] = 0x04;
                if (!Serial(m_buf, 7, 2)) return false;
                // In the two-byte format, the count is a single 2-byte little-endian value.
                m_nRetrieveDataSetNumReadings = (m_buf[0] + m_buf[1] * 256);
            }
            else
            {
                m_buf[3] = 0x06;
                m_buf[4] = 0x62;
                m_buf[5] = 0x06;
                m_buf[6] = 0x5C;
                if (!Serial(m_buf, 7, 6)) return false;
                // In the one-byte format, the count is the first little-endian pair minus the pair
                // in bytes 4..5: 0x0150 - 0x0010 = 320 readings.
                m_nRetrieveDataSetNumReadings = (m_buf[0] + m_buf[1] * 256) - (m_buf[4] + m_buf[5] * 256);
            }

            // Both counters restart here, so every open begins the download from the first
            // reading.
            m_nRetrieveData_BufIndex = nBufSize;
            m_nRetrieveData_Index = 0;

            return true;
        }



        public override bool RetrieveDataSet_GetTimingHeader(out InterfaceBase.TimingRetrieveAction nDataAction,
            out InterfaceBase.RetrieveTimingMode rtm, out float fP1, out float fP2, out float fP3, out int nP4, out int nP5, out int nP6)
        {
            // Reports a fixed no-data action with zeroed parameters; nothing is read from the
            // logger.
            rtm = RetrieveTimingMode.Time_atA;
            fP1 = fP2 = fP3 = 0f;
            nP4 = nP5= nP6 = 0;
            nDataAction = TimingRetrieveAction.NoDataAndWizard;
            return true;
        }

        /// <summary>
        /// Instance of data types for retrieval - analogue part.
        /// </summary>
        /// <param name="nNumChannels"></param>
        /// <param name="nNumSamples"></param>
        /// <param name="bPreTriggerExists"></param>
        /// <param name="nPreTriggerSample"></param>
        /// <param name="tsInterval"></param>
        /// <param name="dtStartTime"></param>
        /// <param name="strDescription"></param>
        /// <returns></returns>
        public override bool RetrieveDataSet_GetAnalogueInfo(out int nNumChannels, out int nNumSamples, out bool bPreTriggerExists,
            out int nPreTriggerSample, out TimeSpan tsInterval, out DateTime dtStartTime, out string strDescription)
        {
            // Returns values cached by RetrieveOpenCommon without any serial traffic, so it only
            // has meaning after a successful open. Pre-trigger data is never reported.
            nNumChannels = m_nRetrieveDataSetNumChannels;
            nNumSamples = m_nRetrieveDataSetNumReadings;
            bPreTriggerExists = false;
            nPreTriggerSample = 0;
            tsInterval = m_tsRetrieveDataSetTimeSpan;
            dtStartTime = m_dtRetrieveDataSetStartTime;
            strDescription = m_strRetrieveDescription;
            return true;
        }

        public override bool RetrieveDataSet_GetTimingInfo(out int nNumSamples, out DateTime dtStartTime)
        {
            // The out values are assigned only to satisfy the compiler; the call always ends in
            // the exception.
            nNumSamples = 0;
            dtStartTime = DateTime.Now;
            throw new ApplicationException("Not expected to be called");
        }

        public override bool RetrieveDataSet_GetAnalogueChannelInfo(int nChannel,
            out string strName, out string strUnits,
            out float fMin, out float fMax, out int nDps, out InterfaceBase.SensorClass nSensorClass, out int nSensorId)
        {
            // Maps the caller's channel number (the nth populated channel) to a physical channel
            // by counting set mask bits. With mask 0x05 and nChannel 1, channel 0 counts as 0 and
            // channel 2 as 1, so channel 2 is used. An nChannel beyond the count returns false
            // with no-sensor values, and nSensorId stays -1 in every case.
            nSensorId = -1;
            byte cMask = 0x01;
            int nCount = -1;
            bool bHasBeenFound = false;
            int nChannelIdIfFound = 0;
            for (int i = 0; i < 8; i++)
                {
                if ((m_cRetrieveDataSetChannels & cMask) > 0)
                    {
                    nCount++;
                    }
                cMask <<= 1;
                if (nCount == nChannel)
                {
                    bHasBeenFound = true;
                    nChannelIdIfFound = i;
                    break;
                }
            }

            if (!bHasBeenFound)
            {
                strName = "";
                strUnits = "";
                fMin = 0f;
                fMax = 0f;
                nDps = 0;
                nSensorClass = InterfaceBase.SensorClass.SC00_NoSensor;
                return false;
            }
            strName = m_aSensorCalInfo[nChannelIdIfFound].strName;
            strUnits = m_aSensorCalInfo[nChannelIdIfFound].strUnits;
            // Min and max are ordered, so a table whose first value exceeds its last still yields
            // fMin no greater than fMax.
            fMin = Math.Min(m_aSensorCalInfo[nChannelIdIfFound].fFirst, m_aSensorCalInfo[nChannelIdIfFound].fLast);
            fMax = Math.Max(m_aSensorCalInfo[nChannelIdIfFound].fLast, m_aSensorCalInfo[nChannelIdIfFound].fFirst);
            nDps = m_aSensorCalInfo[nChannelIdIfFound].nDps;
            nSensorClass = m_aSensorCalInfo[nChannelIdIfFound].nSensorClass;
            return true;
        }


        /// <summary>
        /// Each call returns one calibrated reading per populated channel. The readings go into
        /// fAnalogueData in ascending physical-channel order from index 0, so the array must hold
        /// at least the channel count given by GetAnalogueInfo. The logger is only contacted when a
        /// block runs out.
        /// </summary>
        public override bool RetrieveDataSet_GetAnalogueSamples(ref float[] fAnalogueData)
        {
            byte cMask;
            int nPacketSize;
            int[] aAddr;
            int i, nNumToRead, k;

            // A BufIndex of nBufSize (128) means the block buffer is used up, so
            // the next block of up to 128 readings per channel is fetched before a sample is
            // returned. RetrieveOpenCommon sets it to nBufSize so that the first call always loads a
            // block.
            if (m_nRetrieveData_BufIndex == nBufSize)
            {
                // The last block is shortened: with 300 readings, blocks of 128 and 128 are
                // followed, at index 256, by 300 % 128 = 44. With an exact multiple such as 256,
                // the final full block is still read as 128, because the test is strictly
                // greater-than.
                if (m_nRetrieveData_Index + nBufSize > m_nRetrieveDataSetNumReadings)
                {
                    nNumToRead = m_nRetrieveDataSetNumReadings % nBufSize;
                }
                else
                {
                    nNumToRead = nBufSize;
                }
                aAddr = new int[4];

                // Find out each base address
                m_buf[0] = 0x81;
                m_buf[1] = 0xFE;
                m_buf[2] = 0x27;
                if (m_bRetrieveData_TenBit)
                {
                    m_buf[3] = 0x38;
                    m_buf[4] = 0x1D;
                    m_buf[5] = 0x38;
                    m_buf[6] = 0x15;
                }
                else
                {
                    m_buf[3] = 0x06;
                    m_buf[4] = 0x68;
                    m_buf[5] = 0x06;
                    m_buf[6] = 0x60;
                }

                // The reply holds four little-endian 16-bit base addresses, one per physical
                // channel, taken from an 8-byte range.
                if (!Serial(m_buf, 7, 8)) return false;

                for (i = 0; i < 4; i++)
                {
                    aAddr[i] = m_buf[2 * i] + m_buf[2 * i + 1] * 256;
                }

                cMask = 1;
                for (i = 0; i < 4; i++)
                {
                    if ((m_cRetrieveDataSetChannels & cMask) > 0)
                    {
                        if (m_bRetrieveData_TenBit)
                        {
                            nPacketSize = 2;
                        }
                        else
                        {
                            nPacketSize = 1;
                        }

                        m_buf[0] = 0x81;
                        m_buf[1] = 0xFE;
                        m_buf[2] = 0x27;

                        // Request range for one channel: start = base + packet x Index and end =
                        // start + packet x count, each sent high byte first. In the two-byte
                        // format with base 0x1000, Index 128 and 44 readings, start is 0x1100, end
                        // is 0x1158 and the reply is 88 bytes. A full block is at most 256 bytes,
                        // well inside m_buf.
                        m_buf[3] = (byte)(((aAddr[i] + nPacketSize * m_nRetrieveData_Index + nPacketSize * nNumToRead) / 256));
                        m_buf[4] = (byte)(((aAddr[i] + nPacketSize * m_nRetrieveData_Index + nPacketSize * nNumToRead) % 256));
                        m_buf[5] = (byte)(((aAddr[i] + nPacketSize * m_nRetrieveData_Index) / 256));
                        m_buf[6] = (byte)(((aAddr[i] + nPacketSize * m_nRetrieveData_Index) % 256));
                        if (!Serial(m_buf, 7, nPacketSize * nNumToRead)) return false;

                        if (m_bRetrieveData_TenBit)
                        {
                            for (k = 0; k < nNumToRead; k++)
                            {
                                // Each 16-bit little-endian reading is divided by 64, keeping its
                                // top 10 bits: low 0xC0 and high 0xFF give 65472 / 64 = 1023.
                                m_nRetrieveData_Buffers[i, k] = m_buf[k * 2] + m_buf[k * 2 + 1] * 256;
                                m_nRetrieveData_Buffers[i, k] /= 64;
                            }
                        }
                        else
                        {
                            for (k = 0; k < nNumToRead; k++)
                            {
                                // One-byte readings are multiplied by 4 to land on the same
                                // 0..1023 scale (255 gives 1020), so Calibrate sees one range for
                                // both formats.
                                m_nRetrieveData_Buffers[i, k] = m_buf[k] * 4;
                            }
                        }
                    }
                    cMask <<= 1;
                }

                // Block loaded; reads restart at the head of each channel row.
                m_nRetrieveData_BufIndex = 0x00;
            }

            cMask = 1;
            int nIndex = 0;
            for (i = 0; i < 4; i++)
            {
                if ((m_cRetrieveDataSetChannels & cMask) > 0)
                {
                    // The raw value at the current block position is converted through that
                    // physical channel's table, so a channel's table must already be loaded by
                    // RetrieveOpenCommon.
                    fAnalogueData[nIndex] = (Calibrate(m_nRetrieveData_Buffers[i, m_nRetrieveData_BufIndex], 
                        ref m_aSensorCalInfo[i]));
                    nIndex++;
                }
                cMask <<= 1;
            }
            // Both counters advance together. BufIndex returning to nBufSize after 128 samples
            // triggers the next block fetch, and Index is the absolute reading number used to
            // compute logger addresses.
            m_nRetrieveData_BufIndex++;
            m_nRetrieveData_Index++;
            return true;
        }

        public override bool RetrieveDataSet_GetSnapshotTime(ref TimeSpan ts)
        {
            throw new ApplicationException("Not expected to be called");
        }

        /// <summary>
        /// RetrieveDataSet_GetSnapshotComment
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public override bool RetrieveDataSet_GetSnapshotComment(out string str)
        {
            throw new ApplicationException("Not expected to be called");
        }

        public override bool RetrieveDataSet_GetTimingSample(
            ref double fTime, ref byte cData)
        {
            throw new ApplicationException("Not expected to be called");
        }

        /// <summary>
        /// RetrieveDataSet_GetCountingSample
        /// </summary>
        /// <param name="fTime"></param>
        /// <param name="cData"></param>
        /// <returns></returns>
        public override bool RetrieveDataSet_GetCountingSample(
            ref double fTime, ref byte cData)
        {
            throw new ApplicationException("Not expected to be called");
        }

        /// <summary>
        /// RetrieveDataSet_Close
        /// </summary>
        /// <returns></returns>
        public override bool RetrieveDataSet_Close()
        {
            // Nothing needs releasing: the port stays open and the cached download values remain
            // until the next open.
            return true;
        }


        public override bool FastAndScopeIsScanFinished(out bool bResult)
        {
            // A non-blocking check: any byte waiting in the receive queue counts as finished and
            // is discarded. Otherwise a 255 byte is written with no reply read, and the method
            // returns true with bResult still false.
            uint uErrorFlags = 0;
            bResult = false;

            Win32.COMSTAT sComStat = new Win32.COMSTAT();
            Win32.ClearCommError(m_hSerial, ref uErrorFlags, ref sComStat);

            uint cchIn = sComStat.cbInQue;
            if (cchIn >= 1)
            {
                Win32.PurgeComm(m_hSerial, Win32.PURGE_RXCLEAR);
                bResult = true;
                return true;
            }

            // Give it a test to make sure it hasn't crashed
            m_buf[0] = 255;
            if (!Serial(m_buf, 1, 0)) return false;
            return true;
        }

        public override bool FastAndScopeAbortScan()
        {
            return true;
        }

        /// <summary>
        /// ReadAllChannels
        /// </summary>
        /// <returns></returns>
        public override bool ReadAllChannels()
        {
            // Two writes, the second followed by an 8-byte read. Unlike download data, these pairs
            // are high byte first: 0xFF, 0xC0 gives 65472 / 64 = 1023. The results stay in
            // m_nRawData until the next call.
            m_buf[0] = 0xD7;
            m_buf[1] = 0xC8;
            if (!Serial(m_buf, 2, 0)) return false;
            m_buf[0] = 0xEF;
            if (!Serial(m_buf, 1, 8)) return false;

            for (int i = 0; i < 4; i++)
            {
                m_nRawData[i] = (m_buf[i * 2] * 256 + m_buf[i * 2 + 1]);
                m_nRawData[i] /= 64;
            }
            return true;
        }

        public override bool HidReadAllChannels(InterfaceEasySenseHidStream HidStream)
        {
            throw new ApplicationException("Not expected to be called");
        }


        /// <summary>
        /// GetAnalogueChannelInfo
        /// </summary>
        /// <param name="nChannel"></param>
        /// <param name="strName"></param>
        /// <param name="strUnits"></param>
        /// <param name="fMin"></param>
        /// <param name="fMax"></param>
        /// <param name="nDps"></param>
        /// <param name="nSensorClass"></param>
        /// <param name="nSensorID"></param>
        /// <param name="bIsNoSensor"></param>
        /// <returns></returns>
        public override bool GetAnalogueChannelInfo(int nChannel,
            out string strName, out string strUnits, out float fMin, out float fMax, out int nDps,
            out InterfaceBase.SensorClass nSensorClass, out int nSensorID, out bool bIsNoSensor)
        {
            // Defaults are set first so every out parameter has a value if the read fails. A
            // single 0xC7 byte returns all eight ID bytes, decoded with the same low/high layout
            // and 0..32767 rule as RetrieveOpenCommon. Only the requested channel's table is
            // loaded, and nChannel must be 0..3.
            strName = "";
            strUnits = "";
            fMin = 0;
            fMax = 100;
            nDps = 1;
            nSensorClass = InterfaceBase.SensorClass.SC00_NoSensor;
            nSensorID = 0;
            bIsNoSensor = false;

            m_buf[0] = 0xc7;
            if (!Serial(m_buf, 1, 8)) return false;
            int[] anSensorID = new int[4];

            for (int i = 0; i < 4; i++)
            {
                anSensorID[i] = m_buf[i] + m_buf[4 + i] * 256;

                if (anSensorID[i] >= 32768 || anSensorID[i] < 0)
                {
                    anSensorID[i] = 0;
                }
            }


            // Read the calibration table
            if (!LoadCalTable(anSensorID[nChannel], ref m_aSensorCalInfo[nChannel])) return false;

            strName = m_aSensorCalInfo[nChannel].strName;
            strUnits = m_aSensorCalInfo[nChannel].strUnits;
            fMin = Math.Min(m_aSensorCalInfo[nChannel].fFirst, m_aSensorCalInfo[nChannel].fLast); ;
            fMax = Math.Max(m_aSensorCalInfo[nChannel].fLast, m_aSensorCalInfo[nChannel].fFirst);
            nDps = m_aSensorCalInfo[nChannel].nDps;
            nSensorClass = m_aSensorCalInfo[nChannel].nSensorClass;
            nSensorID = m_aSensorCalInfo[nChannel].nSensorID;
            bIsNoSensor = m_aSensorCalInfo[nChannel].bIsNoSensor;
            return true;
        }
        /// <summary>
        /// GetAnalogueCalibratedValue
        /// </summary>
        /// <param name="nChannel"></param>
        /// <param name="fCalVal"></param>
        /// <returns></returns>
        public override bool GetAnalogueCalibratedValue(int nChannel, out float fCalVal)
        {
            // Combines the raw value from the last ReadAllChannels with the table from the
            // channel's last calibration load. Call order matters: both must have run for the
            // result to reflect the current sensor.
            fCalVal = Calibrate(m_nRawData[nChannel], ref m_aSensorCalInfo[nChannel]);
            return true;
        }
        public override bool GetReverseCalibratedValue(int nChannel, float fCalVal, out int nRawADC)
        {
            // Inverse of the above on the same channel table; SetupRemoteLog uses the same
            // conversion for its trigger threshold.
            nRawADC = ReverseCalibValue(fCalVal, ref m_aSensorCalInfo[nChannel]);
            return true;
        }

        public override int GetSettleTime(int nChannel)
        {
            return 0;
        }

        /// <summary>
        /// Rails-off reports success, while rails-on and all four streaming members report false;
        /// none of them sends anything to the port.
        /// </summary>
        public override bool SensorRailsOff()
        {
            return true;
        }
        public override bool SensorRailsOn()
        {
            return false;
        }
        public override bool RealTimeStreamStart(TimeSpan tsIntersample)
        {
            return false;
        }
        public override bool RealTimeStreamStop()
        {
            return false;
        }
        public override bool RealTimeStreamIsThereData(ref bool bNewData)
        {
            return false;
        }
        public override bool RealTimeStreamGetData(ref float[] afCalDataSpacedOut, ref bool bNewData)
        {
            return false;
        }


        /// <summary>
        /// Upload the timing program and flag station up (not the individual bars because they are in peril)
        /// </summary>
        /// <returns></returns>
        public override bool Timing_Start()
        {
            // Follows the same upload pattern as the program step in SetupRemoteLog, but with the
            // header bytes 0x80, 0xC0, 0x00 and the file timer.dlp. No settings block or closing
            // command follows.
            string strTimingFilePath = m_strAppStartupPath + "\\SaC_Support\\Downloads\\timer.dlp";

            if (!File.Exists(strTimingFilePath))
            {
                RTLHelp.RTLMessageBoxShow(MT.LU("ISAC_E4_B"));
                return false;
            }



            // Get the file
            FileStream fss = new FileStream(strTimingFilePath, FileMode.Open, FileAccess.Read);
            int nNumToSend = (int)fss.Length;

            // Read and dispatch
            byte[] bufProgram = new byte[nNumToSend];
            fss.Read(bufProgram, 0, nNumToSend);
            fss.Close();


            m_buf[0] = 0x80;
            m_buf[1] = 0xC0;
            m_buf[2] = 0x00;            // program download
            m_buf[3] = (byte)((0xc000 + nNumToSend) / 256);
            m_buf[4] = (byte)((0xc000 + nNumToSend) % 256);
            m_buf[5] = (byte)((0xc000 + 0x000000) / 256);
            m_buf[6] = (byte)((0xc000 + 0x000000) % 256);
            if (!Serial(m_buf, 7, 0)) return false;

            // Write it
            if (!Serial(bufProgram, nNumToSend, 0)) return false;

            return true;
        }

        public override bool Timing_Stop()
        {
            // Timing over and out
            m_buf[0] = 0x00;
            // The result is ignored, so Timing_Stop always returns true.
            Serial(m_buf, 1, 0);

            // Timer is stopped - ready for new incoming data, so clear the bffer so bit 15 of the first packet back
            // is correct.
            Win32.PurgeComm(m_hSerial, Win32.PURGE_RXCLEAR);

            return true;
        }



        /// <summary>
        /// Get any pending packets in the buffer.
        /// </summary>
        /// <param name="bValue"></param>
        /// <param name="fTime"></param>
        /// <param name="cData"></param>
        /// <returns></returns>
        public override bool Timing_ReadEdge(out bool bValue, out byte cData, out double fTime)
        {
            // Non-blocking: with fewer than 5 bytes queued it returns true with bValue false,
            // leaving partial packets for the next call. With 5 or more waiting, one 5-byte packet
            // is read with no write, and bValue is set true.
            uint uErrorFlags = 0;
            uint cchIn;

            Win32.COMSTAT sComStat = new Win32.COMSTAT();
            Win32.ClearCommError(m_hSerial, ref uErrorFlags, ref sComStat);
            cchIn = sComStat.cbInQue;

            if (cchIn < 5)      // nonblocking call
            {
                bValue = false;
                cData = 0;
                fTime = 0;
                return true;
            }

            bValue = true;

            // should not take any physical time, as the data is already
            // in here
            if (!Serial(m_buf, 0, 5)) 
            {
                cData = 0;
                fTime = 0;
                return false;
            }
            cData = 0;
            // Two status bits of byte 0 are remapped: 0x20 becomes bit 0 and 0x10 bit 1 of cData;
            // all other bits are dropped.
            if ((m_buf[0] & 0x20) != 0)  cData |= 0x01;
            if ((m_buf[0] & 0x10) != 0)  cData |= 0x02;
            // Bytes 1..4 form a 32-bit tick count, high byte first, which is then scaled by
            // GetTimingResolution: 10000 ticks gives 0.99826.
            uint uTicks = (uint)((Math.Pow(2, 24)) * m_buf[1] + 65536 * m_buf[2] + 256 * m_buf[3] + m_buf[4]);

            fTime = uTicks * GetTimingResolution();

            return true;
        }

        /// <summary>
        /// RAW_Serial
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="nWriteLen"></param>
        /// <param name="nReadLen"></param>
        /// <returns></returns>
        public override bool RAW_Serial(byte[] buf, int nWriteLen, int nReadLen)
        {
            // Passes straight to Serial, so the reply overwrites buf from index 0, and false means
            // the read came back short.
            return Serial(buf, nWriteLen, nReadLen);
        }

        /// <summary>
        /// SensorIsConfigurable
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="bConfigurable"></param>
        /// <returns></returns>
        public override bool SensorIsConfigurable(int nSensor, out bool bConfigurable)
        {
            // These sensor configuration, range, storage and EEPROM members report success with
            // empty or zero values and send nothing to the port.
            bConfigurable = false;
            return true;
        }
        /// <summary>
        /// SensorIsInternal
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="bConfigurable"></param>
        /// <returns></returns>
        public override bool SensorIsInternal(int nSensor, out bool bConfigurable)
        {
            bConfigurable = false;
            return true;
        }
        /// <summary>
        /// SensorIsInternalEnabled
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="bConfigurable"></param>
        /// <returns></returns>
        public override bool SensorIsInternalEnabled(int nSensor, out bool bConfigurable)
        {
            bConfigurable = false;
            return true;
        }

        /// <summary>
        /// SensorGetNumRanges
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="nNumRanges"></param>
        /// <returns></returns>
        public override bool SensorGetNumRanges(int nSensor, out int nNumRanges)
        {
            nNumRanges = 0;
            return true;
        }

        /// <summary>
        /// SensorGetCurrentRange
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="nCurrentRange"></param>
        /// <returns></returns>
        public override bool SensorGetCurrentRange(int nSensor, out int nCurrentRange)
        {
            nCurrentRange = 0;
            return true;
        }

        /// <summary>
        /// SensorSetCurrentRange
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="nNewRange"></param>
        /// <returns></returns>
        public override bool SensorSetCurrentRange(int nSensor, int nNewRange)
        {
            return true;
        }

        /// <summary>
        /// SensorGetGeneralString
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="strGenStr"></param>
        /// <returns></returns>
        public override bool SensorGetGeneralString(int nSensor, out string strGenStr)
        {
            strGenStr = "";
            return true;
        }

        /// <summary>
        /// SensorGetRangeString
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="nIndex"></param>
        /// <param name="strRangeStr"></param>
        /// <returns></returns>
        public override bool SensorGetRangeString(int nSensor, int nIndex, out string strRangeStr)
        {
            strRangeStr = "";
            return true;
        }

        /// <summary>
        /// SensorGetUserCalibrationType
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="nRange"></param>
        /// <param name="nCalbrationType"></param>
        /// <returns></returns>
        public override bool SensorGetUserCalibrationType(int nSensor, int nRange, out int nCalbrationType)
        {
            nCalbrationType = 0;
            return true;
        }

        /// <summary>
        /// SensorGetFirmwareVersionNumber
        /// </summary>
        /// <param name="nSensor"></param>
        /// <param name="nVersion"></param>
        /// <returns></returns>
        public override bool SensorGetFirmwareVersionNumber(int nSensor, out int nVersion)
        {
            nVersion = 0;
            return true;
        }

        public override bool ReadLoggerString(out string strModel, out string strFirmware)
        {
            // Model text comes from the localisation lookup. The firmware text reads "OS 4" after
            // a successful open and "OS 0" before any.
            strModel = MT.LU("ISAC_ITYPE_INTFCE");
            strFirmware = string.Format("OS {0}", m_nFirmwareVersion);
            return true;
        }
        public override bool ReadSerialString(out string str)
        {
            str = "";
            return true;
        }

        /// <summary>
        /// SensorLoadCalTableToStorage
        /// </summary>
        /// <param name="nChannel"></param>
        /// <param name="nHandle"></param>
        /// <returns></returns>
        public override bool SensorLoadCalTableToStorage(int nChannel, out int nHandle)
        {
            nHandle = 0;
            return true;
        }

        /// <summary>
        /// SensorDeleteCalTableFromStorage
        /// </summary>
        /// <param name="nHandle"></param>
        public override void SensorDeleteCalTableFromStorage(int nHandle)
        {
        }

        /// <summary>
        /// SensorReadRawADC
        /// </summary>
        /// <param name="nChannel"></param>
        /// <param name="nRawAdc"></param>
        /// <returns></returns>
        public override bool SensorReadRawADC(int nChannel, out int nRawAdc)
        {
            nRawAdc = 0;
            return true;
        }



        /// <summary>
        /// SensorGetDetailsOfStorage
        /// </summary>
        /// <param name="nHandle"></param>
        /// <param name="strName"></param>
        /// <param name="strUnits"></param>
        /// <param name="fMin"></param>
        /// <param name="fMax"></param>
        /// <param name="nDps"></param>
        /// <param name="nSensorClass"></param>
        /// <param name="nSensorID"></param>
        /// <param name="bIsNoSensor"></param>
        /// <param name="nFirstADC"></param>
        /// <param name="anCalPoints"></param>
        /// <returns></returns>
        public override bool SensorGetDetailsOfStorage(int nHandle, out string strName, out string strUnits,
            out float fMin, out float fMax, out int nDps, out InterfaceBase.SensorClass nSensorClass,
            out int nSensorID, out bool bIsNoSensor, out int nFirstADC, out int[] anCalPoints)
        {
            strName = "";
            strUnits = "";
            fMin = 0;
            fMax = 100;
            nDps = 1;
            nSensorClass = InterfaceBase.SensorClass.SC00_NoSensor;
            nSensorID = 0;
            bIsNoSensor = false;
            nFirstADC = 0;
            anCalPoints = null;
            return true;
        }

        /// <summary>
        /// SensorCalibrateAdcAgainstStorage
        /// </summary>
        /// <param name="nRawAdc"></param>
        /// <param name="nHandle"></param>
        /// <param name="fResult"></param>
        /// <returns></returns>
        public override bool SensorCalibrateAdcAgainstStorage(int nRawAdc, int nHandle, out float fResult)
        {
            fResult = 0;
            return true;
        }


        public override bool SensorProgramEEPROM(int nSensor, int nAddress, byte cData)
        {
            return true;
        }
        public override bool SensorReadEEPROM(int nSensor, int nAddress, out byte cData)
        {
            cData = 0;
            return true;
        }

        /// <summary>
        /// StartRangeOverrideStrings
        /// </summary>
        /// <param name="nSensorID"></param>
        /// <returns></returns>
        public override bool StartRangeOverrideStrings(int nSensorID)
        {
            return true;
        }

        /// <summary>
        /// StopRangeOverrideStrings
        /// </summary>
        /// <returns></returns>
        public override bool StopRangeOverrideStrings()
        {
            return true;
        }

        /// <summary>
        /// Physical channels 0 and 1 serve as channels A and B.
        /// </summary>
        public override int GetChannelANo()
        {
            return 0;
        }


        public override int GetChannelBNo()
        {
            return 1;
        }



        /// <summary>
        /// Load the calibration info for this sensor ID.  Will get the internal default props if it fails.
        /// </summary>
        /// <param name="nSensorID"></param>
        /// <param name="sci"></param>
        /// <returns></returns>
        private bool LoadCalTable(int nSensorID, ref InterfaceBase.SensorCalInfo sci)
        {
            // Looks for PB<id>.cal under SaC_Support\Tables. A usable file is at most 256 bytes,
            // with byte 2 equal to its length minus 1. ID 0, a missing file, an oversized file or
            // a mismatched count all fall through to the no-sensor defaults, and the method
            // returns true either way.
            string strFullPath;
            FileStream calFile;
            int nFileLen, i;

            // Check for 0
            if (nSensorID != 0)
            {
                // Validate
                strFullPath = string.Format("{0}{1}{2}{3}", m_strAppStartupPath, "\\SaC_Support\\Tables\\PB", nSensorID, ".cal");

                if (File.Exists(strFullPath))
                {
                    calFile = new FileStream(strFullPath, FileMode.Open, FileAccess.Read);

                    nFileLen = (int)calFile.Length;
                    if (nFileLen <= 256)
                    {
                        calFile.Read(m_buf, 0, nFileLen);
                        calFile.Close();

                        // Check it has the correct number of data values
                        if (m_buf[2] == nFileLen - 1)
                        {
                            // There are apparently unused bytes in the project file (but perhaps I have it wrong!)
                            // Stick is in it, and send it off to be cooked
                            for (i = m_buf[2] + 1;  i >= 4; i--)
                            {
                                // For a 20-byte file, byte 2 is 19. The loop moves bytes 3..19 up
                                // to 4..20, then a 0 goes into byte 3 and byte 2 becomes 20, so
                                // the data grows by one byte before parsing.
                                m_buf[i] = m_buf[i - 1];
                            }
                            m_buf[3] = 0;
                            m_buf[2]++;

                            // The file contents are parsed out of m_buf, which is why callers copy
                            // any reply data they still need before calling this method.
                            ParseCalTable(m_buf, ref sci, false);
                            sci.bIsNoSensor = false;
                            return true;
                        }
                    }
                    else
                    {
                        calFile.Close();
                    }
                }
            }

            // If got to here then couldn't open that file, so use the nosensor option
            string strName;
            string strUnits;
            float fMin;
            float fMax;
            int nDps;
            InterfaceBase.SensorClass nSensorClass;

            // GetNoSensorChannelInfo supplies the labels, range and class. The table set below has
            // two calibration points, first ADC 0 and a single stored value of 1023, the top of
            // the raw scale.
            GetNoSensorChannelInfo(out strName, out strUnits, out fMin, out fMax, out nDps, out nSensorClass);

            // Fillout the array from the info
            sci.strName = strName;
            sci.strUnits = strUnits;
            sci.fFirst = fMin;
            sci.fLast = fMax;
            sci.nDps = nDps;
            sci.nSensorClass = nSensorClass;
            sci.bIsNoSensor = true;
            sci.nNumCalPoints = 2;
            sci.nCalData = new int[sci.nNumCalPoints - 1];
            sci.nFirstADC = 0;
            sci.nCalData[0] = 1023;

            return true;
        }


        /// <summary>
        /// Do a basic serial operation.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="nWriteLen"></param>
        /// <param name="nReadLen"></param>
        /// <returns></returns>
        private unsafe bool Serial(byte[] buf, int nWriteLen, int nReadLen)
        {
            // Writes nWriteLen bytes from the start of buf, then, if nReadLen is non-zero, reads
            // into the start of the same array. Only the read count decides the result, so
            // write-only calls return true. The fixed blocks pin the managed array while the
            // native call uses its address, and reads are bounded by the timeouts set in OpenCOM.
            uint Actual = 0;
            if (nWriteLen != 0)
            {
                fixed (byte* lpBuffer = buf)
                {
                    Win32.WriteFile(m_hSerial, lpBuffer, (uint)nWriteLen, ref Actual, IntPtr.Zero);
                }
            }

            if (nReadLen == 0) return true;

            fixed (byte* lpBuffer = buf)
            {
                Win32.ReadFile(m_hSerial, lpBuffer, (uint)nReadLen, ref Actual, IntPtr.Zero);
            }
            // A timeout yields a short count, the only failure this method reports.
            if (Actual != nReadLen) return false;
            return true;
        }



        private bool ReSync()
        {
            return true;
        }




        private double GetTimingResolution()
        {
            // Per-tick factor applied to the tick count in Timing_ReadEdge.
            return 99.826E-06;
        }

        /// <summary>
        /// Capabilities of this interface.
        /// </summary>
        private static InterfaceBase.Capabilities m_caps_SaC =
            new InterfaceBase.Capabilities("SenseAndControl", 
                4,      // Num Analogue
                true,       // bHasTriggerOnEnter
                true,       // bHasTriggerOnTime
                true,
                false,
                false,
                false,
                true,
                true,
                50,		// nMinIntersampleTimeForRealTimeInMs
                1001,	// nMaxNumSamples
                DHO.Continuous, // nNumTimingChannels
                false	// Is WiFi	
                );
	}
}
