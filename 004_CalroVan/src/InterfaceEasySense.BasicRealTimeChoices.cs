/*
 * Fills a fixed table of 33 BasicRTI entries, one per duration from one second up to thirty-five
 * days, and hands it back through an out parameter. Each entry pairs a total duration with a step
 * interval, and its third argument equals the duration divided by that interval. The model switch
 * only sizes the array, and every branch picks the same length, so every model gets the same
 * choices in the same order.
 */
using System;
using System.Windows.Forms;
using JalreNex;

namespace CalroVan
{
    public partial class InterfaceEasySense : InterfaceBase
    {
        /// <summary>
        /// Returns the choices ordered from shortest to longest duration, so a caller indexing into
        /// the array sees the same position for the same duration whatever m_nModel holds.
        /// </summary>
        public override void GetBasicRealTimeChoices(out BasicRTI[] aRti)
        {
            // Write cursor into aRti; each assignment below advances it by one, and it ends at 33,
            // the array length.
            int ix = 0;
            // Every branch must assign aRti before it is used below, because it is an out
            // parameter; the default label makes that hold for any m_nModel value not listed.
            switch (m_nModel)
            {
                case Model.Interface:
                    aRti = new BasicRTI[33];
                    break;
                // Any unlisted model value falls here along with RealTime and gets the same
                // 33-slot array.
                default:
                case Model.RealTime:
                    aRti = new BasicRTI[33];
                    break;
                case Model.Logger:
                case Model.Professional:
                    aRti = new BasicRTI[33];
                    break;
                case Model.Advanced:
                case Model.Fast:
                    aRti = new BasicRTI[33];
                    break;
                case Model.QAdvanced:
                    aRti = new BasicRTI[33];
                    break;
                case Model.Flash:
                case Model.Q3:
                case Model.Q5:
                    aRti = new BasicRTI[33];
                    break;
                case Model.Link:
                    aRti = new BasicRTI[33];
                    break;
                case Model.QTimer:
                    aRti = new BasicRTI[33];
                    break;
                case Model.Q3p:
                case Model.Q5p:
                case Model.PrimaryLogger:
                case Model.VuPlusUSB:
                case Model.VuPlusBLE:
                    aRti = new BasicRTI[33];
                    break;
                case Model.E1L:
                case Model.E3L:
                case Model.E4L:
                case Model.VisionCE:
                case Model.VisionPCUSB:
                case Model.VisionPCWiFi:
                    aRti = new BasicRTI[33];
                    break;
                case Model.VLog4USB:
                case Model.VLog4WiFi:
                case Model.VLog8USB:
                case Model.VLog8WiFi:
                case Model.VHub4USB:
                case Model.VHub4WiFi:
                case Model.VHub4BLE:
                case Model.VHub8USB:
                case Model.VHub8WiFi:
                case Model.VHub8BLE:
                    aRti = new BasicRTI[33];
                    break;
            }

            // Third argument is the duration divided by the interval, for example 1 s / 20 ms = 50
            // and 2 s / 20 ms = 100. The array length must equal the number of lines here: one
            // extra line would throw IndexOutOfRangeException, and one fewer would leave a null
            // last slot.
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S8"), new TimeSpan(0, 0, 0, 1), new TimeSpan(0, 0, 0, 0, 20), 50, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S9"), new TimeSpan(0, 0, 0, 2), new TimeSpan(0, 0, 0, 0, 20), 100, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S10"), new TimeSpan(0, 0, 0, 5), new TimeSpan(0, 0, 0, 0, 20), 250, 8);
            // From ten seconds the interval widens to 50 ms, so 10 s / 50 ms gives 200 rather than
            // the 500 a 20 ms interval would give.
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S11"), new TimeSpan(0, 0, 0, 10), new TimeSpan(0, 0, 0, 0, 50), 200, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S12"), new TimeSpan(0, 0, 0, 20), new TimeSpan(0, 0, 0, 0, 50), 400, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S13"), new TimeSpan(0, 0, 0, 30), new TimeSpan(0, 0, 0, 0, 50), 600, 8);
            // From one minute to twenty minutes the interval grows with the duration, so the count
            // stays at 600, for example 2 min / 200 ms = 600.
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S14"), new TimeSpan(0, 0, 1, 0), new TimeSpan(0, 0, 0, 0, 100), 600, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S15"), new TimeSpan(0, 0, 2, 0), new TimeSpan(0, 0, 0, 0, 200), 600, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S16"), new TimeSpan(0, 0, 5, 0), new TimeSpan(0, 0, 0, 0, 500), 600, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S17"), new TimeSpan(0, 0, 10, 0), new TimeSpan(0, 0, 0, 1), 600, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S18"), new TimeSpan(0, 0, 20, 0), new TimeSpan(0, 0, 0, 2), 600, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S19"), new TimeSpan(0, 0, 30, 0), new TimeSpan(0, 0, 0, 2), 900, 8);
            // One hour at a 5 s interval gives 3600 / 5 = 720.
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S20"), new TimeSpan(0, 1, 0, 0), new TimeSpan(0, 0, 0, 5), 720, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S21"), new TimeSpan(0, 2, 0, 0), new TimeSpan(0, 0, 0, 10), 720, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S22"), new TimeSpan(0, 3, 0, 0), new TimeSpan(0, 0, 0, 20), 540, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S23"), new TimeSpan(0, 4, 0, 0), new TimeSpan(0, 0, 0, 20), 720, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S24"), new TimeSpan(0, 5, 0, 0), new TimeSpan(0, 0, 0, 20), 900, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S25"), new TimeSpan(0, 6, 0, 0), new TimeSpan(0, 0, 0, 30), 720, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S26"), new TimeSpan(0, 7, 0, 0), new TimeSpan(0, 0, 0, 30), 840, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S27"), new TimeSpan(0, 8, 0, 0), new TimeSpan(0, 0, 0, 30), 960, 8);
            // Twelve hours at one minute gives 720, and one day at two minutes gives 1440 / 2 =
            // 720.
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S28"), new TimeSpan(0, 12, 0, 0), new TimeSpan(0, 0, 1, 0), 720, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S29"), new TimeSpan(1, 0, 0, 0), new TimeSpan(0, 0, 2, 0), 720, 8);
            // Days use the four-argument TimeSpan form, where the first argument is days, so two
            // days at five minutes gives 2880 / 5 = 576.
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S30"), new TimeSpan(2, 0, 0, 0), new TimeSpan(0, 0, 5, 0), 576, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S31"), new TimeSpan(3, 0, 0, 0), new TimeSpan(0, 0, 5, 0), 864, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S32"), new TimeSpan(4, 0, 0, 0), new TimeSpan(0, 0, 10, 0), 576, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S33"), new TimeSpan(5, 0, 0, 0), new TimeSpan(0, 0, 10, 0), 720, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S34"), new TimeSpan(6, 0, 0, 0), new TimeSpan(0, 0, 10, 0), 864, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S35"), new TimeSpan(7, 0, 0, 0), new TimeSpan(0, 0, 20, 0), 504, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S36"), new TimeSpan(10, 0, 0, 0), new TimeSpan(0, 0, 20, 0), 720, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S37"), new TimeSpan(14, 0, 0, 0), new TimeSpan(0, 0, 30, 0), 672, 8);
            // From three weeks on the interval stays at one hour, so the count grows with the
            // duration: 504, 672, then 840.
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S38"), new TimeSpan(21, 0, 0, 0), new TimeSpan(0, 1, 0, 0), 504, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S39"), new TimeSpan(28, 0, 0, 0), new TimeSpan(0, 1, 0, 0), 672, 8);
            aRti[ix++] = new BasicRTI(MT.LU("IG_DUR_S40"), new TimeSpan(35, 0, 0, 0), new TimeSpan(0, 1, 0, 0), 840, 8);
        }
    }
}
