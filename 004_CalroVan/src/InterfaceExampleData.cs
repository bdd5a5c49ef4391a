/*
 * Stands in for a data logger by producing example readings with no hardware behind it.
 * ReadAllChannels advances six sine waves, held as phase angles in m_afSinSeed, and fills eight
 * raw values. GetAnalogueCalibratedValue turns those values into readings through the per-channel
 * tables that ReadCalTable writes into m_aSensorCalInfo. Retrieval runs in order:
 * RetrieveDataSet_Open or RetrieveLastDataSetWithDelete_Open picks a set and calls
 * RetrieveOpenCommon, which fixes a 100-reading, one-second, four-channel set and rewinds the
 * waves; the info methods then describe it, and each RetrieveDataSet_GetAnalogueSamples call
 * replays the next wave step. Live reading and retrieval share the same seeds, so opening a
 * retrieval also restarts the live waves. Most other overrides return fixed values or success.
 */
using System;
using Microsoft.Win32;
using System.Threading;
using JalreNex;

namespace CalroVan
{
   /// <summary>
   /// Used for example data for the software propoer
   /// </summary>
   public class InterfaceExampleData : InterfaceBase
   {
      // =======================================================================

      private byte[] m_buf;
      /// <summary>
      /// Length of the second dimension of m_nRetrieveData_Buffers and of both retrieve buffers;
      /// RetrieveOpenCommon also starts the buffer position at this value, one past the last slot.
      /// </summary>
      private const int nBufSize = 128;

      /// <summary>
      /// Calibration details for eight channel slots, written by ReadCalTable and read by the
      /// calibration and channel-info methods; a slot must be filled before its channel is
      /// calibrated.
      /// </summary>
      private SensorCalInfo[] m_aSensorCalInfo;
      /// <summary>
      /// Latest raw value per channel slot, overwritten by every ReadAllChannels call: slots 0 to 5
      /// follow the sine waves in the range 1 to 65535, and slots 6 and 7 stay at 0x8000.
      /// </summary>
      private int[] m_nRawData;

      /// <summary>
      /// Set number worked out when a retrieval is opened, then handed to ReadCalTable for each
      /// channel.
      /// </summary>
      private int m_nRetrieveSetNumber; // -1=most recent
      /// <summary>
      /// Set from the dialogue's erase option, or forced to true by
      /// RetrieveLastDataSetWithDelete_Open.
      /// </summary>
      private Boolean m_bDeleteAfterDownload;
      /// <summary>
      /// Channel count of the open set, copied from the capabilities (4); it bounds the sample loop
      /// and sizes the channel mask.
      /// </summary>
      private int m_nRetrieveDataSetNumChannels;
      private int m_nRetrieveDataSetPreTriggerSample;
      private TimeSpan m_tsRetrieveDataSetTimeSpan;
      /// <summary>
      /// Bit n set means channel n belongs to the open set; built in RetrieveOpenCommon.
      /// </summary>
      private byte m_cRetrieveDataSetChannels;
      /// <summary>
      /// Number of readings the open set reports, fixed at 100 by RetrieveOpenCommon or, on the
      /// timing path, read from m_buf.
      /// </summary>
      private int m_nRetrieveDataSetNumReadings;
      private DateTime m_dtRetrieveDataSetStartTime;

      /// <summary>
      /// Count of samples handed out since the set was opened; zeroed on open and raised by every
      /// sample getter.
      /// </summary>
      private int m_nRetrieveData_Index;
      private int[,] m_nRetrieveData_Buffers;
      /// <summary>
      /// Position within the retrieve buffers, set to nBufSize on open and raised by each sample
      /// getter.
      /// </summary>
      private int m_nRetrieveData_BufIndex;
      private double[] m_fRetrieveData_Buffer;
      private byte[] m_cRetrieveData_Buffer;
      /// <summary>
      /// Count of RetrieveDataSet_GetSnapshotTime calls since the set was opened.
      /// </summary>
      private int m_nRetrieveData_SnapshotIndex;

      /// <summary>
      /// Four channels that log, with a digital trigger and up to 1001 samples. There is no
      /// remote logging and no pre-trigger.
      /// </summary>
      private static Capabilities m_caps_ExampleData = new Capabilities(
                "ExampleData",                          // strName
                4,                                      // nNumChannels
                false,                                  // bHasTriggerOnEnter
                false,                                  // bHasTriggerOnTime
                true,                                   // bHasTriggerOnDigital
                false,                                  // bSupportsPreTrigger
                false,                                  // bSupportsSensorConfig
                false,                                  // bShowEasyLogWizard
                false,                                  // bSupportsRemote
                true,                                   // bDoesLogging
                0,                                      // nMinIntersampleTimeForRealTimeInMs
                1001,                                   // nMaxNumSamples
                DHO.Continuous,                         // nNumTimingChannels
                false);                                 // bNeedsStreamingForRealTime

      /// <summary>
      /// Phase of each of the six sine waves in degrees, from 0 up to below 360; ReadAllChannels
      /// advances it, and OpenBody and RetrieveOpenCommon reset it to zero.
      /// </summary>
      private float[] m_afSinSeed;

      /// <summary>
      /// Stores the sharing settings in fields inherited from the base class and sizes every
      /// per-channel array at eight, matching the eight-bit channel mask scanned in
      /// RetrieveDataSet_GetAnalogueChannelInfo. The waves start at phase zero because a new float
      /// array is zero-filled.
      /// </summary>
      public InterfaceExampleData(bool bShareLocalLogger,
          string strLocalShareName)
      {
         m_bShareLocalInterface = bShareLocalLogger;
         m_strLocalInterfaceShareName = strLocalShareName;

         m_aSensorCalInfo = new SensorCalInfo[8];
         m_nRawData = new int[8];
         m_buf = new byte[1024];

         m_nRetrieveData_Buffers = new int[8, nBufSize];

         m_fRetrieveData_Buffer = new double[nBufSize];
         m_cRetrieveData_Buffer = new byte[nBufSize];

         // Init the sin values
         m_afSinSeed = new float[6];             // one seed per wave
      }
      
