/*
 * Opens a connection to an instrument over one of several links (FTDI USB handles found by device
 * ID, a HID fallback, a SetupAPI flash-class device, or an already-connected TCP stream), then
 * identifies it. Every path sends the same 8-byte command from m_buf through Serial and, on a good
 * reply, takes the model from reply byte 2 and the firmware version from byte 3. The open paths
 * share m_ahSerial (the handle array), m_buf (command and reply buffer) and the m_nNumUSBOpen
 * session counter. Close releases whatever the transport acquired. GetCapabilities and
 * GetSpecialCaseTest read the model and handle count left behind by the last open.
 */
namespace CalroVan
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using JalreNex;

    public partial class InterfaceEasySense : InterfaceBase
    {
        /// <summary>
        /// Returns true on a confirmed open, and also when the user picks Cancel in the enhanced
        /// dialog. Returns false otherwise, closing the port on the later failure paths.
        /// </summary>
        private bool OpenUSB(bool bShowEnhancedDialogue, InterfaceEasySense.OpenChoice nOpenChoice, InterfaceEasySense.OpenFinish nQuitType)
        {
            // Lets the first failed probe retry once without asking the user. Because m_ahSerial
            // is kept, that retry only purges and probes again.
            bool bFirstTry = true;
            DialogResult resultEnhanced = DialogResult.None;
            // DCBlength must hold the struct size before FT_W32_GetCommState fills the structure.
            JalreNex.Win32.FTDCB lpDCB = new JalreNex.Win32.FTDCB();
            lpDCB.DCBlength = Marshal.SizeOf(typeof(JalreNex.Win32.FTDCB));
            // Each pass opens handles only if none are held, then purges and probes. Dialog
            // choices decide whether to loop, return or break.
            while (true)
            {
                if (this.m_ahSerial == null)
                {
                    ArrayList alLocIDs;
                    string strName;
                    while (true)
                    {
                        // A false result (no devices, a driver error, or no matching ID) falls
                        // through to HID detection rather than failing at once.
                        if (this.GetUSBProductName(out alLocIDs, out strName, nOpenChoice))
                        {
                            break;
                        }
                        // Counts failed HID probes for the device DetectHid reports. Each failure
                        // re-runs DetectHid.
                        int nHidTries = 0;
                        while (this._VisionHid.DetectHid())
                        {
                            // Only these vendor/product pairs switch the transport to USBHID2. Any
                            // other detected HID device keeps the current transport type.
                            if (((((this._VisionHid.m_nCurrentVid == 0xf000) && (this._VisionHid.m_nCurrentPid == 0xf538)) || ((this._VisionHid.m_nCurrentVid == 0x4d8) && (this._VisionHid.m_nCurrentPid == 0xf538))) || ((this._VisionHid.m_nCurrentVid == 0x4d8) && (this._VisionHid.m_nCurrentPid == 0xf0ca))) || ((this._VisionHid.m_nCurrentVid == 0x4d8) && (this._VisionHid.m_nCurrentPid == 0xf097)))
                            {
                                this.m_nTransportType = InterfaceEasySense.Transports.USBHID2;
                            }
                            // The HID path probes through a single zero handle instead of an FTDI
                            // handle.
                            this.m_ahSerial = new IntPtr[1];
                            this.m_ahSerial[0] = IntPtr.Zero;
                            // The identify command. Its last byte, 130, equals 0x41 + 0x41, which
                            // is the byte sum of bytes 0 to 6, the same checksum rule
                            // DisableWiFiDiscovery computes.
                            this.m_buf[0] = 0x41;
                            this.m_buf[1] = 0x41;
                            this.m_buf[2] = 0;
                            this.m_buf[3] = 0;
                            this.m_buf[4] = 0;
                            this.m_buf[5] = 0;
                            this.m_buf[6] = 0;
                            this.m_buf[7] = 130;
                            if (this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
                            {
                                // CheckOpenedModel is reached on Serial's success alone, without
                                // the reply header comparison the FTDI probe makes.
                                return this.CheckOpenedModel(nQuitType);
                            }
                            // A found HID device gets four tries in all (nHidTries = 0 to 3) before
                            // the open gives up and returns false without showing a dialog.
                            if (nHidTries >= 3)
                            {
                                return false;
                            }
                            nHidTries++;
                        }
                        // In the plain message box, Retry re-runs the USB scan and HID detection.
                        // Cancel returns false.
                        if (!bShowEnhancedDialogue)
                        {
                            string text;
                            if (nOpenChoice == InterfaceEasySense.OpenChoice.LoggingProducts)
                            {
                                text = JalreNex.MT.LU("IES_E5_B") + "\n\r\n\r" + JalreNex.MT.LU("IES_E5_B2");
                            }
                            else
                            {
                                text = "Please connect the DHT338";
                            }
                            if (DialogResult.Retry == JalreNex.RTLHelp.RTLMessageBoxShow(text, JalreNex.MT.LU("IES_E5_H"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation))
                            {
                                continue;
                            }
                            return false;
                        }
                        // Enhanced dialog: Cancel returns true, Abort returns false, and any other
                        // result repeats the scan.
                        string[] message = new string[] { JalreNex.MT.LU("IES_E5_B") + "\n\r\n\r" + JalreNex.MT.LU("IES_E5_B2") };
                        DialogInitialCommsError error = new DialogInitialCommsError(message);
                        DialogResult result = error.ShowDialog();
                        Application.DoEvents();
                        if (result == DialogResult.Cancel)
                        {
                            return true;
                        }
                        if (result == DialogResult.Abort)
                        {
                            return false;
                        }
                    }
                    // One handle is opened per location ID. Only handle 0 is configured, purged
                    // and probed below; the others are just held until Close.
                    this.m_ahSerial = new IntPtr[alLocIDs.Count];
                    for (int i = 0; i < this.m_ahSerial.Length; i++)
                    {
                        // 3221225472 is 0xC0000000, read plus write access. Share mode 0 makes the
                        // open exclusive, and 3 opens an existing device.
                        this.m_ahSerial[i] = JalreNex.Win32.FT_W32_CreateFile((uint) alLocIDs[i], 3221225472, 0, 0, 3, 0x84, 0);
                        // If any handle fails, the ones already opened are released, in reverse
                        // order, before the error is shown. This open is not yet counted in
                        // m_nNumUSBOpen, so Close (which uncounts one) is not used.
                        if (this.m_ahSerial[i] == ((IntPtr) (-1)))
                        {
                            while (--i >= 0)
                                JalreNex.Win32.FT_W32_CloseHandle(this.m_ahSerial[i]);
                            this.m_ahSerial = null;
                            string text = JalreNex.MT.LU("IES_E5_B") + "\n\r\n\r" + JalreNex.MT.LU("IES_E5_B2");
                            JalreNex.RTLHelp.RTLMessageBoxShow(text, JalreNex.MT.LU("IES_E5_H"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return false;
                        }
                    }
                    // Counted once per successful open, not per handle. Close decrements it once,
                    // and GetUSBProductName rebuilds its device list only while it is zero.
                    m_nNumUSBOpen++;
                    // Total read timeout is 20 ms per byte plus 500 ms, so a 5-byte read waits up
                    // to 600 ms. An 8-byte write waits up to 10 × 8 + 500 = 580 ms.
                    JalreNex.Win32.FTTIMEOUTS ftto = new JalreNex.Win32.FTTIMEOUTS();
                    ftto.ReadIntervalTimeout = 0;
                    ftto.ReadTotalTimeoutMultiplier = 20;
                    ftto.ReadTotalTimeoutConstant = 500;
                    ftto.WriteTotalTimeoutMultiplier = 10;
                    ftto.WriteTotalTimeoutConstant = 500;
                    JalreNex.Win32.FT_W32_SetCommTimeouts(this.m_ahSerial[0], ref ftto);
                    // Reading the current state first keeps any fields not set below at the
                    // driver's values.
                    JalreNex.Win32.FT_W32_GetCommState(this.m_ahSerial[0], ref lpDCB);
                    // 0x2580 is 9600 baud. The settings below give 8 data bits, no parity and one
                    // stop bit, with CTS/DSR and XON/XOFF flow control off and DTR and RTS held
                    // enabled.
                    lpDCB.BaudRate = 0x2580;
                    lpDCB.fBinary = 1;
                    lpDCB.fParity = 0;
                    lpDCB.fOutxCtsFlow = 0;
                    lpDCB.fOutxDsrFlow = 0;
                    lpDCB.fDtrControl = 1;
                    lpDCB.fDsrSensitivity = 0;
                    lpDCB.fTXContinueOnXoff = 1;
                    lpDCB.fOutX = 0;
                    lpDCB.fInX = 0;
                    lpDCB.fErrorChar = 0;
                    lpDCB.fNull = 0;
                    lpDCB.fRtsControl = 1;
                    lpDCB.fAbortOnError = 0;
                    lpDCB.ByteSize = 8;
                    lpDCB.Parity = 0;
                    lpDCB.StopBits = 0;
                    JalreNex.Win32.FT_W32_SetCommState(this.m_ahSerial[0], ref lpDCB);
                }
                // Runs on every pass, retries included, so stale bytes from an earlier exchange
                // cannot be read as the probe reply.
                JalreNex.Win32.FT_W32_PurgeComm(this.m_ahSerial[0], PURGE_RXCLEAR);
                JalreNex.Win32.FT_W32_PurgeComm(this.m_ahSerial[0], PURGE_TXCLEAR);
                // MinimalOpen stops before any probe, so m_nModel and m_nFirmwareVersion keep
                // their previous values.
                if (nQuitType == InterfaceEasySense.OpenFinish.MinimalOpen)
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
                if (this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
                {
                    // A reply whose first two bytes match is accepted. Otherwise the code
                    // resynchronises below and probes once more.
                    if ((this.m_buf[0] == 0x53) && (this.m_buf[1] == 0x56))
                    {
                        return this.CheckOpenedModel(nQuitType);
                    }
                    // Drains everything queued in the input buffer, as reported by cbInQue, in
                    // reads of at most 0x100 (256) bytes.
                    JalreNex.Win32.FTCOMSTAT ftcs = new JalreNex.Win32.FTCOMSTAT();
                    uint lpErrors = 0;
                    while (true)
                    {
                        JalreNex.Win32.FT_W32_ClearCommError(this.m_ahSerial[0], ref lpErrors, ref ftcs);
                        if (ftcs.cbInQue == 0)
                        {
                            break;
                        }
                        // For example, 600 queued bytes are read as 256, 256 and then 88.
                        uint nChunk = (ftcs.cbInQue > 0x100) ? ((uint) 0x100) : ftcs.cbInQue;
                        this.Serial(this.m_ahSerial[0], this.m_buf, 0, (int) nChunk);
                    }
                    // Sends up to ten single zero bytes, 20 ms apart. It stops at the first one
                    // that produces input and reads that input away.
                    for (int j = 0; j < 10; j++)
                    {
                        this.m_buf[0] = 0;
                        this.Serial(this.m_ahSerial[0], this.m_buf, 1, 0);
                        Thread.Sleep(20);
                        JalreNex.Win32.FT_W32_ClearCommError(this.m_ahSerial[0], ref lpErrors, ref ftcs);
                        if (ftcs.cbInQue > 0)
                        {
                            this.Serial(this.m_ahSerial[0], this.m_buf, 0, (int) ftcs.cbInQue);
                            break;
                        }
                    }
                    // Second identify attempt after resynchronising. A failure here drops through
                    // to the retry and dialog logic.
                    this.m_buf[0] = 0x41;
                    this.m_buf[1] = 0x41;
                    this.m_buf[2] = 0;
                    this.m_buf[3] = 0;
                    this.m_buf[4] = 0;
                    this.m_buf[5] = 0;
                    this.m_buf[6] = 0;
                    this.m_buf[7] = 130;
                    if (this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
                    {
                        if ((this.m_buf[0] == 0x53) && (this.m_buf[1] == 0x56))
                        {
                            return this.CheckOpenedModel(nQuitType);
                        }
                    }
                }
                // Only the second and later consecutive failures reach the dialogs.
                if (bFirstTry)
                {
                    bFirstTry = false;
                }
                else
                {
                    if (!bShowEnhancedDialogue)
                    {
                        // Retry loops back to purge and probe on the same handles. Anything else
                        // closes the port and returns false.
                        if (DialogResult.Retry != JalreNex.RTLHelp.RTLMessageBoxShow(JalreNex.MT.LU("IES_E6_B1") + "\n" + JalreNex.MT.LU("IES_E6_B2"), JalreNex.MT.LU("IES_E6_H"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation))
                        {
                            this.Close();
                            return false;
                        }
                        continue;
                    }
                    // Enhanced troubleshooting dialog. Retry loops; any other result leaves the
                    // loop and is resolved after it.
                    string[] troubleShootPoints = new string[] { JalreNex.MT.LU("IES_E7_B1B"), JalreNex.MT.LU("IES_E7_B2"), JalreNex.MT.LU("IES_E7_B3"), JalreNex.MT.LU("IES_E7_B4") };
                    DialogInitialCommsError error = new DialogInitialCommsError(troubleShootPoints);
                    resultEnhanced = error.ShowDialog();
                    Application.DoEvents();
                    if (resultEnhanced != DialogResult.Retry)
                    {
                        break;
                    }
                }
            }
            // Cancel still closes the port but reports true, matching the Cancel result of the
            // earlier device-search dialog.
            if (resultEnhanced == DialogResult.Cancel)
            {
                this.Close();
                return true;
            }
            this.Close();
            return false;
        }

        /// <summary>
        /// Reads the model and firmware from the reply still held in m_buf, so it must run straight
        /// after a successful probe. Returns true unless a type check fails.
        /// </summary>
        private bool CheckOpenedModel(InterfaceEasySense.OpenFinish nQuitType)
        {
            this.m_nModel = (InterfaceEasySense.Model) this.m_buf[2];
            this.m_nFirmwareVersion = this.m_buf[3];
            if (this.m_nModel == InterfaceEasySense.Model.E1L)
            {
                // An E1L open records how many handles were opened. GetSpecialCaseTest later
                // compares this count with 1.
                this.m_nNumLoggersConnectedAtLastOpen = this.m_ahSerial.Length;
            }
            // This remap runs before the enum check, so the check sees VisionPCUSB.
            if ((this.m_nModel == InterfaceEasySense.Model.VisionCE) && this._VisionHid.DeviceDetected)
            {
                this.m_nModel = InterfaceEasySense.Model.VisionPCUSB;
            }
            // NoTypeCheckOpen accepts any model byte, even one not defined in the enum.
            if (nQuitType == InterfaceEasySense.OpenFinish.NoTypeCheckOpen)
            {
                return true;
            }
            // An undefined model byte shows an error, closes the port and returns false.
            if (!Enum.IsDefined(typeof(InterfaceEasySense.Model), this.m_nModel))
            {
                JalreNex.RTLHelp.RTLMessageBoxShow(JalreNex.MT.LU("IES_E4_B"), JalreNex.MT.LU("IES_E4_H"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds which FTDI devices to open and returns their location IDs for OpenUSB to open by
        /// location. Returns false if the scan fails, nothing matches, or a chosen device cannot
        /// have its latency timer set.
        /// </summary>
        private bool GetUSBProductName(out ArrayList alUSBLocIDs, out string strUSBName, InterfaceEasySense.OpenChoice nOpenChoice)
        {
            ArrayList alWizardLocIDs = new ArrayList();
            ArrayList alOtherLocIDs = new ArrayList();
            ArrayList alWizardIndices = new ArrayList();
            ArrayList alOtherIndices = new ArrayList();
            alUSBLocIDs = null;
            strUSBName = "";
            // While a USB session is open, the device count cached from the last scan is reused
            // instead of rebuilding the list.
            if (m_nNumUSBOpen == 0)
            {
                uint status = JalreNex.Win32.FT_CreateDeviceInfoList(ref m_nNumDevicesConnected);
                if (status != 0)
                {
                    return false;
                }
            }
            if (m_nNumDevicesConnected == 0)
            {
                return false;
            }
            uint lpdwFlags = 0;
            uint lpdwType = 0;
            uint lpdwID = 0;
            uint lpdwLocID = 0;
            StringBuilder sbSerialNumber = new StringBuilder(0x40);
            StringBuilder sbDescription = new StringBuilder(0x40);
            IntPtr ftHandle = IntPtr.Zero;
            // Any error reading a device's details abandons the whole scan with false.
            for (uint i = 0; i < m_nNumDevicesConnected; i++)
            {
                uint status = JalreNex.Win32.FT_GetDeviceInfoDetail(i, ref lpdwFlags, ref lpdwType, ref lpdwID, ref lpdwLocID, sbSerialNumber, sbDescription, ref ftHandle);
                if (status != 0)
                {
                    return false;
                }
                if (nOpenChoice == InterfaceEasySense.OpenChoice.LoggingProducts)
                {
                    // For logging products, devices with ID 0x403ba8a are grouped in a separate
                    // list from the other accepted IDs.
                    if ((((lpdwID == 0x403fe5b) || (lpdwID == 0x403fe5c)) || ((lpdwID == 0x403fe5d) || (lpdwID == 0x403fe5e))) || (((lpdwID == 0x403ba88) || (lpdwID == 0x403ba8a)) || (lpdwID == 0x403ba8b)))
                    {
                        if (lpdwID == 0x403ba8a)
                        {
                            alWizardLocIDs.Add(lpdwLocID);
                            alWizardIndices.Add(i);
                        }
                        else
                        {
                            alOtherLocIDs.Add(lpdwLocID);
                            alOtherIndices.Add(i);
                        }
                    }
                }
                else if ((nOpenChoice == InterfaceEasySense.OpenChoice.DHT338) && (lpdwID == 0x403fe5f))
                {
                    alOtherLocIDs.Add(lpdwLocID);
                    alOtherIndices.Add(i);
                }
            }
            ArrayList alOpenIndices = new ArrayList();
            // DHT338: only the first matching device is used, even when several are attached.
            if (nOpenChoice == InterfaceEasySense.OpenChoice.DHT338)
            {
                if (alOtherLocIDs.Count == 0)
                {
                    return false;
                }
                alUSBLocIDs = new ArrayList();
                alUSBLocIDs.Add(alOtherLocIDs[0]);
                alOpenIndices.Add(alOtherIndices[0]);
            }
            // Every 0x403ba8a device is used together. If there are none, only the first of the
            // other accepted devices is used. For example, two 0x403ba8a units and one 0x403fe5b
            // unit yield two location IDs, and OpenUSB opens two handles.
            if (nOpenChoice == InterfaceEasySense.OpenChoice.LoggingProducts)
            {
                alUSBLocIDs = alWizardLocIDs;
                // alOpenIndices and alWizardIndices are the same list here, so adding to
                // alOpenIndices below also changes alWizardIndices.
                alOpenIndices = alWizardIndices;
                if (alWizardLocIDs.Count == 0)
                {
                    if (alOtherLocIDs.Count == 0)
                    {
                        return false;
                    }
                    alUSBLocIDs = new ArrayList();
                    alUSBLocIDs.Add(alOtherLocIDs[0]);
                    alOpenIndices.Add(alOtherIndices[0]);
                }
            }
            strUSBName = "";
            // Each chosen device is opened by index just long enough to set a 2 ms latency timer,
            // then closed again before OpenUSB reopens it by location.
            foreach (uint nDeviceIndex in alOpenIndices)
            {
                uint status = JalreNex.Win32.FT_Open((int) nDeviceIndex, ref ftHandle);
                if (status != 0)
                {
                    return false;
                }
                status = JalreNex.Win32.FT_SetLatencyTimer(ftHandle, 2);
                if (status != 0)
                {
                    // The temporary handle is closed before failing, so no handle is left open on
                    // this path.
                    JalreNex.Win32.FT_Close(ftHandle);
                    return false;
                }
                JalreNex.Win32.FT_Close(ftHandle);
            }
            return true;
        }

        /// <summary>
        /// Same retry and dialog flow as OpenUSB, but with a single handle from Flash_GetHandle and
        /// no resynchronisation step. unsafe is needed to pass the address of nReturnedBytes.
        /// </summary>
        private unsafe bool OpenFlash(bool bShowEnhancedDialogue)
        {
            bool bFirstTry = true;
            int nReturnedBytes;
            DialogResult resultEnhanced = DialogResult.None;
            while (true)
            {
                // The handle is obtained only once; retries reuse it.
                if (this.m_ahSerial == null)
                {
                    this.m_ahSerial = new IntPtr[1];
                    this.m_ahSerial[0] = this.Flash_GetHandle();
                    Marshal.GetLastWin32Error();
                    // (IntPtr)(-1) is the failure value Flash_GetHandle returns on every error
                    // path.
                    if (this.m_ahSerial[0] == ((IntPtr) (-1)))
                    {
                        this.Close();
                        JalreNex.RTLHelp.RTLMessageBoxShow(JalreNex.MT.LU("IFLSH_E2_B"), JalreNex.MT.LU("IFLSH_E2_H"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return false;
                    }
                }
                // This device I/O control is sent before each probe, including retries.
                JalreNex.Win32.DeviceIoControl(this.m_ahSerial[0], 0x222008, null, 0, null, 0, &nReturnedBytes, null);
                this.m_buf[0] = 0x41;
                this.m_buf[1] = 0x41;
                this.m_buf[2] = 0;
                this.m_buf[3] = 0;
                this.m_buf[4] = 0;
                this.m_buf[5] = 0;
                this.m_buf[6] = 0;
                this.m_buf[7] = 130;
                // Success needs both Serial's result and the matching first two reply bytes.
                if (this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5) && ((this.m_buf[0] == 0x53) && (this.m_buf[1] == 0x56)))
                {
                    this.m_nModel = (InterfaceEasySense.Model) this.m_buf[2];
                    this.m_nFirmwareVersion = this.m_buf[3];
                    if (!Enum.IsDefined(typeof(InterfaceEasySense.Model), this.m_nModel))
                    {
                        JalreNex.RTLHelp.RTLMessageBoxShow(JalreNex.MT.LU("IES_E4_B"), JalreNex.MT.LU("IES_E4_H"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        this.Close();
                        return false;
                    }
                    // A second control code and a 50 ms pause follow every accepted
                    // identification.
                    JalreNex.Win32.DeviceIoControl(this.m_ahSerial[0], 0x22200c, null, 0, null, 0, &nReturnedBytes, null);
                    Thread.Sleep(50);
                    return true;
                }
                // As in OpenUSB, one silent retry comes before any message.
                if (bFirstTry)
                {
                    bFirstTry = false;
                }
                else
                {
                    if (!bShowEnhancedDialogue)
                    {
                        DialogResult result = JalreNex.RTLHelp.RTLMessageBoxShow(JalreNex.MT.LU("IFLSH_E3_B"), JalreNex.MT.LU("IFLSH_E3_H"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                        if (result == DialogResult.Retry)
                        {
                            continue;
                        }
                        this.Close();
                        return false;
                    }
                    string[] troubleShootPoints = new string[] { JalreNex.MT.LU("IFLSH_E7_B1"), JalreNex.MT.LU("IFLSH_E7_B2"), JalreNex.MT.LU("IFLSH_E7_B3"), JalreNex.MT.LU("IFLSH_E7_B4") };
                    DialogInitialCommsError error = new DialogInitialCommsError(troubleShootPoints);
                    resultEnhanced = error.ShowDialog();
                    Application.DoEvents();
                    if (resultEnhanced != DialogResult.Retry)
                    {
                        break;
                    }
                }
            }
            // Cancel in the troubleshooting dialog closes the port and returns true. Any other
            // non-Retry result closes the port and returns false.
            if (resultEnhanced == DialogResult.Cancel)
            {
                this.Close();
                return true;
            }
            this.Close();
            return false;
        }

        /// <summary>
        /// Opens the first device interface of GUID_CLASS_FLASH through SetupAPI. Returns the file
        /// handle, or (IntPtr)(-1) on any failure.
        /// </summary>
        private IntPtr Flash_GetHandle()
        {
            IntPtr hFile;
            JalreNex.Win32.SP_DEVICE_INTERFACE_DATA device_interface_data = new JalreNex.Win32.SP_DEVICE_INTERFACE_DATA();
            IntPtr device = JalreNex.Win32.SetupDiGetClassDevs(ref JalreNex.Win32.GUID_CLASS_FLASH, IntPtr.Zero, IntPtr.Zero, 0x12);
            if (device == ((IntPtr) (-1)))
            {
                return (IntPtr) (-1);
            }
            device_interface_data.cbSize = Marshal.SizeOf(typeof(JalreNex.Win32.SP_DEVICE_INTERFACE_DATA));
            // Only interface index 0 is tried, so with several such devices attached, the first
            // one enumerated is used.
            if (JalreNex.Win32.SetupDiEnumDeviceInterfaces(device, IntPtr.Zero, ref JalreNex.Win32.GUID_CLASS_FLASH, 0, ref device_interface_data))
            {
                JalreNex.Win32.SP_DEVICE_INTERFACE_DETAIL_DATA structure = new JalreNex.Win32.SP_DEVICE_INTERFACE_DETAIL_DATA();
                int requiredSize = 0;
                // A first call with no buffer only reports requiredSize. The buffer is then
                // allocated to that size and filled by the second call.
                JalreNex.Win32.SetupDiGetDeviceInterfaceDetail(device, ref device_interface_data, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
                IntPtr pDetailData = Marshal.AllocHGlobal(requiredSize);
                structure.cbSize = 6;
                Marshal.StructureToPtr(structure, pDetailData, false);
                if (!JalreNex.Win32.SetupDiGetDeviceInterfaceDetail(device, ref device_interface_data, pDetailData, requiredSize, ref requiredSize, IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(pDetailData);
                }
                else
                {
                    // The device path begins after the 4-byte cbSize field of the detail
                    // structure.
                    IntPtr pDevicePath = (IntPtr) (((long) pDetailData) + 4);
                    string devicePath = Marshal.PtrToStringAuto(pDevicePath);
                    // Read/write access with share mode 0 (exclusive), opening an existing device.
                    hFile = JalreNex.Win32.CreateFile(devicePath, 0xC0000000, 0, 0, 3, 0, 0);
                    if (hFile == ((IntPtr) (-1)))
                    {
                        Marshal.FreeHGlobal(pDetailData);
                    }
                    else
                    {
                        Marshal.FreeHGlobal(pDetailData);
                        JalreNex.Win32.SetupDiDestroyDeviceInfoList(device);
                        return hFile;
                    }
                }
            }
            // The device info list is destroyed on every path after SetupDiGetClassDevs succeeds.
            JalreNex.Win32.SetupDiDestroyDeviceInfoList(device);
            return (IntPtr) (-1);
        }

        /// <summary>
        /// Needs m_tcpClient and m_tcpStream to be already connected. It opens nothing itself,
        /// drains pending input, then identifies the device once with no retry.
        /// </summary>
        private bool OpenWiFi()
        {
            // The zero handle is stored before the checks, so m_ahSerial is non-null even when
            // this returns false.
            this.m_ahSerial = new IntPtr[1];
            this.m_ahSerial[0] = IntPtr.Zero;
            if (this.m_tcpStream == null)
            {
                return false;
            }
            if (this.m_tcpClient == null)
            {
                return false;
            }
            if (!this.m_tcpClient.Connected)
            {
                return false;
            }
            // Discards whatever has arrived, checking every 10 ms until Available reports zero. An
            // IOException from reading Available or the stream gives false.
            while (true)
            {
                Thread.Sleep(10);
                int available;
                try
                {
                    available = this.m_tcpClient.Available;
                }
                catch (IOException)
                {
                    return false;
                }
                if (available == 0)
                {
                    break;
                }
                byte[] buffer = new byte[available];
                try
                {
                    this.m_tcpStream.Read(buffer, 0, available);
                }
                catch (IOException)
                {
                    return false;
                }
            }
            this.m_buf[0] = 0x41;
            this.m_buf[1] = 0x41;
            this.m_buf[2] = 0;
            this.m_buf[3] = 0;
            this.m_buf[4] = 0;
            this.m_buf[5] = 0;
            this.m_buf[6] = 0;
            this.m_buf[7] = 130;
            if (!this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
            {
                return false;
            }
            // A mismatched header returns false without closing; only an undefined model closes
            // the connection.
            if ((this.m_buf[0] != 0x53) || (this.m_buf[1] != 0x56))
            {
                return false;
            }
            this.m_nModel = (InterfaceEasySense.Model) this.m_buf[2];
            this.m_nFirmwareVersion = this.m_buf[3];
            if (!Enum.IsDefined(typeof(InterfaceEasySense.Model), this.m_nModel))
            {
                JalreNex.RTLHelp.RTLMessageBoxShow(JalreNex.MT.LU("IES_E4_B"), JalreNex.MT.LU("IES_E4_H"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a command with byte 2 set to 0 when State is true and 1 when it is false. Returns
        /// true only for a reply that starts with the four expected bytes.
        /// </summary>
        public override bool DisableWiFiDiscovery(bool State)
        {
            this.m_buf[0] = 0x45;
            this.m_buf[1] = 0x41;
            if (State)
            {
                this.m_buf[2] = 0;
            }
            else
            {
                this.m_buf[2] = 1;
            }
            this.m_buf[3] = 0;
            this.m_buf[4] = 0;
            this.m_buf[5] = 0;
            this.m_buf[6] = 0;
            this.m_buf[7] = 0;
            // Byte 7 is the byte sum of bytes 0 to 6, truncated to 8 bits. With State true this
            // gives 0x45 + 0x41 = 0x86, and with State false 0x87.
            for (int i = 0; i < 7; i++)
            {
                this.m_buf[7] = (byte) (this.m_buf[7] + this.m_buf[i]);
            }
            if (!this.Serial(this.m_ahSerial[0], this.m_buf, 8, 5))
            {
                return false;
            }
            if (((this.m_buf[0] != 0x53) || (this.m_buf[1] != 0x41)) || ((this.m_buf[2] != 0x43) || (this.m_buf[3] != 0x4b)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Safe to call when nothing is open. For every transport, m_ahSerial ends as null.
        /// </summary>
        public override void Close()
        {
            if (this.m_nTransportType == InterfaceEasySense.Transports.WiFi)
            {
                // WiFi only drops the zero handle; the TCP client and stream are left as they are.
                this.m_ahSerial = null;
            }
            else
            {
                if (this.m_ahSerial != null)
                {
                    // COM and Flash ports own one plain Win32 handle; every other port type
                    // uses FTDI handles and the open-session counter.
                    if ((this.m_nPortType == InterfaceHandler.PortType.ComPort) || (this.m_nPortType == InterfaceHandler.PortType.Flash))
                    {
                        JalreNex.Win32.CloseHandle(this.m_ahSerial[0]);
                    }
                    else
                    {
                        // Handles are closed in reverse order. CloseHidHandle runs once per
                        // handle, inside the loop.
                        for (int i = this.m_ahSerial.Length - 1; i >= 0; i--)
                        {
                            JalreNex.Win32.FT_W32_CloseHandle(this.m_ahSerial[i]);
                            this._VisionHid.CloseHidHandle();
                        }
                        // One decrement per close, clamped at zero, so extra Close calls cannot
                        // drive the counter negative.
                        m_nNumUSBOpen--;
                        if (m_nNumUSBOpen < 0)
                        {
                            m_nNumUSBOpen = 0;
                        }
                    }
                }
                this.m_ahSerial = null;
            }
        }

        /// <summary>
        /// Returns the stored _VisionRemoteFile value.
        /// </summary>
        public override string GetTempFile() => 
            this._VisionRemoteFile;

        public override InterfaceBase.Capabilities GetCapabilities()
        {
            // More than one open handle is checked before the model, so a multi-logger FTDI open
            // always gets these capabilities, with the handle count as the second argument.
            if ((this.m_ahSerial != null) && (this.m_ahSerial.Length > 1))
            {
                return new InterfaceBase.Capabilities("EasySense_E1L", this.m_ahSerial.Length, false, false, false, true, true, false, false, true, 20, 0xfa1, DHO.ExternalTrigger, false);
            }
            switch (this.m_nModel)
            {
                case InterfaceEasySense.Model.Interface:
                    return m_caps_Interface;

                case InterfaceEasySense.Model.RealTime:
                    return m_caps_RealTime;

                case InterfaceEasySense.Model.Logger:
                    return m_caps_Logger;

                case InterfaceEasySense.Model.Advanced:
                    return m_caps_Advanced;

                case InterfaceEasySense.Model.Fast:
                    return m_caps_Fast;

                case InterfaceEasySense.Model.Professional:
                    return m_caps_Professional;

                case InterfaceEasySense.Model.Flash:
                    return m_caps_Flash;

                case InterfaceEasySense.Model.QAdvanced:
                    return m_caps_QAdvanced;

                case InterfaceEasySense.Model.Q3:
                    return m_caps_Q3;

                case InterfaceEasySense.Model.Q5:
                    return m_caps_Q5;

                case InterfaceEasySense.Model.Link:
                    return m_caps_Link;

                case InterfaceEasySense.Model.QTimer:
                    return m_caps_QTimer;

                case InterfaceEasySense.Model.Q3p:
                    return m_caps_Q3p;

                case InterfaceEasySense.Model.Q5p:
                    return m_caps_Q5p;

                case InterfaceEasySense.Model.E1L:
                    return m_caps_E1L;

                case InterfaceEasySense.Model.E3L:
                    return m_caps_E3L;

                case InterfaceEasySense.Model.E4L:
                    return m_caps_E4L;

                case InterfaceEasySense.Model.VisionCE:
                    return m_caps_VisionCE;

                case InterfaceEasySense.Model.VisionPCUSB:
                    return m_caps_VisionPCUSB;

                case InterfaceEasySense.Model.PrimaryLogger:
                    return m_caps_PrimaryLogger;

                case InterfaceEasySense.Model.VLog4USB:
                    return m_caps_VLog4USB;

                case InterfaceEasySense.Model.VLog4WiFi:
                    return m_caps_VLog4WiFi;

                case InterfaceEasySense.Model.VLog8USB:
                    return m_caps_VLog8USB;

                case InterfaceEasySense.Model.VLog8WiFi:
                    return m_caps_VLog8WiFi;

                case InterfaceEasySense.Model.VisionPCWiFi:
                    return m_caps_VisionPCWiFi;

                case InterfaceEasySense.Model.VuPlusUSB:
                    return m_caps_VuPlusUSB;

                case InterfaceEasySense.Model.VuPlusBLE:
                    return m_caps_VuPlusBLE;

                case InterfaceEasySense.Model.VHub4USB:
                    return m_caps_VHub4USB;

                case InterfaceEasySense.Model.VHub4WiFi:
                    return m_caps_VHub4WiFi;

                case InterfaceEasySense.Model.VHub4BLE:
                    return m_caps_VHub4BLE;

                case InterfaceEasySense.Model.VHub8USB:
                    return m_caps_VHub8USB;

                case InterfaceEasySense.Model.VHub8WiFi:
                    return m_caps_VHub8WiFi;

                case InterfaceEasySense.Model.VHub8BLE:
                    return m_caps_VHub8BLE;
            }
            // Models not listed, including undefined values accepted by NoTypeCheckOpen, fall back
            // to the Interface capabilities.
            return m_caps_Interface;
        }

        public override int GetSpecialCaseTest(InterfaceBase.SpecialCaseTests nTest)
        {
            // Returns 1 only for this test when the model is E1L and the last E1L open held more
            // than one handle (the count is set in CheckOpenedModel). Every other case returns 0.
            if (nTest == InterfaceBase.SpecialCaseTests.Multiple1LinkAtLastOpen)
            {
                if ((this.m_nModel == InterfaceEasySense.Model.E1L) && (this.m_nNumLoggersConnectedAtLastOpen > 1))
                {
                    return 1;
                }
                return 0;
            }
            return 0;
        }
    }
}
