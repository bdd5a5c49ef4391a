/*
 * Opens an EasySense logger over a network, COM, USB or other fallback path, then finishes the
 * session set-up shared by every route. Each public Open variant calls OpenBody with its own
 * choice of troubleshooting dialogue, product family and finish mode. OpenBody picks the transport
 * routine by port type. On success it may send the clock to the device, then sizes the retrieval
 * buffers from m_nModel. OpenCOM creates the serial handle, configures it, runs an identify
 * handshake, validates the reported model and then raises the baud rate. Every command and reply
 * goes through the single shared m_buf, so each exchange overwrites the last.
 */
namespace CalroVan
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using JalreNex;

    public partial class InterfaceEasySense : InterfaceBase
    {
        private const int HID_FULL_FRAME = 0x3b;
        private const int HID_COMMS_RETRY = 10;
        /// <summary>
        /// CreateFile is tried this many times in total, 10 ms apart, before the user sees a
        /// dialogue. _OpenRetry is not reset when the user picks Retry, so a later failure prompts
        /// again at once.
        /// </summary>
        private const int OPEN_PORT_RETRY_MAX = 5;
        private static int m_nNumUSBOpen = 0;
        private static uint m_nNumDevicesConnected = 0;
        private static EasySenseSensorOverride m_eso;
        /// <summary>
        /// OpenBody resets this to Generic on every open and changes it only for the network path.
        /// </summary>
        private Transports m_nTransportType;
        private string m_strComPort;
        private InterfaceHandler.PortType m_nPortType;
        /// <summary>
        /// The COM path creates a single handle here. While this is null, OpenCOM creates and
        /// configures the port; once it holds a handle, later loop passes skip straight to the
        /// handshake.
        /// </summary>
        private IntPtr[] m_ahSerial;
        private bool _RxThreadRunning;
        private bool _Streaming;
        private bool _Caching = false;
        private HID _VisionHid = new HID();
        private Thread _HidRxThread;
        private byte[] _HidRxBuff;
        private byte[] _HidTxBuff;
        private StringBuilder _HidCache = new StringBuilder();
        private ArrayList _VisionDirs;
        private ArrayList _VisionFiles;
        private string _VisionRemoteFile = "";
        private bool _HidCommsError;
        private DialogProgress _ProgressDialog;
        private InterfaceEasySenseHidStream _HidStream;
        public bool _CancelRetrieve;
        private Model m_nModel;
        private int m_nFirmwareVersion;
        private int m_nNumLoggersConnectedAtLastOpen;
        /// <summary>
        /// A 1024-byte scratch buffer. Commands are built in its first bytes, and the code reads
        /// the reply from the same bytes after Serial returns, so any earlier reply is lost.
        /// </summary>
        private byte[] m_buf;
        public SensorCalInfo[] m_aSensorCalInfo;
        private int[] m_nRawData;
        private int m_nRetrieveSetNumber;
        private bool m_bDeleteAfterDownload;
        private int m_nRetrieveDataSetNumChannels;
        private int m_nRetrieveDataSetPreTriggerSample;
        private TimeSpan m_tsRetrieveDataSetTimeSpan;
        private byte m_cRetrieveDataSetChannels;
        private int m_nRetrieveDataSetNumReadings;
        private DateTime m_dtRetrieveDataSetStartTime;
        private int m_nRetrieveData_Index;
        private int[,] m_nRetrieveData_Buffers;
        private int m_nRetrieveData_BufIndex;
        /// <summary>
        /// These are the defaults of 128 analogue and 64 timing/counting slots. The constructor
        /// allocates the retrieval arrays from this value as it stands then. OpenBody later
        /// reassigns both fields per model.
        /// </summary>
        private int nBufSizeAnalogue = 0x80;
        private int nBufSizeTimingCounting = 0x40;
        private double[] m_fRetrieveData_Buffer;
        private byte[] m_cRetrieveData_Buffer;
        private int m_nRetrieveData_SnapshotIndex;
        private string m_strRetrieveDescription;
        private FastMode m_nCurrentFastMode;
        private InterfaceEasySenseStreamLogger m_isl;
        private bool m_bUseRAMLogging;
        private InterfaceEasySensePICHIDTimingReader m_iphtr;
        private InterfaceEasySenseUSBHID2SACKTest m_iSACKTestThread;
        private int _Retry;
        private int _Index;
        private uint _dwResult;
        private int _CommsRetry;
        private uint _dwOffset;
        private uint _dwStillToRead;
        private int _CsIndex;
        private byte _CsByte;
        private int _OpenRetry;
        private int _RetryLimit = 2;
        private ArrayList m_alSciwh;
        private bool m_bRealTimestreamCommsError;
        /// <summary>
        /// One static capability set per product and transport, shared by every instance. For VLog,
        /// VuPlus and VHub, the USB entry and its WiFi or BLE counterparts carry the same name and
        /// differ only in the final argument. The two VisionPC entries differ in more places than
        /// that.
        /// </summary>
        private static InterfaceBase.Capabilities m_caps_Interface = new InterfaceBase.Capabilities("EasySense_Interface", 4, false, false, true, false, false, false, false, true, 0, 0, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_RealTime = new InterfaceBase.Capabilities("EasySense_RealTime", 6, false, true, true, false, true, false, false, true, 0, 0, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Logger = new InterfaceBase.Capabilities("EasySense_Logger", 7, true, true, true, true, true, false, true, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Advanced = new InterfaceBase.Capabilities("EasySense_Advanced", 7, true, true, true, true, true, false, true, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Fast = new InterfaceBase.Capabilities("EasySense_Fast", 6, false, false, true, true, true, false, false, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Professional = new InterfaceBase.Capabilities("EasySense_Professional", 7, true, true, true, true, true, false, true, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Flash = new InterfaceBase.Capabilities("EasySense_Flash", 3, false, false, true, false, true, false, false, true, 0, 0, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_QAdvanced = new InterfaceBase.Capabilities("EasySense_QAdvanced", 7, true, true, true, true, true, false, true, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Q3 = new InterfaceBase.Capabilities("EasySense_Q3", 5, true, true, true, false, true, true, true, true, 20, 0x3e9, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Q5 = new InterfaceBase.Capabilities("EasySense_Q5", 7, true, true, true, false, true, true, true, true, 20, 0x3e9, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Link = new InterfaceBase.Capabilities("EasySense_Link", 3, false, false, true, true, true, false, false, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_QTimer = new InterfaceBase.Capabilities("EasySense_QTimer", 2, false, false, true, false, true, false, false, false, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Q3p = new InterfaceBase.Capabilities("EasySense_Q3p", 5, true, true, true, false, true, true, true, true, 20, 0x3e9, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_Q5p = new InterfaceBase.Capabilities("EasySense_Q5p", 7, true, true, true, false, true, true, true, true, 20, 0x3e9, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_E1L = new InterfaceBase.Capabilities("EasySense_E1L", 1, false, false, false, true, true, false, false, true, 20, 0xfa1, DHO.ExternalTrigger, false);
        private static InterfaceBase.Capabilities m_caps_E3L = new InterfaceBase.Capabilities("EasySense_E3L", 3, false, false, false, true, true, false, false, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_E4L = new InterfaceBase.Capabilities("EasySense_E4L", 4, false, false, false, true, true, false, false, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_VisionCE = new InterfaceBase.Capabilities("EasySense_VisionCE", 4, false, false, false, true, true, false, false, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_VisionPCUSB = new InterfaceBase.Capabilities("EasySense_VisionPC", 4, true, true, false, true, true, false, true, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_PrimaryLogger = new InterfaceBase.Capabilities("EasySense_PrimaryLogger", 5, true, true, true, false, true, true, true, true, 20, 0x3e9, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_VLog4USB = new InterfaceBase.Capabilities("EasySense_VLog4", 4, true, true, true, true, true, true, true, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_VLog4WiFi = new InterfaceBase.Capabilities("EasySense_VLog4", 4, true, true, true, true, true, true, true, true, 20, 0xfa1, DHO.Continuous, true);
        private static InterfaceBase.Capabilities m_caps_VLog8USB = new InterfaceBase.Capabilities("EasySense_VLog8", 8, true, true, true, true, true, true, true, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_VLog8WiFi = new InterfaceBase.Capabilities("EasySense_VLog8", 8, true, true, true, true, true, true, true, true, 20, 0xfa1, DHO.Continuous, true);
        private static InterfaceBase.Capabilities m_caps_VisionPCWiFi = new InterfaceBase.Capabilities("EasySense_VisionPC", 4, true, true, false, true, true, true, false, true, 20, 0xfa1, DHO.Continuous, true);
        private static InterfaceBase.Capabilities m_caps_VuPlusUSB = new InterfaceBase.Capabilities("EasySense_VuPlus", 5, true, true, true, false, true, true, true, true, 20, 0x3e9, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_VuPlusBLE = new InterfaceBase.Capabilities("EasySense_VuPlus", 5, true, true, true, false, true, true, true, true, 20, 0x3e9, DHO.Continuous, true);
        private static InterfaceBase.Capabilities m_caps_VHub4USB = new InterfaceBase.Capabilities("EasySense_VHub4", 4, true, true, true, true, true, true, false, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_VHub4WiFi = new InterfaceBase.Capabilities("EasySense_VHub4", 4, true, true, true, true, true, true, false, true, 20, 0xfa1, DHO.Continuous, true);
        private static InterfaceBase.Capabilities m_caps_VHub4BLE = new InterfaceBase.Capabilities("EasySense_VHub4", 4, true, true, true, true, true, true, false, true, 20, 0xfa1, DHO.Continuous, true);
        private static InterfaceBase.Capabilities m_caps_VHub8USB = new InterfaceBase.Capabilities("EasySense_VHub8", 8, true, true, true, true, true, true, false, true, 20, 0xfa1, DHO.Continuous, false);
        private static InterfaceBase.Capabilities m_caps_VHub8WiFi = new InterfaceBase.Capabilities("EasySense_VHub8", 8, true, true, true, true, true, true, false, true, 20, 0xfa1, DHO.Continuous, true);
        private static InterfaceBase.Capabilities m_caps_VHub8BLE = new InterfaceBase.Capabilities("EasySense_VHub8", 8, true, true, true, true, true, true, false, true, 20, 0xfa1, DHO.Continuous, true);

        private int m_nScopeStartNumDataSets;

        /// <summary>
        /// Only stores the connection settings and allocates fixed eight-entry per-channel arrays,
        /// whatever the model turns out to be. No device I/O happens until one of the Open methods
        /// runs.
        /// </summary>
        public InterfaceEasySense(string strComPort, InterfaceHandler.PortType pt, bool bUsingNetwork, bool bShareLocalLogger, string strLocalShareName)
        {
            this.m_ahSerial = null;
            this.m_strComPort = strComPort;
            this.m_nPortType = pt;
            this.m_bUsingNetwork = bUsingNetwork;
            base.m_bShareLocalInterface = bShareLocalLogger;
            this.m_strLocalInterfaceShareName = strLocalShareName;
            this.m_aSensorCalInfo = new SensorCalInfo[8];
            this.m_nRawData = new int[8];
            this.m_buf = new byte[0x400];
            this.m_nRetrieveData_Buffers = new int[8, this.nBufSizeAnalogue];
            this.m_fRetrieveData_Buffer = new double[this.nBufSizeAnalogue];
            this.m_cRetrieveData_Buffer = new byte[this.nBufSizeAnalogue];
            this.m_alSciwh = new ArrayList();
        }

        /// <summary>
        /// Opens without the enhanced troubleshooting dialogue, for logging products, with the
        /// general finish mode.
        /// </summary>
        public override bool Open()
        {
            return this.OpenBody(false, OpenChoice.LoggingProducts, OpenFinish.GenProtOpen);
        }

        private bool OpenBody(bool bShowEnhancedDialogue, OpenChoice nOpenChoice, OpenFinish nQuitType)
        {
            // These are reset on every call, so a reopen does not keep the transport from an
            // earlier session.
            this.m_nTransportType = Transports.Generic;
            this.m_nNumLoggersConnectedAtLastOpen = 1;
            bool bOpened = true;
            if (this.m_nPortType == InterfaceHandler.PortType.Network)
            {
                this.m_nTransportType = Transports.WiFi;
                bOpened = this.OpenWiFi();
            }
            else if (this.m_nPortType == InterfaceHandler.PortType.ComPort)
            {
                bOpened = this.OpenCOM(bShowEnhancedDialogue, nQuitType);
            }
            else if (this.m_nPortType == InterfaceHandler.PortType.USBPort)
            {
                // A missing native library on the USB path is reported to the user and fails the
                // open before any clock or buffer set-up.
                try
                {
                    bOpened = this.OpenUSB(bShowEnhancedDialogue, nOpenChoice, nQuitType);
                }
                catch (DllNotFoundException)
                {
                    RTLHelp.RTLMessageBoxShow(MT.LU("IES_E1_B"), MT.LU("IES_E1_H"));
                    return false;
                }
            }
            else
            {
                // Any port type other than network, COM or USB is routed here.
                bOpened = this.OpenFlash(bShowEnhancedDialogue);
            }
            if (bOpened)
            {
                DateTime now;
                // The clock is sent only when the model's internal capability flag is nonzero. The
                // date and time frames both come from the one DateTime.Now taken below.
                if (this.GetInternalCapabilities(IntCapabilities.SetTimeOnOpen) != 0)
                {
                    now = new DateTime();
                    now = DateTime.Now;
                    // Each frame has eight bytes: two command bytes, three BCD fields, two zero
                    // bytes, then byte 7 as the 8-bit sum of bytes 0 to 6. The sum wraps modulo
                    // 256.
                    this.m_buf[0] = 0x42;
                    this.m_buf[1] = 70;
                    this.m_buf[2] = (byte)this.ToBcd(now.Year % 100);
                    this.m_buf[3] = (byte)this.ToBcd(now.Month);
                    this.m_buf[4] = (byte)this.ToBcd(now.Day);
                    this.m_buf[5] = 0;
                    this.m_buf[6] = 0;
                    this.m_buf[7] = 0;
                    for (int i = 0; i < 7; i++)
                    {
                        this.m_buf[7] = (byte)(this.m_buf[7] + this.m_buf[i]);
                    }
                    // If either clock frame fails, the device is closed and the whole open reports
                    // failure, even though the transport itself opened.
                    if (!this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
                    {
                        this.Close();
                        return false;
                    }
                    this.m_buf[0] = 0x42;
                    this.m_buf[1] = 0x47;
                    // Example: at 13:05:30 the fields are 0x13, 0x05 and 0x30. The checksum is
                    // 0x42+0x47+0x13+0x05+0x30 = 0xD1.
                    this.m_buf[2] = (byte)this.ToBcd(now.Hour);
                    this.m_buf[3] = (byte)this.ToBcd(now.Minute);
                    this.m_buf[4] = (byte)this.ToBcd(now.Second);
                    this.m_buf[5] = 0;
                    this.m_buf[6] = 0;
                    this.m_buf[7] = 0;
                    for (int j = 0; j < 7; j++)
                    {
                        this.m_buf[7] = (byte)(this.m_buf[7] + this.m_buf[j]);
                    }
                    if (!this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
                    {
                        this.Close();
                        return false;
                    }
                }
                // The nine models listed here get 24 analogue and 10 timing/counting slots. Every
                // other model, including the VHub WiFi and BLE variants, returns to 128 and 64, so
                // a reopen never keeps the previous model's sizes.
                if ((((this.m_nModel == Model.PrimaryLogger) || (this.m_nModel == Model.VLog4USB)) || ((this.m_nModel == Model.VLog4WiFi) || (this.m_nModel == Model.VLog8USB))) || ((((this.m_nModel == Model.VLog8WiFi) || (this.m_nModel == Model.VuPlusUSB)) || (this.m_nModel == Model.VuPlusBLE)) || (this.m_nModel == Model.VHub4USB)) || (this.m_nModel == Model.VHub8USB))
                {
                    this.nBufSizeAnalogue = 0x18;
                    this.nBufSizeTimingCounting = 10;
                }
                else
                {
                    this.nBufSizeAnalogue = 0x80;
                    this.nBufSizeTimingCounting = 0x40;
                }
                return true;
            }
            return false;
        }

        private bool OpenCOM(bool bShowEnhancedDialogue, OpenFinish nQuitType)
        {
            // This chooses a 400 ms settle after the DTR pulse on the first handshake and 10 ms
            // afterwards. It also allows one silent repeat before the failure dialogue.
            bool bFirstTry = true;
            this._OpenRetry = 0;
            Win32.DCB structure = new Win32.DCB();
            structure.DCBlength = Marshal.SizeOf(typeof(Win32.DCB));
            // Each pass either returns or continues. The only exit by break is when the user
            // cancels after the baud-change command fails, which ends in Close and false.
            while (true)
            {
                bool bResponded = false;
                bool bNoReply = false;
                if (this.m_ahSerial == null)
                {
                    this.m_ahSerial = new IntPtr[1];
                    // The access mask is GENERIC_READ|GENERIC_WRITE, with share mode 0 and
                    // OPEN_EXISTING. The port is opened exclusively, so another program holding it
                    // makes this return INVALID_HANDLE_VALUE (-1).
                    this.m_ahSerial[0] = Win32.CreateFile(this.m_strComPort, 0xC0000000, 0, 0, 3, 0, 0);
                    Marshal.GetLastWin32Error();
                    if ((int)this.m_ahSerial[0] == -1)
                    {
                        this.Close();
                        this._OpenRetry++;
                        if (this._OpenRetry < OPEN_PORT_RETRY_MAX)
                        {
                            Thread.Sleep(10);
                            continue;
                        }
                        // Two failure prompts are possible. A plain Retry/Cancel box, or the
                        // troubleshooting dialogue when OpenInitial asked for it; Retry in either
                        // one loops back to create the handle again.
                        if (!bShowEnhancedDialogue)
                        {
                            DialogResult result = RTLHelp.RTLMessageBoxShow((MT.LU("IES_E2_B") + " " + this.m_strComPort) + "\n" + MT.LU("IES_E2_B2"), MT.LU("IES_E2_H"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                            if (result == DialogResult.Retry)
                            {
                                continue;
                            }
                            return false;
                        }
                        string[] troubleShootPoints = new string[] { MT.LU("IES_E7_B1A"), MT.LU("IES_E7_B2"), MT.LU("IES_E7_B3"), MT.LU("IES_E7_B4") };
                        DialogInitialCommsError error = new DialogInitialCommsError(troubleShootPoints);
                        DialogResult resultEnhanced = error.ShowDialog();
                        Application.DoEvents();
                        if (resultEnhanced == DialogResult.Retry)
                        {
                            continue;
                        }
                        if (resultEnhanced == DialogResult.Cancel)
                        {
                            return true;
                        }
                        return false;
                    }
                    // Read timeouts allow 20 ms per byte plus 500 ms, so a 5-byte reply may take
                    // up to 600 ms. Writes allow 10 ms per byte plus 500 ms, so 8 bytes get 580
                    // ms. An interval timeout of 0 disables the gap check.
                    Win32.COMMTIMEOUTS lpCommTimeouts = new Win32.COMMTIMEOUTS();
                    lpCommTimeouts.ReadIntervalTimeout = 0;
                    lpCommTimeouts.ReadTotalTimeoutMultiplier = 20;
                    lpCommTimeouts.ReadTotalTimeoutConstant = 500;
                    lpCommTimeouts.WriteTotalTimeoutMultiplier = 10;
                    lpCommTimeouts.WriteTotalTimeoutConstant = 500;
                    Win32.SetCommTimeouts(this.m_ahSerial[0], ref lpCommTimeouts);
                    Win32.GetCommState(this.m_ahSerial[0], ref structure);
                    // 0x2580 is 9600 baud, with 8 data bits, no parity, two stop bits (StopBits
                    // 2), no handshaking, and DTR and RTS enabled. The higher rate is set only
                    // after identification.
                    structure.BaudRate = 0x2580;
                    structure.fBinary = 1;
                    structure.fParity = 0;
                    structure.fOutxCtsFlow = 0;
                    structure.fOutxDsrFlow = 0;
                    structure.fDtrControl = 1;
                    structure.fDsrSensitivity = 0;
                    structure.fTXContinueOnXoff = 1;
                    structure.fOutX = 0;
                    structure.fInX = 0;
                    structure.fErrorChar = 0;
                    structure.fNull = 0;
                    structure.fRtsControl = 1;
                    structure.fAbortOnError = 0;
                    structure.ByteSize = 8;
                    structure.Parity = 0;
                    structure.StopBits = 2;
                    Win32.SetCommState(this.m_ahSerial[0], ref structure);
                    // EscapeCommFunction 6 clears DTR and 5 sets it, giving a 10 ms low pulse.
                    // Both queues are then purged so nothing left from before the pulse is read as
                    // a reply.
                    Win32.EscapeCommFunction(this.m_ahSerial[0], 6);
                    Thread.Sleep(10);
                    Win32.EscapeCommFunction(this.m_ahSerial[0], 5);
                    Win32.PurgeComm(this.m_ahSerial[0], PURGE_RXCLEAR);
                    Win32.PurgeComm(this.m_ahSerial[0], PURGE_TXCLEAR);
                    Thread.Sleep(10);
                }
                else
                {
                    // On later passes the DTR pulse is repeated before each identify attempt. The
                    // device then gets 400 ms to settle on the first try and 10 ms after that.
                    Win32.EscapeCommFunction(this.m_ahSerial[0], 6);
                    Thread.Sleep(10);
                    Win32.EscapeCommFunction(this.m_ahSerial[0], 5);
                    if (bFirstTry)
                    {
                        Thread.Sleep(400);
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                    Win32.PurgeComm(this.m_ahSerial[0], PURGE_RXCLEAR);
                    Win32.PurgeComm(this.m_ahSerial[0], PURGE_TXCLEAR);
                    // This is the identify command 0x41 0x41 with four zero bytes. Byte 7 is the
                    // precomputed checksum 0x41+0x41 = 130. A reply starting 0x53 0x56 counts as a
                    // valid identification.
                    this.m_buf[0] = 0x41;
                    this.m_buf[1] = 0x41;
                    this.m_buf[2] = 0;
                    this.m_buf[3] = 0;
                    this.m_buf[4] = 0;
                    this.m_buf[5] = 0;
                    this.m_buf[6] = 0;
                    this.m_buf[7] = 130;
                    // No reply at all sets bNoReply. This skips the resend below and goes straight
                    // to the failure handling.
                    if (!this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
                    {
                        bNoReply = true;
                    }
                    else if ((this.m_buf[0] == 0x53) && (this.m_buf[1] == 0x56))
                    {
                        bResponded = true;
                    }
                    else
                    {
                        // A wrong reply triggers a resync. A single zero byte is sent up to 10
                        // times, 100 ms apart, for at most about one second, and any bytes
                        // COMSTAT.cbInQue reports as queued are read and dropped once they arrive.
                        Win32.COMSTAT lpStat = new Win32.COMSTAT();
                        uint lpErrors = 0;
                        for (int nAttempt = 0; nAttempt < 10; nAttempt++)
                        {
                            this.m_buf[0] = 0;
                            this.Serial(this.m_ahSerial[0], this.m_buf, 1, 0);
                            Thread.Sleep(100);
                            Win32.ClearCommError(this.m_ahSerial[0], ref lpErrors, ref lpStat);
                            if (lpStat.cbInQue > 0)
                            {
                                this.Serial(this.m_ahSerial[0], this.m_buf, 0, (int)lpStat.cbInQue);
                                break;
                            }
                        }
                    }
                }
                // This block runs after a resync, and also on the pass that just created the
                // handle, since neither flag is set then. For a fresh handle this is the first
                // identify the device receives.
                if (!bResponded && !bNoReply)
                {
                    Win32.PurgeComm(this.m_ahSerial[0], PURGE_RXCLEAR);
                    Win32.PurgeComm(this.m_ahSerial[0], PURGE_TXCLEAR);
                    // MinimalOpen returns success here without an identify reply, so m_nModel is
                    // not read from the device on this path.
                    if (nQuitType == OpenFinish.MinimalOpen)
                    {
                        return true;
                    }
                    this.m_buf[0] = 0x41;
                    this.m_buf[1] = 0x41;
                    this.m_buf[2] = 0;
                    this.m_buf[3] = 0;
                    this.m_buf[4] = 0;
                    this.m_buf[5] = 0;
                    this.m_buf[6] = 0;
                    this.m_buf[7] = 130;
                    if (this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5) && ((this.m_buf[0] == 0x53) && (this.m_buf[1] == 0x56)))
                    {
                        bResponded = true;
                    }
                }
                if (!bResponded)
                {
                    // The first failure only clears bFirstTry and loops again; bFirstTry also picks
                    // the 400 ms settle after the DTR pulse, so the second attempt waits 10 ms instead.
                    if (bFirstTry)
                    {
                        bFirstTry = false;
                        continue;
                    }
                    // After the second failed identify the user is asked. Retry keeps bFirstTry
                    // false, so later attempts use the 10 ms settle.
                    if (!bShowEnhancedDialogue)
                    {
                        DialogResult result = RTLHelp.RTLMessageBoxShow(MT.LU("IES_E3_B"), MT.LU("IES_E3_H"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                        if (result == DialogResult.Retry)
                        {
                            continue;
                        }
                        this.Close();
                        return false;
                    }
                    string[] troubleShootPoints = new string[] { MT.LU("IES_E7_B1A"), MT.LU("IES_E7_B2"), MT.LU("IES_E7_B3"), MT.LU("IES_E7_B4") };
                    DialogInitialCommsError error = new DialogInitialCommsError(troubleShootPoints);
                    DialogResult resultEnhanced = error.ShowDialog();
                    Application.DoEvents();
                    if (resultEnhanced == DialogResult.Retry)
                    {
                        continue;
                    }
                    if (resultEnhanced == DialogResult.Cancel)
                    {
                        this.Close();
                        return true;
                    }
                    this.Close();
                    return false;
                }
                // Bytes 2 and 3 of the identify reply carry the model code and firmware version. A
                // code outside the Model enum closes the port.
                this.m_nModel = (Model)this.m_buf[2];
                this.m_nFirmwareVersion = this.m_buf[3];
                if (!Enum.IsDefined(typeof(Model), this.m_nModel))
                {
                    RTLHelp.RTLMessageBoxShow(MT.LU("IES_E4_B"), MT.LU("IES_E4_H"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    this.Close();
                    return false;
                }
                // The Interface model stops here and stays at 9600 baud, with no rate-change
                // command.
                if (this.m_nModel == Model.Interface)
                {
                    return true;
                }
                // This frame is 0x41, 70, 2 with zeros, and its checksum is 0x41+0x46+0x02 = 0x89.
                // The host changes rate only after this command is acknowledged at 9600.
                this.m_buf[0] = 0x41;
                this.m_buf[1] = 70;
                this.m_buf[2] = 2;
                this.m_buf[3] = 0;
                this.m_buf[4] = 0;
                this.m_buf[5] = 0;
                this.m_buf[6] = 0;
                this.m_buf[7] = 0;
                for (int i = 0; i < 7; i++)
                {
                    this.m_buf[7] = (byte)(this.m_buf[7] + this.m_buf[i]);
                }
                // On failure, Retry returns to the loop top. The handle already exists, so the
                // full handshake runs again before this command is resent.
                if (!this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
                {
                    DialogResult result = RTLHelp.RTLMessageBoxShow(MT.LU("IES_E3_B"), MT.LU("IES_E3_H"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                    if (result != DialogResult.Retry)
                    {
                        break;
                    }
                    continue;
                }
                // After a 100 ms pause the port is reconfigured to 0x9600 (38400 baud). Received
                // data is purged so bytes from the rate change are not taken as replies.
                Thread.Sleep(100);
                Win32.GetCommState(this.m_ahSerial[0], ref structure);
                structure.BaudRate = 0x9600;
                Win32.SetCommState(this.m_ahSerial[0], ref structure);
                Win32.PurgeComm(this.m_ahSerial[0], PURGE_RXCLEAR);
                return true;
            }
            this.Close();
            return false;
        }

        /// <summary>
        /// Same as Open, but connection failures show the troubleshooting dialogue instead of a
        /// plain Retry/Cancel box.
        /// </summary>
        public override bool OpenInitial()
        {
            return this.OpenBody(true, OpenChoice.LoggingProducts, OpenFinish.GenProtOpen);
        }

        /// <summary>
        /// Passes NoTypeCheckOpen. OpenCOM tests only for MinimalOpen, so on the COM path this
        /// behaves the same as Open.
        /// </summary>
        public bool OpenNoTypeCheck()
        {
            return this.OpenBody(false, OpenChoice.LoggingProducts, OpenFinish.NoTypeCheckOpen);
        }

        /// <summary>
        /// Passes the DHT338 open choice. Only the USB routine receives that argument, so on other
        /// port types this matches Open.
        /// </summary>
        public bool OpenProduction()
        {
            return this.OpenBody(false, OpenChoice.DHT338, OpenFinish.GenProtOpen);
        }

        /// <summary>
        /// A static call that replaces the single override object shared by every instance, reading
        /// the named file into a newly created one on each call.
        /// </summary>
        public static void ReadInOverrideStrings(string strFileName)
        {
            m_eso = new EasySenseSensorOverride(InterfaceBase.m_bDebugMode);
            m_eso.ReadInOverrideStrings(strFileName);
        }

        /// <summary>
        /// Passes MinimalOpen. On the COM path this returns success right after the first identify
        /// that gets no valid answer, without reading the model or changing the baud rate.
        /// </summary>
        public bool OpenBootloader()
        {
            return this.OpenBody(false, OpenChoice.LoggingProducts, OpenFinish.MinimalOpen);
        }
    }
}