      /// <summary>
      /// Open and OpenInitial differ only in the flag they pass to OpenBody; both rewind the waves
      /// and report success.
      /// </summary>
      public override bool Open()
      {
         return OpenBody(false);
      }
      public override bool OpenInitial()
      {
         return OpenBody(true);
      }
      /// <summary>
      /// Puts every wave back to phase zero, so the first ReadAllChannels after opening gives 32768
      /// on each of the six wave channels.
      /// </summary>
      private bool OpenBody(bool bShowEnhancedDialogue)
      {
         // Init the sin values
         for (int i = 0; i < m_afSinSeed.Length; i++)
            m_afSinSeed[i] = 0;

         return true;
      }
      public override bool DisableWiFiDiscovery(bool State)
      {
         return true;
      }

      public override void Close()
      {
      }

      /// <summary>
      /// Returns an empty name; no temporary file is produced.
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
      /// Returns the single static Capabilities instance, so every instance of this class reports
      /// the same four channels and 1001-sample limit.
      /// </summary>
      public override Capabilities GetCapabilities()
      {
         return m_caps_ExampleData;
      }

      public override int GetSpecialCaseTest(SpecialCaseTests nTest)
      {
         return 0;
      }

      /// <summary>
      /// Used by basic mode to get the logging choice and sampling time.
      /// Must be able to support 400, 600, 720, 840, 864 sample lengths
      /// </summary>
      /// <param name="aRti"></param>
      public override void GetBasicRealTimeChoices(out BasicRTI[] aRti)
      {
         // Each row gives a label key, the total duration, the interval between samples and the
         // sample count, which is the duration divided by the interval: 10 s at 50 ms gives 200, 3
         // h at 20 s gives 540, and 35 days at 1 h gives 840. All 30 slots of the array are
         // filled, so another row needs a larger array. The largest count, 960 for 8 h at 30 s,
         // stays under the 1001-sample limit in the capabilities.
         int i = 0;
         aRti = new BasicRTI[30];
                                                                                  //SampA  SampB   u=num
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S11"), new TimeSpan( 0, 0, 0, 10, 0), new TimeSpan(0, 0, 0, 0,  50), 200, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S12"), new TimeSpan( 0, 0, 0, 20, 0), new TimeSpan(0, 0, 0, 0,  50), 400, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S13"), new TimeSpan( 0, 0, 0, 30, 0), new TimeSpan(0, 0, 0, 0,  50), 600, 8);
         
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S14"), new TimeSpan( 0, 0, 1,  0, 0), new TimeSpan(0, 0, 0, 0, 100), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S15"), new TimeSpan( 0, 0, 2,  0, 0), new TimeSpan(0, 0, 0, 0, 200), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S16"), new TimeSpan( 0, 0, 5,  0, 0), new TimeSpan(0, 0, 0, 0, 500), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S17"), new TimeSpan( 0, 0, 10, 0, 0), new TimeSpan(0, 0, 0, 1,   0), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S18"), new TimeSpan( 0, 0, 20, 0, 0), new TimeSpan(0, 0, 0, 2,   0), 600, 8);
         // Half-hour row: 30 minutes at 2 s gives 900 samples.
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S19"), new TimeSpan( 0, 0, 30, 0, 0), new TimeSpan(0, 0, 0, 2,   0), 900, 8);
         
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S20"), new TimeSpan( 0, 1,  0, 0, 0), new TimeSpan(0, 0, 0, 5,   0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S21"), new TimeSpan( 0, 2,  0, 0, 0), new TimeSpan(0, 0, 0, 10,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S22"), new TimeSpan( 0, 3,  0, 0, 0), new TimeSpan(0, 0, 0, 20,  0), 540, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S23"), new TimeSpan( 0, 4,  0, 0, 0), new TimeSpan(0, 0, 0, 20,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S24"), new TimeSpan( 0, 5,  0, 0, 0), new TimeSpan(0, 0, 0, 20,  0), 900, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S25"), new TimeSpan( 0, 6,  0, 0, 0), new TimeSpan(0, 0, 0, 30,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S26"), new TimeSpan( 0, 7,  0, 0, 0), new TimeSpan(0, 0, 0, 30,  0), 840, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S27"), new TimeSpan( 0, 8,  0, 0, 0), new TimeSpan(0, 0, 0, 30,  0), 960, 8);
         
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S28"), new TimeSpan( 0, 12, 0, 0, 0), new TimeSpan(0, 0, 1,  0,  0), 720, 8);
         
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S29"), new TimeSpan( 1,  0, 0, 0, 0), new TimeSpan(0, 0, 2,  0,  0), 720, 8);
         // From here the spacing is whole minutes: 2 days is 2880 minutes, and at 5 minutes that
         // gives 576 samples.
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S30"), new TimeSpan( 2,  0, 0, 0, 0), new TimeSpan(0, 0, 5,  0,  0), 576, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S31"), new TimeSpan( 3,  0, 0, 0, 0), new TimeSpan(0, 0, 5,  0,  0), 864, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S32"), new TimeSpan( 4,  0, 0, 0, 0), new TimeSpan(0, 0, 10, 0,  0), 576, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S33"), new TimeSpan( 5,  0, 0, 0, 0), new TimeSpan(0, 0, 10, 0,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S34"), new TimeSpan( 6,  0, 0, 0, 0), new TimeSpan(0, 0, 10, 0,  0), 864, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S35"), new TimeSpan( 7,  0, 0, 0, 0), new TimeSpan(0, 0, 20, 0,  0), 504, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S36"), new TimeSpan(10,  0, 0, 0, 0), new TimeSpan(0, 0, 20, 0,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S37"), new TimeSpan(14,  0, 0, 0, 0), new TimeSpan(0, 0, 30, 0,  0), 672, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S38"), new TimeSpan(21,  0, 0, 0, 0), new TimeSpan(0, 1,  0, 0,  0), 504, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S39"), new TimeSpan(28,  0, 0, 0, 0), new TimeSpan(0, 1,  0, 0,  0), 672, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S40"), new TimeSpan(35,  0, 0, 0, 0), new TimeSpan(0, 1,  0, 0,  0), 840, 8);
      }
      /// <summary>
      /// Used by advanced mode to get the durations
      /// Must be able to support 400, 600, 720, 840, 864 sample lengths
      /// </summary>
      /// <param name="aRti"></param>
      public override void GetAdvancedDurations(out BasicRTI[] aRti)
      {
         // Builds the same 30 rows as GetBasicRealTimeChoices, value for value, so a change meant
         // for both modes has to be made in both tables.
         int i = 0;
         aRti = new BasicRTI[30];                                                 //SampA  SampB   u=num
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S11"), new TimeSpan( 0, 0, 0, 10, 0), new TimeSpan(0, 0, 0, 0,  50), 200, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S12"), new TimeSpan( 0, 0, 0, 20, 0), new TimeSpan(0, 0, 0, 0,  50), 400, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S13"), new TimeSpan( 0, 0, 0, 30, 0), new TimeSpan(0, 0, 0, 0,  50), 600, 8);
         
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S14"), new TimeSpan( 0, 0, 1,  0, 0), new TimeSpan(0, 0, 0, 0, 100), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S15"), new TimeSpan( 0, 0, 2,  0, 0), new TimeSpan(0, 0, 0, 0, 200), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S16"), new TimeSpan( 0, 0, 5,  0, 0), new TimeSpan(0, 0, 0, 0, 500), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S17"), new TimeSpan( 0, 0, 10, 0, 0), new TimeSpan(0, 0, 0, 1,   0), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S18"), new TimeSpan( 0, 0, 20, 0, 0), new TimeSpan(0, 0, 0, 2,   0), 600, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S19"), new TimeSpan( 0, 0, 30, 0, 0), new TimeSpan(0, 0, 0, 2,   0), 900, 8);
         
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S20"), new TimeSpan( 0, 1,  0, 0, 0), new TimeSpan(0, 0, 0, 5,   0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S21"), new TimeSpan( 0, 2,  0, 0, 0), new TimeSpan(0, 0, 0, 10,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S22"), new TimeSpan( 0, 3,  0, 0, 0), new TimeSpan(0, 0, 0, 20,  0), 540, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S23"), new TimeSpan( 0, 4,  0, 0, 0), new TimeSpan(0, 0, 0, 20,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S24"), new TimeSpan( 0, 5,  0, 0, 0), new TimeSpan(0, 0, 0, 20,  0), 900, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S25"), new TimeSpan( 0, 6,  0, 0, 0), new TimeSpan(0, 0, 0, 30,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S26"), new TimeSpan( 0, 7,  0, 0, 0), new TimeSpan(0, 0, 0, 30,  0), 840, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S27"), new TimeSpan( 0, 8,  0, 0, 0), new TimeSpan(0, 0, 0, 30,  0), 960, 8);
         
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S28"), new TimeSpan( 0, 12, 0, 0, 0), new TimeSpan(0, 0, 1,  0,  0), 720, 8);
         
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S29"), new TimeSpan( 1,  0, 0, 0, 0), new TimeSpan(0, 0, 2,  0,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S30"), new TimeSpan( 2,  0, 0, 0, 0), new TimeSpan(0, 0, 5,  0,  0), 576, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S31"), new TimeSpan( 3,  0, 0, 0, 0), new TimeSpan(0, 0, 5,  0,  0), 864, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S32"), new TimeSpan( 4,  0, 0, 0, 0), new TimeSpan(0, 0, 10, 0,  0), 576, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S33"), new TimeSpan( 5,  0, 0, 0, 0), new TimeSpan(0, 0, 10, 0,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S34"), new TimeSpan( 6,  0, 0, 0, 0), new TimeSpan(0, 0, 10, 0,  0), 864, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S35"), new TimeSpan( 7,  0, 0, 0, 0), new TimeSpan(0, 0, 20, 0,  0), 504, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S36"), new TimeSpan(10,  0, 0, 0, 0), new TimeSpan(0, 0, 20, 0,  0), 720, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S37"), new TimeSpan(14,  0, 0, 0, 0), new TimeSpan(0, 0, 30, 0,  0), 672, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S38"), new TimeSpan(21,  0, 0, 0, 0), new TimeSpan(0, 1,  0, 0,  0), 504, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S39"), new TimeSpan(28,  0, 0, 0, 0), new TimeSpan(0, 1,  0, 0,  0), 672, 8);
         aRti[i++] = new BasicRTI(MT.LU("IG_DUR_S40"), new TimeSpan(35,  0, 0, 0, 0), new TimeSpan(0, 1,  0, 0,  0), 840, 8);
      }

      /// <summary>
      /// Seventeen intervals from 50 ms up to 60 minutes; the last is written as 60 in the minutes
      /// field, which TimeSpan carries over to one hour. The array length matches the row count
      /// exactly.
      /// </summary>
      public override void GetAdvancedRealTimeIntersamples(out AdvancedII[] aAii)
      {
         int i = 0;
         aAii = new AdvancedII[17];
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S14"), new TimeSpan(0, 0, 0,  0,  50), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S15"), new TimeSpan(0, 0, 0,  0, 100), 8); 
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S16"), new TimeSpan(0, 0, 0,  0, 200), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S17"), new TimeSpan(0, 0, 0,  0, 500), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S18"), new TimeSpan(0, 0, 0,  1,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S19"), new TimeSpan(0, 0, 0,  2,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S20"), new TimeSpan(0, 0, 0,  5,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S21"), new TimeSpan(0, 0, 0, 10,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S22"), new TimeSpan(0, 0, 0, 20,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S23"), new TimeSpan(0, 0, 0, 30,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S24"), new TimeSpan(0, 0, 1,  0,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S25"), new TimeSpan(0, 0, 2,  0,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S26"), new TimeSpan(0, 0, 5,  0,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S27"), new TimeSpan(0, 0, 10, 0,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S28"), new TimeSpan(0, 0, 20, 0,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S29"), new TimeSpan(0, 0, 30, 0,   0), 8);
         aAii[i++] = new AdvancedII(MT.LU("IG_INT_S30"), new TimeSpan(0, 0, 60, 0,   0), 8);
      }
      /// <summary>
      /// Five scope intervals from 20 to 500 ms; only the first, 20 ms, is shorter than anything in
      /// the advanced list.
      /// </summary>
      public override void GetScopeIntersamples(out ScopeInfo[] aSi)
      {
         int i = 0;
         aSi = new ScopeInfo[5];
         aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 20), 8);
         aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 50), 8);
         aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 100), 8);
         aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 200), 8);
         aSi[i++] = new ScopeInfo(new TimeSpan(0, 0, 0, 0, 500), 8);
      }

      public override bool IndicateProgramMode(ProgramMode pm)
      {
         return true;
      }

      /// <summary>
      /// Passes 0 as the last byte, the same value SetupFastScopeScan uses for
      /// ScanCommsAction.None.
      /// </summary>
      public override bool SetupRemote(
          TriggerOnType nTriggerOn,
          DateTime dtStart,
          TriggerComparisonType nTriggerComparison,
          int nAnalogueTriggerChannel,
          float fAnalogueValue,
          TriggerDigitalChannelType nDigitalTriggerChannel,
          TriggerPrePositionType nPreTriggerPos,
          TimeSpan tsInterval,
          int nChannelsToLog,
          int nLogsToTake)
      {
         return SetupRemoteLog(
             nTriggerOn,
             dtStart,
             nTriggerComparison,
             nAnalogueTriggerChannel,
             fAnalogueValue,
             nDigitalTriggerChannel,
             nPreTriggerPos,
             tsInterval,
             nChannelsToLog,
             nLogsToTake,
             0);     // LOGGING_SET_FLAG
      }
      public override bool SetupFastScopeScan(
          TriggerOnType nTriggerOn,
          DateTime dtStart,
          TriggerComparisonType nTriggerComparison,
          int nAnalogueTriggerChannel,
          float fAnalogueValue,
          TriggerDigitalChannelType nDigitalTriggerChannel,
          TriggerPrePositionType nPreTriggerPos,
          TimeSpan tsInterval,
          int nChannelsToLog,
          int nLogsToTake,
          ScanCommsAction nScanCommsAction,
          AutoResetEvent areLogFinished)
      {
         byte cByte9;
         // Maps the scan action to the byte handed to SetupRemoteLog: None gives 0, Abort gives 5,
         // and any other value gives 3.
         if (nScanCommsAction == ScanCommsAction.None)
            cByte9 = 0;       // LOGGING_SET_FLAG
         else if (nScanCommsAction == ScanCommsAction.Abort)
            cByte9 = 5;       // SCI_LOGGING_READ_ABORT_RESET;
         else
            cByte9 = 3;       // SCI_LOGGING_READ_RESET_RESTART;

         return SetupRemoteLog(
             nTriggerOn,
             dtStart,
             nTriggerComparison,
             nAnalogueTriggerChannel,
             fAnalogueValue,
             nDigitalTriggerChannel,
             nPreTriggerPos,
             tsInterval,
             nChannelsToLog,
             nLogsToTake,
             cByte9);
      }
      /// <summary>
      /// Accepts any setup by returning true; no logger state is changed.
      /// </summary>
      private bool SetupRemoteLog(
          TriggerOnType nTriggerOn,
          DateTime dtStart,
          TriggerComparisonType nTriggerComparison,
          int nAnalogueTriggerChannel,
          float fAnalogueValue,
          TriggerDigitalChannelType nDigitalTriggerChannel,
          TriggerPrePositionType nPreTriggerPos,
          TimeSpan tsInterval,
          int nChannelsToLog,
          int nLogsToTake,
          byte cByte9)
      {
         return true;
      }
      /// <summary>
      /// Custom opening dialogue
      /// </summary>
      /// <param name="nRetrieveType"></param>
      /// <returns></returns>
      public override bool  RetrieveDataSet_Open(out RetrieveDataType nRetrieveType)
      {
         // The out value is set first so that it is assigned on the cancel and reject paths too.
         nRetrieveType = RetrieveDataType.Continuous;

         // ask user which set they want to download
         string strUnknownDate;
         DialogRetrieve dr = new DialogRetrieve();
         // Three example sets are offered, and the same count drives the set-number mapping below.
         int nMaxNumberOfDataSets = 3;

         DateTime[] adt = new DateTime[nMaxNumberOfDataSets];
         string[] astrDT = new string[nMaxNumberOfDataSets];
         string[] astrMisc = new string[nMaxNumberOfDataSets];
         // Fills each array from the end, with index i going to slot 2 - i. Every slot gets
         // today's date, the same unknown-date text and the same label, so the entries differ only
         // by position.
         for (int i = 0; i < nMaxNumberOfDataSets; i++)
         {
            DateTime dt = DateTime.Today;
            strUnknownDate = MT.LU("DLG_I_RET_TYP1"); // Date unknown
            string str = ("Easylog Data Set");
            adt[nMaxNumberOfDataSets - 1 - i] = dt;
            astrDT[nMaxNumberOfDataSets - 1 - i] = strUnknownDate;
            astrMisc[nMaxNumberOfDataSets - 1 - i] = str;
         }
         dr.AddEntry(adt, astrDT, astrMisc);

         // Cancelling returns false before any retrieve field is touched, so the previous set
         // state stays as it was.
         if (dr.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return false;

         // The dialogue lists its entries with the newest first, and this turns the selection back
         // into a set number. With 3 sets, selecting 0 gives 2 and selecting 2 gives 0. A
         // Selection of -1 (no row chosen) is rejected below.
         m_nRetrieveSetNumber = nMaxNumberOfDataSets - 1 - dr.Selection;   // -1 = most recent
         m_bDeleteAfterDownload = dr.EraseAfterDownLoad;
         if (dr.Selection < 0)
         {
            RTLHelp.RTLMessageBoxShow(MT.LU("DLG_I_RET_S8"));
            return false;
         }

         // Continues into the shared setup, which fixes the set's shape and rewinds the waves.
         return RetrieveOpenCommon(ref nRetrieveType, true);
      }
      public override bool RetrieveLastDataSetWithDelete_Open(out RetrieveDataType nRetrieveType)
      {
         nRetrieveType = RetrieveDataType.Continuous;

         int nMaxNumberOfDataSets = 3;

         // No dialogue is shown: the selection is taken as the set count, 3, which gives set
         // number 2. That is the same number RetrieveDataSet_Open gives for the top row (selection
         // 0). The erase flag is forced on.
         int nSelection = nMaxNumberOfDataSets;
         if (nSelection == 0)
            return false;

         m_nRetrieveSetNumber = nSelection - 1;   // -1 = most recent
         m_bDeleteAfterDownload = true;
         return RetrieveOpenCommon(ref nRetrieveType, false);
      }
      /// <summary>
      /// Resets the read position, then fills the set description. nRetrieveType is set to
      /// Continuous before the test, so the first branch sets up the analogue set and the caller's
      /// value comes back as Continuous.
      /// </summary>
      private bool RetrieveOpenCommon(ref RetrieveDataType nRetrieveType, Boolean bAskWhichChannels)
      {
         m_nRetrieveData_Index = 0;

         nRetrieveType = RetrieveDataType.Continuous;
         if (nRetrieveType == RetrieveDataType.Continuous || nRetrieveType == RetrieveDataType.Snapshot)
         {
            m_nRetrieveData_BufIndex = nBufSize;
            m_nRetrieveData_Index = 0;
            m_nRetrieveData_SnapshotIndex = 0;

            // Every example set holds the example channels: 100 readings, one a second, from the
            // date the dialogue lists, replaying the waves from phase zero.
            m_nRetrieveDataSetNumChannels = GetCapabilities().nNumChannels;
            // One bit per channel from the low end: with 4 channels, 1 << 4 = 16, and minus 1
            // gives 0x0F, covering channels 0 to 3.
            m_cRetrieveDataSetChannels = (byte)((1 << m_nRetrieveDataSetNumChannels) - 1);
            m_nRetrieveDataSetNumReadings = 100;
            m_tsRetrieveDataSetTimeSpan = new TimeSpan(0, 0, 0, 1, 0);
            m_dtRetrieveDataSetStartTime = DateTime.Today;
            // Loads calibration for each reported channel with the chosen set number; ReadCalTable
            // gives every set the same 0 to 100 table.
            for (int i = 0; i < m_nRetrieveDataSetNumChannels; i++)
               ReadCalTable(i, m_nRetrieveSetNumber, ref m_aSensorCalInfo[i]);
            // These are the seeds live reading uses, so opening a retrieval also restarts the live
            // waves.
            Array.Clear(m_afSinSeed, 0, m_afSinSeed.Length);
         }
         else if (nRetrieveType == RetrieveDataType.Timing)
         {
            // Reads the reading count as a big-endian 16-bit value from bytes 23 and 24 of m_buf;
            // bytes 0x01 and 0x2C give 256 + 44 = 300.
            m_nRetrieveDataSetNumReadings = m_buf[23] * 256 + m_buf[24];
            m_nRetrieveData_BufIndex = nBufSize;
            m_nRetrieveData_Index = 0;
         }
         return true;
      }
      /// <summary>
      /// Always returns the NoDataAndWizard action with mode Time_atA and every numeric parameter
      /// zero.
      /// </summary>
      public override bool RetrieveDataSet_GetTimingHeader(out TimingRetrieveAction nDataAction,
          out RetrieveTimingMode rtm, out float fP1, out float fP2, out float fP3, out int nP4, out int nP5, out int nP6)
      {
         rtm = RetrieveTimingMode.Time_atA;
         fP1 = fP2 = fP3 = 0;
         nP4 = nP5 = nP6 = 0;

         nDataAction = TimingRetrieveAction.NoDataAndWizard;
         return true;
      }
      /// <summary>
      /// Builds a float from four bytes of m_buf starting at nIndex, putting the first byte into
      /// the highest byte of the float's memory. On a little-endian machine the bytes are therefore
      /// read as a big-endian float. nIndex + 3 must fall inside the 1024-byte buffer.
      /// </summary>
      private unsafe void CopyFloat(ref float fP, int nIndex)
      {
         fixed (float *fTemp = &fP) 
         {
            byte *byTemp = (byte *)fTemp; 
            *(byTemp+3) = m_buf[nIndex + 0];
            *(byTemp+2) = m_buf[nIndex + 1];
            *(byTemp+1) = m_buf[nIndex + 2];
            *(byTemp+0) = m_buf[nIndex + 3];
         }
      }
      /// <summary>
      /// Reads two bytes of m_buf at nIndex as a big-endian unsigned 16-bit value: 0x12 then 0x34
      /// gives 18 * 256 + 52 = 4660.
      /// </summary>
      private void CopyInt(ref int nP, int nIndex)
      {
         nP = m_buf[nIndex + 0] * 256 + m_buf[nIndex + 1];
      }
      public override bool RetrieveDataSet_GetAnalogueInfo(out int nNumChannels, out int nNumSamples,
          out Boolean bPreTriggerExists, out int nPreTriggerSample, out TimeSpan tsInterval,
          out DateTime dtStartTime, out string strDescription)
      {
         // Every value comes from fields set when the set was opened, so this must follow a
         // successful open. The pre-trigger sample reports m_nRetrieveDataSetPreTriggerSample,
         // which nothing in this class assigns, so it stays 0.
         nNumChannels = m_nRetrieveDataSetNumChannels;
         nNumSamples = m_nRetrieveDataSetNumReadings;
         bPreTriggerExists = true;
         nPreTriggerSample = m_nRetrieveDataSetPreTriggerSample;
         tsInterval = m_tsRetrieveDataSetTimeSpan;
         dtStartTime = m_dtRetrieveDataSetStartTime;
         strDescription = "";
         return true;
      }
      public override bool RetrieveDataSet_GetTimingInfo(out int nNumSamples, out DateTime dtStartTime)
      {
         nNumSamples = m_nRetrieveDataSetNumReadings;
         dtStartTime = m_dtRetrieveDataSetStartTime;
         return true;
      }

      /// <summary>
      /// nChannel counts only the channels whose bit is set in the mask, and the loop below turns
      /// it into a slot index.
      /// </summary>
      public override bool RetrieveDataSet_GetAnalogueChannelInfo(int nChannel, out string strName, out string strUnits,
          out float fMin, out float fMax, out int nDps, out SensorClass nSensorClass, out int nSensorId)
      {
         nSensorId = -1;
         // this one is mapped differently because we only want to 
         // return the selected channels calibration data
         int index = -1;
         byte actmask = 0x01;
         bool bFound = false;
         int internalChannel = 0; 

         // Walks the eight mask bits from bit 0, counting set bits in index, and tests for a match
         // after each bit. With mask 0x05 (channels 0 and 2), nChannel 1 finds slot 2. With 0x0F,
         // index never passes 3, so nChannel 4 or higher is not found and the method returns
         // false.
         for (int i = 0; i < 8; i++ )
         {
            if ((m_cRetrieveDataSetChannels & actmask) > 0)
            {
               index++;
            }
            actmask <<= 1;
            if (index == nChannel)
            {
               bFound = true;
               internalChannel = i;
               break;
            }
         }
         if (!bFound)
         {
            // selected channel has not been found
            strName = "";
            strUnits = "";
            fMin = 0;
            fMax = 0;
            nDps = 0;
            nSensorClass = SensorClass.SC00_NoSensor;
            return false;
         }

         // now return the data we have found
         strName = m_aSensorCalInfo[internalChannel].strName;
         strUnits = m_aSensorCalInfo[internalChannel].strUnits;
         // Orders the two table ends so fMin is never above fMax; the tables from ReadCalTable
         // give fMin 0 and fMax 100.
         if (m_aSensorCalInfo[internalChannel].fFirst < m_aSensorCalInfo[internalChannel].fLast)
         {
            // test suggest this is the rule in all class 2 systems
            fMin = m_aSensorCalInfo[internalChannel].fFirst;
            fMax = m_aSensorCalInfo[internalChannel].fLast;
         }
         else
         {
            // test suggest this is the rule in all class 1 systems
            fMin = m_aSensorCalInfo[internalChannel].fLast;
            fMax = m_aSensorCalInfo[internalChannel].fFirst;
         }
         nDps = m_aSensorCalInfo[internalChannel].nDps;
         nSensorClass = m_aSensorCalInfo[internalChannel].nSensorClass;
         return true;
      }
      /// <summary>
      /// Each call takes the next reading of the waves and gives one calibrated value per channel.
      /// </summary>
      public override bool RetrieveDataSet_GetAnalogueSamples(ref float[] fAnalogueData)
      {
         // ReadAllChannels runs first, so each call advances the waves one step. Channel i uses
         // wave i: with four channels, channel 0 moves 1 degree per sample and channel 3 moves 4
         // degrees. fAnalogueData must hold at least m_nRetrieveDataSetNumChannels entries.
         ReadAllChannels();
         for (int i = 0; i < m_nRetrieveDataSetNumChannels; i++)
            GetAnalogueCalibratedValue(i, out fAnalogueData[i]);
         // Both counters move once per sample, even though no buffer is read here.
         m_nRetrieveData_BufIndex++;
         m_nRetrieveData_Index++;
         return true;
      }
      public override bool RetrieveDataSet_GetSnapshotTime(ref TimeSpan ts)
      {
         // Only counts the call; ts is left as the caller passed it.
         m_nRetrieveData_SnapshotIndex++;
         return true;
      }
      public override bool RetrieveDataSet_GetSnapshotComment(out string str)
      {
         str = "";
         return true;
      }
      /// <summary>
      /// Returns the entry at the current buffer position from the two timing buffers, then moves
      /// the position and the sample count on by one.
      /// </summary>
      public override bool RetrieveDataSet_GetTimingSample(ref double fTime, ref byte cData)
      {
         fTime = m_fRetrieveData_Buffer[m_nRetrieveData_BufIndex];
         cData = m_cRetrieveData_Buffer[m_nRetrieveData_BufIndex];
         m_nRetrieveData_BufIndex++;
         m_nRetrieveData_Index++;
         return true;
      }
      /// <summary>
      /// Same read as RetrieveDataSet_GetTimingSample, sharing its buffers and position.
      /// </summary>
      public override bool  RetrieveDataSet_GetCountingSample(ref double fTime, ref byte cData)
      {
         fTime = m_fRetrieveData_Buffer[m_nRetrieveData_BufIndex];
         cData = m_cRetrieveData_Buffer[m_nRetrieveData_BufIndex];
         m_nRetrieveData_BufIndex++;
         m_nRetrieveData_Index++;
         return true;
      }
      public override bool RetrieveDataSet_Close()
      {
         return true;
      }

      /// <summary>
      /// Reports every scan as finished at once, and the abort below succeeds with nothing to stop.
      /// </summary>
      public override bool FastAndScopeIsScanFinished(out Boolean bResult)
      {
         bResult = true;
         return true;
      }
      public override bool FastAndScopeAbortScan()
      {
         return true;
      }

      // =============================================================================================================
      public override bool ReadAllChannels()
      {
         // Seeds are in degrees and are turned into a 16-bit style value centred on 32768: phase 0
         // gives 32768, 90 gives 65535, and 270 gives 1. Wave i steps i + 1 degrees, so wave 0
         // takes 360 reads per cycle and wave 5 takes 60.
         for (int i = 0; i < 6; i++)
         {
            // Seed increments by a different amount so the sin waves don't pass each other
            m_nRawData[i] = (int)(32768 + 32767 * Math.Sin(Math.PI * 2 * m_afSinSeed[i] / 360));
            m_afSinSeed[i] += i + 1;
            // Because 360 divides evenly by every step from 1 to 6, each seed lands exactly on 360
            // and restarts at 0 with no leftover phase.
            if (m_afSinSeed[i] >= 360)
               m_afSinSeed[i] = 0;
         }
         // Slots 6 and 7 stay flat at 0x8000, the same mid value the waves start from.
         for (int i = 6; i < 8; i++)
            m_nRawData[i] = 0x8000;

         return true;
      }

      /// <summary>
      /// Values come from ReadAllChannels; this HID path throws ApplicationException if it is
      /// called.
      /// </summary>
      public override bool HidReadAllChannels(InterfaceEasySenseHidStream HidStream)
      {
         throw new ApplicationException("Not expected to be called");
      }

      /// <summary>
      /// Refreshes the channel's calibration entry with set 255 before reporting it, which also
      /// fills the slot used later by the calibration methods. On a false return it gives defaults:
      /// range 0 to 100, one decimal place, no-sensor class.
      /// </summary>
      public override bool GetAnalogueChannelInfo(int nChannel, out string strName, out string strUnits,
          out float fMin, out float fMax, out int nDps, out SensorClass nSensorClass, out int nSensorID, out bool bIsNoSensor)
      {
         if (!ReadCalTable(nChannel, 255, ref m_aSensorCalInfo[nChannel]))
         {
            // return some defaults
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
         fMin = Math.Min(m_aSensorCalInfo[nChannel].fFirst, m_aSensorCalInfo[nChannel].fLast);
         fMax = Math.Max(m_aSensorCalInfo[nChannel].fLast, m_aSensorCalInfo[nChannel].fFirst);
         nDps = m_aSensorCalInfo[nChannel].nDps;
         nSensorClass = m_aSensorCalInfo[nChannel].nSensorClass;
         nSensorID = m_aSensorCalInfo[nChannel].nSensorID;
         bIsNoSensor = m_aSensorCalInfo[nChannel].bIsNoSensor;
         return true;
      }
      /// <summary>
      /// Calibrates the raw value left by the latest ReadAllChannels, so ReadAllChannels must run
      /// first to get a new reading. nChannel must be 0 to 7, and its calibration entry must
      /// already be filled.
      /// </summary>
      public override bool GetAnalogueCalibratedValue(int nChannel, out float fCalVal)
      {
         fCalVal = Calibrate(m_nRawData[nChannel], ref m_aSensorCalInfo[nChannel]);
         return true;
      }
      /// <summary>
      /// Maps a calibrated value back to a raw count through the same calibration entry, which must
      /// already hold a table from ReadCalTable.
      /// </summary>
      public override bool GetReverseCalibratedValue(int nChannel, float fCalVal, out int nRawADC)
      {
         nRawADC = ReverseCalibValue(fCalVal, ref m_aSensorCalInfo[nChannel]);
         return true;
      }

      public override int GetSettleTime(int nChannel)
      {
         return 0;
      }
      public override bool SensorRailsOff()
      {
         return true;
      }
      public override bool SensorRailsOn()
      {
         return true;
      }
      /// <summary>
      /// All four stream methods return false; live values come through ReadAllChannels instead, in
      /// line with bNeedsStreamingForRealTime being false in the capabilities.
      /// </summary>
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
      public override bool Timing_Start()
      {
         return true;
      }
      public override bool Timing_Stop()
      {
         return true;
      }
      /// <summary>
      /// Decodes an edge from m_buf: cData is the low two bits of byte 0, and bytes 1 to 4 form a
      /// big-endian 32-bit count scaled by GetTimingResolution. Bytes 00 0F 42 40 give 1,000,000
      /// counts, so fTime is 1.0. bValue is always false.
      /// </summary>
      public override bool Timing_ReadEdge(
          out bool bValue,
          out byte cData,
          out double fTime)
      {
         bValue = false;
         cData = (byte)(m_buf[0] & 0x03);
         uint uiTime = (uint)((0x01000000 * m_buf[1]) + (0x010000 * m_buf[2]) + (0x0100 * m_buf[3]) + m_buf[4]);
         fTime = (double)uiTime * GetTimingResolution();
         return true;
      }
      public override bool RAW_Serial(byte[] buf, int nWriteLen, int nReadLen)
      {
         return true;
      }

      /// <summary>
      /// The sensor queries report no configurable or internal sensors, zero ranges, empty strings
      /// and version 0, and every call returns true.
      /// </summary>
      public override bool SensorIsConfigurable(int nSensor, out Boolean bConfigurable)
      {
         bConfigurable = false;
         return true;
      }
      public override bool SensorIsInternal(int nSensor, out Boolean bConfigurable)
      {
         bConfigurable = false;
         return true;
      }
      public override bool SensorIsInternalEnabled(int nSensor, out Boolean bConfigurable)
      {
         bConfigurable = false;
         return true;
      }
      public override bool SensorGetNumRanges(int nSensor, out int nNumRanges)
      {
         nNumRanges = 0;
            return true;
      }
      public override bool SensorGetCurrentRange(int nSensor, out int nCurrentRange)
      {
         nCurrentRange = 0;
            return true;
      }
      public override bool SensorSetCurrentRange(int nSensor, int nNewRange)
      {
         return true;
      }
      public override bool SensorGetGeneralString(int nSensor, out string strGenStr)
      {
         strGenStr = "";
            return true;
      }
      public override bool SensorGetRangeString(int nSensor, int nIndex, out string strRangeStr)
      {
         strRangeStr = "";
            return true;
      }
      public override bool SensorGetUserCalibrationType(int nSensor, int nRange, out int nCalbrationType)   // 1=1pt, 2=2pt, 3=3pt
      {
         nCalbrationType = 0;
             return true;
      }
      public override bool SensorGetFirmwareVersionNumber(int nSensor, out int nVersion)
      {
         nVersion = 0;
            return true;
      }

      public override bool ReadLoggerString(out string strModel, out string strFirmware)
      {
         // The model is the MT.LU result for IED_ITYPE_INTFCE, and the firmware string is fixed at
         // 0001.
         strModel = MT.LU("IED_ITYPE_INTFCE");
         strFirmware = "0001";
         return true;
      }
      public override bool ReadSerialString(out string str)
      {
         str = "";
         return true;
      }
      
 
      
      /// <summary>
      /// The storage calls hand out handle 0 and store nothing; SensorGetDetailsOfStorage returns
      /// the usual defaults with anCalPoints set to null, so callers must be ready for null.
      /// </summary>
      public override bool SensorLoadCalTableToStorage(int nChannel, out int nHandle)
      {
         nHandle = 0;
         return true;
      }
      public override void SensorDeleteCalTableFromStorage(int nHandle)
      {
      }
      public override bool SensorReadRawADC(int nChannel, out int nRawAdc)
      {
         nRawAdc = 0;
         return true;
      }
      public override bool SensorGetDetailsOfStorage(int nHandle, out string strName, out string strUnits, out float fMin,
         out float fMax, out int nDps, out SensorClass nSensorClass, out int nSensorID, out bool bIsNoSensor,
         out int nFirstADC, out int[] anCalPoints)
      {
         strName = "";
         strUnits = "";
         fMin = 0;
         fMax = 100;
         nDps = 1;
         nSensorClass = SensorClass.SC00_NoSensor;
         nSensorID = 0;
         bIsNoSensor = false;
         nFirstADC = 0;
         anCalPoints = null;
            return true;
      }
      /// <summary>
      /// Gives 0 for any raw value and any handle.
      /// </summary>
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

      public override bool StartRangeOverrideStrings(int nSensorID)
      {
         return true;
      }
      public override bool StopRangeOverrideStrings()
      {
         return true;
      }

      /// <summary>
      /// Channel A is slot 0 and channel B is slot 1.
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
      /// Gives every channel and set the same table: the name comes from IED_SENS_NAME with the
      /// channel numbered from 1 (slot 0 shows as 1), range 0 to 100, 2 decimal places, and the
      /// no-sensor class; it always returns true.
      /// </summary>
      private bool ReadCalTable(int nChannel, int nSet, ref SensorCalInfo sci)
      {
         sci.strName = string.Format(MT.LU("IED_SENS_NAME"), nChannel + 1);
         sci.strUnits = MT.LU("IED_SENS_UNIT");
         sci.fFirst = 0;
         sci.fLast = 100;
         sci.nDps = 2;
         sci.nSensorClass = SensorClass.SC00_NoSensor;
         sci.bIsNoSensor = false;
         sci.nNumCalPoints = 2;
         // nCalData holds nNumCalPoints - 1 entries, here one, set to 65535 with nFirstADC 0;
         // changing nNumCalPoints means resizing and filling this array to match.
         sci.nCalData = new Int32[sci.nNumCalPoints - 1];
         sci.nFirstADC = 0;
         sci.nCalData[0] = 65535;
         return true;
      }

      /// <summary>
      /// Scale from a raw edge count to fTime: 0.000001 per count.
      /// </summary>
      private double GetTimingResolution()
      {
         return 0.000001;
      }


   }
}
