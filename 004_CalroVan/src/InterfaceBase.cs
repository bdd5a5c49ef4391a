/*
 * Defines the shared base for data-logger interface drivers: enumerations and structs describing
 * modes, sensors, triggers and retrieval settings, abstract operations that each concrete
 * interface must supply, and helpers those interfaces can share. ParseCalTable decodes a sensor's
 * calibration table from raw bytes into a SensorCalInfo. Calibrate and ReverseCalibValue then read
 * that SensorCalInfo to map raw ADC readings to calibrated values and back along a
 * piecewise-linear curve. BCD helpers convert between integers and packed decimal digits. The TCP
 * client and stream fields are either cleared or replaced by GiveValidIp, which, after adopting a
 * new client, calls the derived Open and then Close.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.Deployment;
using JalreNex;

namespace CalroVan
{
  /// <summary>
  /// Derived classes provide the device-specific operations, while this base holds the calibration
  /// arithmetic and the network connection fields they can use.
  /// </summary>
  public abstract class InterfaceBase
  {
    #region Base_Bits
    ////*************************************************************************************************
    ////* Public enums etc.
    ////************************************************************************************************* 
    public enum ProgramMode
    {
      NoControl,
      RealTime,
      Meters,
      Scope,
      Timing,
      EasyLog,
      SnapShot,
      RealTimeRemote,
      Busy,
      Pictogram
    }

    public enum SpecialCaseTests
    {
      Multiple1LinkAtLastOpen
    }

    /// <summary>
    /// The numeric values matter because ParseCalTable casts a raw table byte straight to this
    /// enum, so any byte outside 0 to 35 gives an unnamed value rather than an error.
    /// </summary>
    public enum SensorClass
    {
      /// <summary>
      /// A byte cast can never produce -1, so this value never comes out of a parsed calibration
      /// table.
      /// </summary>
      NotSet = -1, 
      SC00_NoSensor = 0,
      SC01_Temperature = 1,
      SC02_Light = 2,
      SC03_pH = 3,
      SC04_Position_Displacement = 4,
      SC05_Angle = 5,
      SC06_Sound = 6,
      SC07_Force = 7,
      SC08_Rotation_Spin = 8,
      SC09_Thermaflow = 9,
      SC10_Heatloss = 10,
      SC11_Conductivity = 11,
      SC12_Humidity = 12,
      SC13_Oxygen = 13,
      SC14_Pressure = 14,
      SC15_InfraRed = 15,
      SC16_UltraViolet = 16,
      SC17_Pendulum = 17,
      SC18_Voltage = 18,
      SC19_Current = 19,
      SC20_Magnetism = 20,
      SC21_Digital = 21,
      SC22_Pulse = 22,
      SC23_Count = 23,
      SC24_Manual = 24,
      SC25_Speed = 25,
      SC26_UnusedA = 26,
      SC27_Acceleration = 27,
      SC28_UnusedB = 28,
      SC29_Output = 29,
      SC30_Time = 30,
      SC31_Mass = 31,
      SC32_Geiger = 32,
      SC33_Sonic = 33,
      SC34_Resistance = 34,
      SC35_Heart = 35
    }

    public enum TriggerOnType
    {
      None,
      EnterPressed,
      Time,
      Analogue,
      Digital
    }

    public enum TriggerComparisonType
    {
      Higher,
      Lower,
      RisingEdge,
      FallingEdge
    }

    public enum TriggerDigitalChannelType
    {
      A,
      B
    }

    public enum TriggerPrePositionType
    {
      N_0PC,
      N_25PC,
      N_50PC,
      N_75PC,
      N_100PC
    }

    public enum RetrieveDataType
    {
      Continuous,
      Snapshot,
      Timing,
      Vision,
      Pictogram,
      Counting
    }

    public enum TimingRetrieveAction
    {
      NoDataAndWizard,
      DataAndWizard,
      DataNoWizard
    }

    public enum RetrieveTimingMode
    {
      Raw_atA,
      Raw_atAorB,
      Time_atA,
      Time_atAorB,
      Time_fromAtoB,
      Time_fromAtoA,
      Time_fromAtoEveryOtherA,
      Distance_PF,
      Distance_Pulley,
      Speed_AtA_SIC,
      Speed_atA_DIC,
      Speed_atA_PF,
      Speed_atA_Pulley,
      Speed_atAorB_SIC,
      Speed_atAorB_SIC_Three,
      Speed_fromAtoB,
      Accel_atA_DIC,
      Accel_atA_PF,
      Accel_atA_Pulley,
      Accel_fromAtoB_SIC,
      CountAtA,
      CountAtB,
      CountAandB
    }

    public enum ScanCommsAction
    {
      None,
      Abort,
      Scan
    }

    /// <summary>
    /// Extended calibration tables supply this value as a raw byte; tables parsed without the
    /// extended flag get None.
    /// </summary>
    public enum SensorType
    {
      None,
      Analogue,
      Digital,
      Serial
    }
    //************************************************************************************************  
    #endregion

    public static bool m_bDebugMode = false;

    //************************************************************************************************
    //* Public structs
    //************************************************************************************************
    public struct BasicRTI
    {
      public string strDuration;
      public TimeSpan tsDuration;
      public TimeSpan tsIntersample;
      public int nNumSamples;
      public int nMaxChannels;

      /// <summary>
      /// Arguments map one to one onto the fields in declaration order.
      /// </summary>
      public BasicRTI(string strDuration, TimeSpan tsDuration, TimeSpan tsIntersample, int nNumSamples, int nMaxChannels)
      {
        this.strDuration = strDuration;
        this.tsDuration = tsDuration;
        this.tsIntersample = tsIntersample;
        this.nNumSamples = nNumSamples;
        this.nMaxChannels = nMaxChannels;
      }
    }

    public struct AdvancedII
    {
      public string strIntersample;
      public TimeSpan tsIntersample;
      public int nMaxChannels;

      public AdvancedII(string strIntersample, TimeSpan tsIntersample, int nMaxChannels)
      {
        this.strIntersample = strIntersample;
        this.tsIntersample = tsIntersample;
        this.nMaxChannels = nMaxChannels;
      }
    }

    public struct ScopeInfo
    {
      public TimeSpan tsIntersample;
      public int nMaxChannels;

      public ScopeInfo(TimeSpan tsIntersample, int nMaxChannels)
      {
        this.tsIntersample = tsIntersample;
        this.nMaxChannels = nMaxChannels;
      }
    }   

    public struct Capabilities
    {
      public string strName;
      public int nNumChannels;
      public bool bHasTriggerOnEnter;
      public bool bHasTriggerOnTime;
      public bool bHasTriggerOnDigital;
      public bool bSupportsPreTrigger;
      public bool bSupportsSensorConfig;
      public bool bShowEasyLogWizard;
      public bool bSupportsRemote;
      public bool bDoesLogging;
      /// <summary>
      /// Per its name this limit is in milliseconds; it is only stored here, never checked.
      /// </summary>
      public int nMinIntersampleTimeForRealTimeInMs;
      public int nMaxNumSamples;
      public int nNumTimingChannels;
      public bool bNeedsStreamingForRealTime;

      /// <summary>
      /// Arguments are taken by position in the field order above, so any caller building one must
      /// keep to this order.
      /// </summary>
      public Capabilities(string strName, int nNumChannels, bool bHasTriggerOnEnter, bool bHasTriggerOnTime,
                          bool bHasTriggerOnDigital, bool bSupportsPreTrigger, bool bSupportsSensorConfig,
                          bool bShowEasyLogWizard, bool bSupportsRemote, bool bDoesLogging,
                          int nMinIntersampleTimeForRealTimeInMs, int nMaxNumSamples, int nNumTimingChannels,
                          bool bNeedsStreamingForRealTime)
      {
        this.strName = strName;
        this.nNumChannels = nNumChannels;
        this.bHasTriggerOnEnter = bHasTriggerOnEnter;
        this.bHasTriggerOnTime = bHasTriggerOnTime;
        this.bHasTriggerOnDigital = bHasTriggerOnDigital;
        this.bSupportsPreTrigger = bSupportsPreTrigger;
        this.bSupportsSensorConfig = bSupportsSensorConfig;
        this.bShowEasyLogWizard = bShowEasyLogWizard;
        this.bSupportsRemote = bSupportsRemote;
        this.bDoesLogging = bDoesLogging;
        this.nMinIntersampleTimeForRealTimeInMs = nMinIntersampleTimeForRealTimeInMs;
        this.nMaxNumSamples = nMaxNumSamples;
        this.nNumTimingChannels = nNumTimingChannels;
        this.bNeedsStreamingForRealTime = bNeedsStreamingForRealTime;
      }
    }

    //************************************************************************************************ 
    public struct SensorCalInfo
    {
      /// <summary>
      /// Built from two big-endian table bytes, so it ranges from 0 to 65535.
      /// </summary>
      public int nSensorID;
      public SensorClass nSensorClass;
      public string strName;
      public string strUnits;
      /// <summary>
      /// Copied directly from byte 4 of the table.
      /// </summary>
      public int nDps;
      /// <summary>
      /// ParseCalTable rejects zero, so a parsed table has at least one point, and nCalData then
      /// holds one entry fewer than this count.
      /// </summary>
      public int nNumCalPoints;
      /// <summary>
      /// fFirst and fLast are the calibrated values at the first and last calibration points; the
      /// points in between are assumed evenly spaced between them.
      /// </summary>
      public float fFirst;
      public float fLast;
      /// <summary>
      /// ADC reading of the first calibration point; Calibrate clamps anything below it to fFirst.
      /// </summary>
      public int nFirstADC;
      /// <summary>
      /// ADC step widths between consecutive points, not absolute readings: point k sits at
      /// nFirstADC plus the sum of the first k entries.
      /// </summary>
      public int[] nCalData;
      public bool bIsNoSensor;
      public SensorType nSensorType;
      /// <summary>
      /// Stored as the table byte multiplied by 100, or 0 for tables parsed without the extended
      /// flag.
      /// </summary>
      public int nSettleTime;
    }
    //************************************************************************************************  
    
    //************************************************************************************************  
    float _IncValue;
    /// <summary>
    /// These fields are scratch state for Calibrate; each call overwrites them, and they carry
    /// nothing between calls.
    /// </summary>
    int _Total;
    int _LastTotal;
    float _Answer;
    bool _Found;
    int _Index;
    //*************************************************************************************************
    //* Public functions
    //*************************************************************************************************
    public abstract bool Open();
    public abstract bool OpenInitial();
    /// <summary>
    /// GiveValidIp calls Open and then this method straight after adopting a new TCP client.
    /// </summary>
    public abstract void Close();
    public abstract bool DisableWiFiDiscovery(bool State);    
    public abstract uint CheckPicForData();
    public abstract int GetUnitType();
    public abstract string GetTempFile();
    public abstract Capabilities GetCapabilities();    
    public abstract void GetBasicRealTimeChoices(out BasicRTI[] aRti);
    public abstract void GetAdvancedRealTimeIntersamples(out AdvancedII[] aAii);
    public abstract void GetAdvancedDurations(out BasicRTI[] aRti);
    public abstract void GetScopeIntersamples(out ScopeInfo[] aSi);
    public abstract int GetSpecialCaseTest(SpecialCaseTests nTest);
    public abstract bool IndicateProgramMode(ProgramMode pm);
    public abstract bool SetupRemote(TriggerOnType nTriggerOn, DateTime dtStart,
                                     TriggerComparisonType nTriggerComparison, int nAnalogueTriggerChannel,
                                     float fAnalogueValue, TriggerDigitalChannelType nDigitalTriggerChannel,
                                     TriggerPrePositionType nPreTriggerPos, TimeSpan tsInterval,
                                     int nChannelsToLog, int nLogsToTake);
    public abstract bool SetupFastScopeScan(TriggerOnType nTriggerOn, DateTime dtStart,
                                     TriggerComparisonType nTriggerComparison, int nAnalogueTriggerChannel,
                                     float fAnalogueValue, TriggerDigitalChannelType nDigitalTriggerChannel,
                                     TriggerPrePositionType nPreTriggerPos, TimeSpan tsInterval,
                                     int nChannelsToLog, int nLogsToTake, ScanCommsAction nScanCommsAction, AutoResetEvent areLogFinished);
    public abstract bool HidReadAllChannels(InterfaceEasySenseHidStream HidStream);
    public abstract bool RetrieveDataSet_Open(out RetrieveDataType nRetrieveType);
    public abstract bool RetrieveLastDataSetWithDelete_Open(out RetrieveDataType nRetrieveType);
    public abstract bool RetrieveDataSet_GetAnalogueInfo(out int nNumChannels, out int nNumSamples,
                                            out bool bPreTriggerExists, out int nPreTriggerSample,
                                            out TimeSpan tsInterval, out DateTime dtStartTime, out string strDescription);
    public abstract bool RetrieveDataSet_GetAnalogueChannelInfo(int nChannel, out string strName, out string strUnits,
                                                   out float fMin, out float fMax, out int nDps,
                                                   out SensorClass nSensorClass, out int nSensorId);
    public abstract bool RetrieveDataSet_GetAnalogueSamples(ref float[] fAnalogueData);
    public abstract bool RetrieveDataSet_GetSnapshotTime(ref TimeSpan ts);
    public abstract bool RetrieveDataSet_GetSnapshotComment(out string str);
    public abstract bool RetrieveDataSet_GetTimingInfo(out int nNumSamples, out DateTime dtStartTime);
    public abstract bool RetrieveDataSet_GetTimingSample(ref double fTime, ref byte cData);
    public abstract bool RetrieveDataSet_GetCountingSample(ref double fTime, ref byte cData);
    public abstract bool RetrieveDataSet_GetTimingHeader(out TimingRetrieveAction nDataAction, out RetrieveTimingMode rtm, 
                                                out float fP1, out float fP2, out float fP3,
                                                out int nP4, out int nP5, out int nP6);
    public abstract bool RetrieveDataSet_Close();
    public abstract bool FastAndScopeIsScanFinished(out bool bResult);
    public abstract bool FastAndScopeAbortScan();
    //************************************************************************************************
    //* Real Time
    public abstract bool ReadAllChannels();
    public abstract bool GetAnalogueChannelInfo(int nChannel, out string strName, out string strUnits,
                                   out float fMin, out float fMax, out int nDps,
                                   out SensorClass nSensorClass, out int nSensorID, out bool bIsNoSensor);
    public abstract bool GetAnalogueCalibratedValue(int nChannel, out float fCalVal);
    public abstract bool GetReverseCalibratedValue(int nChannel, float fCalVal, out int nRawADC);
    public abstract int GetSettleTime(int nChannel);
    //************************************************************************************************
    //* Rails
    public abstract bool SensorRailsOff();
    public abstract bool SensorRailsOn();
    //************************************************************************************************
    //* Network share    
    public abstract int GetChannelANo();
    public abstract int GetChannelBNo();    
    //************************************************************************************************
    //* Real Time stream    
    public abstract bool RealTimeStreamStart(TimeSpan tsIntersample);
    public abstract bool RealTimeStreamStop();
    public abstract bool RealTimeStreamGetData(ref float[] afCalDataSpacedOut, ref bool bNewData);
    public abstract bool RealTimeStreamIsThereData(ref bool bNewData);
    //************************************************************************************************
    //* Timing
    public abstract bool Timing_Start();
    public abstract bool Timing_Stop();
    public abstract bool Timing_ReadEdge(out bool bValue, out byte cData, out double fTime);
    //************************************************************************************************
    //* Misc 
    public abstract bool SensorIsConfigurable(int nSensor, out bool bConfigurable);
    public abstract bool SensorIsInternal(int nSensor, out bool bInternalSensor);
    public abstract bool SensorIsInternalEnabled(int nSensor, out bool bInternalEnabled);
    public abstract bool SensorGetNumRanges(int nSensor, out int nNumRanges);
    public abstract bool SensorGetCurrentRange(int nSensor, out int nCurrentRange);
    public abstract bool SensorSetCurrentRange(int nSensor, int nNewRange);
    public abstract bool SensorGetGeneralString(int nSensor, out string strGenStr);
    public abstract bool SensorGetRangeString(int nSensor, int nIndex, out string strRangeStr);
    public abstract bool StartRangeOverrideStrings(int nSensorID);
    public abstract bool StopRangeOverrideStrings();
    public abstract bool ReadSerialString(out string str);
    public abstract bool SensorGetUserCalibrationType(int nSensor, int nRange, out int nCalbrationType);
    public abstract bool SensorGetFirmwareVersionNumber(int nSensor, out int nVersion);
    public abstract bool ReadLoggerString(out string strModel, out string strFirmware);
    public abstract bool SensorLoadCalTableToStorage(int nChannel, out int nHandle);
    public abstract void SensorDeleteCalTableFromStorage(int nHandle);
    public abstract bool SensorReadRawADC(int nChannel, out int nRawAdc);
    public abstract bool SensorGetDetailsOfStorage(int nHandle, out string strName, out string strUnits,
                                   out float fMin, out float fMax, out int nDps,
                                   out SensorClass nSensorClass, out int nSensorID, out bool bIsNoSensor,
                                   out int nFirstADC, out int[] anCalPoints);
    public abstract bool SensorCalibrateAdcAgainstStorage(int nRawAdc, int nHandle, out float fResult);
    public abstract bool SensorProgramEEPROM(int nSensor, int nAddress, byte cData);
    public abstract bool SensorReadEEPROM(int nSensor, int nAddress, out byte cData);
    public abstract bool RAW_Serial(byte[] buf, int nWriteLen, int nReadLen);
    //************************************************************************************************

    //************************************************************************************************
    //* Constructor
    //************************************************************************************************
    public InterfaceBase()
    {
      // The object starts with no connection and not in network mode; the share flag and share
      // name keep their default false and null.
      m_tcpClient = null;
      m_tcpStream = null;
      m_bUsingNetwork = false;
    }
    //************************************************************************************************
    //* protected functions
    //************************************************************************************************
    //******************************************************************************************
    protected unsafe bool ParseCalTable(byte[] buf, ref SensorCalInfo sci, bool bExtended)
    {
      // Table layout read here: byte 4 is decimal places, byte 5 the point count, byte 6 the step
      // encoding, bytes 7-10 and 11-14 the first and last values, bytes 15-16 the first ADC, then
      // the steps, a CR-terminated name, CR-terminated units, a two-byte ID, a class byte and,
      // when extended, a type byte and a settle byte. On any false return sci may already be
      // partly filled.
      if (buf == null)
      {
        return false;
      }

      int nLast = buf.Length - 1;

      // At least 18 bytes are required, covering the fixed header through byte 16 plus index 17,
      // where the steps or name begin.
      if (nLast < 17)
      {
        return false;
      }

      sci.nDps = buf[4];
      sci.nNumCalPoints = buf[5];

      // A single point is allowed; it gives an empty nCalData, and the step loop is skipped, so
      // the encoding byte is never checked.
      if (sci.nNumCalPoints < 1)
      {
        return false;
      }

      // Encoding 1 stores each step in two big-endian bytes, 2 uses one byte per step, and 4 packs
      // two 4-bit steps per byte, high nibble first. Any other value fails as soon as there is a
      // step to read.
      int nStepEncoding = buf[6];

      // The four bytes are written into the float in reverse order, so on a little-endian host
      // bytes 7-10 are read as a big-endian IEEE single.
      fixed (float* pf = &sci.fFirst)
      {
        byte* pb = (byte *) pf;
        *(pb + 3) = buf[7];
        *(pb + 2) = buf[8];
        *(pb + 1) = buf[9];
        *(pb + 0) = buf[10];
      }

      fixed (float* pf = &sci.fLast)
      {
        byte* pb = (byte*)pf;
        *(pb + 3) = buf[11];
        *(pb + 2) = buf[12];
        *(pb + 1) = buf[13];
        *(pb + 0) = buf[14];
      }

      // Big-endian 16-bit value; for example bytes 0x01 and 0x2C give 1*256 + 44 = 300.
      sci.nFirstADC = buf[15] * 256 + buf[16];

      // Only the gaps between points are stored; for example 5 points give 4 step entries.
      int nCalPointsLeft = sci.nNumCalPoints - 1;
      sci.nCalData = new int[nCalPointsLeft];

      int nIndex = 17;
      int j = 0;

      ////*************************************************************************************************************
      while (nCalPointsLeft > 0)
      {
        switch (nStepEncoding)
        {
          case 1:
            // Both bytes of the pair must lie inside the buffer before either one is read.
            if (nIndex + 1 > nLast)
            {
              return false;
            }

            sci.nCalData[j] = buf[nIndex] * 256 + buf[nIndex + 1];
            j++;
            nCalPointsLeft--;
            nIndex += 2;
            break;

          case 2:
            // No bounds check is needed here: index 17 is within range by the length check, and
            // after each later step the check below keeps nIndex at or before nLast.
            sci.nCalData[j] = buf[nIndex];
            j++;
            nCalPointsLeft--;
            nIndex++;
            break;

          // For example byte 0x3A gives steps 3 and 10. With an odd number of steps, the low
          // nibble of the final byte is ignored.
          case 4: //***** Must do 2 if there is room
            sci.nCalData[j] = buf[nIndex] / 16;
            j++;
            nCalPointsLeft--;

            if (nCalPointsLeft > 0)
            {
              sci.nCalData[j] = buf[nIndex] % 16;
              j++;
              nCalPointsLeft--;
            }

            nIndex++;
            break;

          default:
            return false;
        }

        // The name must follow the steps, so a buffer that ends exactly after the last step is
        // rejected.
        if (nIndex > nLast)
        {
          return false;
        }

      }
      ////***************************************************************************************************  
      StringBuilder sb = new StringBuilder(32);

      // Each byte becomes the char with the same code, and the name runs up to a CR (13). Running
      // off the end without a CR fails.
      while (buf[nIndex] != 13)
      {
        sb.Append((char)buf[nIndex]);
        nIndex++;

        if (nIndex > nLast)
        {
          return false;
        }

      }

      sci.strName = sb.ToString();
      nIndex++;
      // The builder is cleared so the same instance can collect the units string.
      sb.Length = 0;
      if (nIndex > nLast)
      {
        return false;
      }

      while (buf[nIndex] != 13)
      {
        sb.Append((char)buf[nIndex]);
        nIndex++;
        
        if (nIndex > nLast)
        {
          return false;
        }
      }

      sci.strUnits = sb.ToString();
      nIndex++;

      // Two bytes must remain for the big-endian sensor ID.
      if (nIndex > nLast - 1)
      {
        return false;
      }

      sci.nSensorID = buf[nIndex] * 256 + buf[nIndex + 1];
      nIndex += 2;

      if (nIndex > nLast)
      {
        return false;
      }

      // The cast is not range-checked; see SensorClass.
      sci.nSensorClass = (SensorClass) buf[nIndex];

      // Non-extended tables stop at the class byte, and the two extended fields get neutral
      // values.
      if (bExtended == false)
      {
        sci.nSensorType = SensorType.None;
        sci.nSettleTime = 0;
        return true;
      }

      nIndex++;

      if (nIndex > nLast)
      {
          return false;
      }

      sci.nSensorType = (SensorType)buf[nIndex];

      nIndex++;

      if (nIndex > nLast)
      {
        return false;
      }

      // For example a settle byte of 5 gives 500.
      sci.nSettleTime = buf[nIndex] * 100;
 
      return true;
    }
    //******************************************************************************************
    //******************************************************************************************
    public float Calibrate(int nRawValue, ref SensorCalInfo sci)
    {

      // Readings below the first calibration point clamp to fFirst. With a single point, every
      // other reading falls through to fLast.
      if (nRawValue < sci.nFirstADC)
      {
        return sci.fFirst;
      }

      // Calibrated spacing between adjacent points; for example fFirst 0, fLast 100 and 3 points
      // give 50.
      _IncValue = (sci.fLast - sci.fFirst) / (sci.nNumCalPoints - 1);

      _Total = sci.nFirstADC;
      _Found = false;
      _Index = 0;

      // Walks the cumulative ADC totals until it reaches the segment containing the reading. For
      // example, with nFirstADC 100 and steps {200, 300}, the totals are 300 and then 600, so a
      // reading of 350 lands in segment 1, between 300 and 600.
      while (_Index < sci.nNumCalPoints - 1)
      {
        _LastTotal = _Total;

        _Total += sci.nCalData[_Index];

        // Using <= means a reading exactly on a point's ADC value resolves to the top of the lower
        // segment, which is that point's calibrated value.
        if (nRawValue <= _Total)
        {
          _Found = true;
          break;
        }

        _Index++;
      }

      if (_Found)
      {
        // Linear interpolation inside the segment plus the segment's base value. Continuing the
        // example: (350-300)*50/(600-300) + 1*50 + 0 ≈ 58.33.
        _Answer = ((nRawValue - _LastTotal) * _IncValue) / (_Total - _LastTotal) + _Index * _IncValue + sci.fFirst;
      }
      else
      {
        // Readings past the last cumulative total clamp to fLast.
        _Answer = sci.fLast;
      }

      return _Answer;
    }
    //******************************************************************************************
    //******************************************************************************************
    public int ReverseCalibValue(float fCal, ref SensorCalInfo sci)
    {

      int nResult;
      // The position of fCal along the full calibrated range, where 0 is the first point and 1 is
      // the last.
      float fProportion = (fCal - sci.fFirst) / (sci.fLast - sci.fFirst);

      ////**********************************************************
      if (fProportion < 0)
      {
        // Values below fFirst clamp to the first point's ADC. When fLast is below fFirst, the
        // ratio's sign flips with it.
        return sci.nFirstADC;
      }
      ////**********************************************************

      ////**********************************************************
      if (fProportion >= 1)
      {
        // At or above the top of the range, the result is the last point's ADC: nFirstADC plus
        // every step.
        nResult = sci.nFirstADC;
        for (int i = 0; i < sci.nNumCalPoints - 1; i++)
        {
          nResult += sci.nCalData[i];
        }

        return nResult;
      }
      ////**********************************************************

      int nIndex = (int)(fProportion * (sci.nNumCalPoints - 1));

      // The segment index is the truncated proportion times the segment count. For example 58.33
      // of 0-100 over 2 segments gives (int)1.167 = 1, and the loop sums the steps before it: 100
      // + 200 = 300.
      nResult = sci.nFirstADC;
      for (int j = 0; j < nIndex; j++)
      {
        nResult += sci.nCalData[j];
      }

      int nLowAdcVal = nResult;
      // The proportion is below 1 here, so nIndex is at most nNumCalPoints-2 and the read stays
      // inside nCalData.
      int nHighAdcVal = nLowAdcVal + sci.nCalData[nIndex];

      // These are the calibrated values at both ends of the segment, matching the spacing
      // Calibrate uses; in the example, 50 and 100.
      float fLowCalVal = (nIndex * (sci.fLast - sci.fFirst)) / (sci.nNumCalPoints - 1) + (sci.fFirst);
      float fHighCalVal = ((nIndex + 1) * (sci.fLast - sci.fFirst)) / (sci.nNumCalPoints - 1) + (sci.fFirst);

      // Interpolation mirrors Calibrate: (58.33-50)*(600-300)/(100-50) + 300 ≈ 350, and the int
      // cast then truncates toward zero.
      nResult = (int)((((fCal - fLowCalVal) * (nHighAdcVal - nLowAdcVal)) / (fHighCalVal - fLowCalVal)) + nLowAdcVal); 


      return nResult;
    }
    //******************************************************************************************
    //******************************************************************************************
    public void GetNoSensorChannelInfo(out string strName, out string strUnits,
                                       out float fMin, out float fMax, out int nDps, 
                                       out SensorClass nSensorClass)
    {

      strName = MT.LU("IG_NS_TITLE");
      // A channel with no sensor reports a fixed 0 to 100 percent scale with one decimal place.
      strUnits = "%";
      fMin = 0;
      fMax = 100;
      nDps = 1;
      nSensorClass = SensorClass.SC00_NoSensor;
    }
    //******************************************************************************************
    //******************************************************************************************
    protected int ToBcd(int x)
    {
      // Packs the tens and units digits into the high and low nibbles; for example 47 becomes 4*16
      // + 7 = 0x47. This is only meaningful for 0 to 99.
      return ((x / 10) * 16) + (x % 10);
    }

    protected int FromBcd(int bcd)
    {
      // Reverse of ToBcd, reading only the low byte; for example 0x47 gives 4*10 + 7 = 47.
      return (((bcd & 0xf0) >> 4) * 10) + (bcd & 0x0f);
    }
    //************************************************************************************************
    //* Network
    //************************************************************************************************
    public void GetLocalConnectState(out bool bUsingNetwork, out bool bShareState, out string strShareName)
    {
      // Returns the stored fields as they are.
      bUsingNetwork = m_bUsingNetwork;
      bShareState = m_bShareLocalInterface;
      strShareName = m_strLocalInterfaceShareName;
    }
    //************************************************************************************************
    //************************************************************************************************
    //************************************************************************************************
    //* Protected variables
    //************************************************************************************************
    protected bool m_bUsingNetwork;
    /// <summary>
    /// This base class never assigns the share flag or share name, so they report false and null
    /// unless something else sets them.
    /// </summary>
    protected bool m_bShareLocalInterface;
    protected string m_strLocalInterfaceShareName;
    protected TcpClient m_tcpClient;
    protected NetworkStream m_tcpStream;
    //************************************************************************************************

    //************************************************************************************************  
    public void GiveValidIp(TcpClient tcpClient)
    {

      ////*****************************************************************
      if (tcpClient == null)
      {
        // A null client means disconnect. The stream is closed before the client that owns it, and
        // both fields are set back to null.
        if (m_tcpStream != null)
        {
          m_tcpStream.Close();
          m_tcpStream = null;
        }

        if (m_tcpClient != null)
        {
          m_tcpClient.Close();
          m_tcpClient = null;
        }
      ////*****************************************************************
      }
      else
      {
        // Adopts the caller's client; any client held before is overwritten, not closed here.
        m_tcpClient = tcpClient;
        m_tcpStream = m_tcpClient.GetStream();
        // NetworkStream timeouts are in milliseconds, so reads and writes give up after 2 seconds.
        m_tcpStream.WriteTimeout = 2000;
        m_tcpStream.ReadTimeout = 2000;
        // These are the derived class's Open and Close, run once right after the new stream is set
        // up.
        Open();
        Close(); 
      }
    }
  }
}
