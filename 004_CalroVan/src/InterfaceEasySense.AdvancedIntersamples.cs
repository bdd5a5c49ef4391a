/*
 * Builds the list of sampling intervals offered for advanced real-time capture on the connected
 * device model, each entry pairing a label from MT.LU with a TimeSpan and an integer. A switch on
 * m_nModel allocates the output array and writes any short, model-specific intervals into it
 * through a running index. After the switch, the same seventeen intervals, from 50 ms to one hour,
 * are appended for every model. Each array is sized to exactly the model's own entries plus those
 * seventeen, so it ends up fully filled with intervals in ascending order.
 */
namespace CalroVan
{
    using JalreNex;
    using System;
    using System.Windows.Forms;

    public partial class InterfaceEasySense : InterfaceBase
    {
        /// <summary>
        /// The result comes back through an out parameter. Every switch branch, including default,
        /// assigns a new array, which C# requires before the method can return. Callers receive
        /// entries ordered from the shortest interval to the longest.
        /// </summary>
        public override void GetAdvancedRealTimeIntersamples(out AdvancedII[] aAii)
        {
            // num is the next free slot in aAii. After the switch it equals the number of
            // model-specific entries written (for example 3 for Logger), and the shared tail
            // continues from that slot.
            int num = 0;
            // Each branch's array length must equal its own entry count plus the 17 tail entries.
            // A smaller length makes the tail throw IndexOutOfRangeException; a larger one leaves
            // null slots at the end of the array.
            switch (this.m_nModel)
            {
                case Model.Logger:
                case Model.Professional:
                    // 20 slots = 3 model entries (10, 20 and 25 ms) + 17 shared entries.
                    aAii = new AdvancedII[20];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                // These models get only the shared tail, so the array holds exactly 17 entries and
                // the shortest interval is 50 ms.
                case Model.RealTime:
                case Model.Interface:
                    aAii = new AdvancedII[17];
                    break;

                case Model.Advanced:
                case Model.Fast:
                    // 0x1c is 28 = the 11 entries below + 17.
                    aAii = new AdvancedII[0x1c];
                    // TimeSpan(long) counts 100-nanosecond ticks, so 350L is 35 microseconds and
                    // 5000L is 500 microseconds. The five-argument form takes days, hours,
                    // minutes, seconds and milliseconds, so (0,0,0,0,1) is 1 ms. The IG_INT_S3 key
                    // appears only in this branch.
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S3"), new TimeSpan(350L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S4"), new TimeSpan(500L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S5"), new TimeSpan(1000L), 2);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S6"), new TimeSpan(2000L), 5);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S7"), new TimeSpan(5000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S8"), new TimeSpan(0, 0, 0, 0, 1), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S9"), new TimeSpan(0, 0, 0, 0, 2), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S10"), new TimeSpan(0, 0, 0, 0, 5), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.QAdvanced:
                    // 0x1d is 29 = 12 entries + 17.
                    aAii = new AdvancedII[0x1d];
                    // 200 ticks is 20 microseconds, the shortest interval in any list. The integer
                    // argument steps 1, 1, 2, 4 and stays at 8 from 2000 ticks (200 microseconds)
                    // upward.
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S1"), new TimeSpan(200L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S2"), new TimeSpan(250L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S4"), new TimeSpan(500L), 2);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S5"), new TimeSpan(1000L), 4);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S6"), new TimeSpan(2000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S7"), new TimeSpan(5000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S8"), new TimeSpan(0, 0, 0, 0, 1), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S9"), new TimeSpan(0, 0, 0, 0, 2), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S10"), new TimeSpan(0, 0, 0, 0, 5), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.Flash:
                    // 0x13 is 19 = 2 entries (20 and 25 ms) + 17. Q3p, VisionPCUSB and the VuPlus
                    // group below use the same two entries.
                    aAii = new AdvancedII[0x13];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.Q3:
                case Model.Q5:
                    // 0x11 is 17, so these models get the tail only, like QTimer and the default
                    // branch.
                    aAii = new AdvancedII[0x11];
                    break;

                case Model.Link:
                    // Matches the QAdvanced list minus the 200-tick entry, so 11 + 17 = 28 slots.
                    aAii = new AdvancedII[0x1c];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S2"), new TimeSpan(250L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S4"), new TimeSpan(500L), 2);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S5"), new TimeSpan(1000L), 4);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S6"), new TimeSpan(2000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S7"), new TimeSpan(5000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S8"), new TimeSpan(0, 0, 0, 0, 1), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S9"), new TimeSpan(0, 0, 0, 0, 2), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S10"), new TimeSpan(0, 0, 0, 0, 5), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.QTimer:
                    aAii = new AdvancedII[0x11];
                    break;

                case Model.Q3p:
                    aAii = new AdvancedII[0x13];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.Q5p:
                    // 0x17 is 23 = six entries from 1 ms to 25 ms + 17.
                    aAii = new AdvancedII[0x17];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S8"), new TimeSpan(0, 0, 0, 0, 1), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S9"), new TimeSpan(0, 0, 0, 0, 2), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S10"), new TimeSpan(0, 0, 0, 0, 5), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.E1L:
                    // Uses the same twelve intervals as QAdvanced, but passes 1 as the integer
                    // argument for every entry below 20 ms.
                    aAii = new AdvancedII[0x1d];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S1"), new TimeSpan(200L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S2"), new TimeSpan(250L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S4"), new TimeSpan(500L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S5"), new TimeSpan(1000L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S6"), new TimeSpan(2000L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S7"), new TimeSpan(5000L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S8"), new TimeSpan(0, 0, 0, 0, 1), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S9"), new TimeSpan(0, 0, 0, 0, 2), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S10"), new TimeSpan(0, 0, 0, 0, 5), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 1);
                    // Only the 20 ms and 25 ms entries in this branch use 8, which is also the
                    // value used by every tail entry.
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.E3L:
                case Model.E4L:
                case Model.VisionCE:
                    // These three models share the QAdvanced list exactly: 12 entries in 29 slots.
                    aAii = new AdvancedII[0x1d];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S1"), new TimeSpan(200L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S2"), new TimeSpan(250L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S4"), new TimeSpan(500L), 2);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S5"), new TimeSpan(1000L), 4);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S6"), new TimeSpan(2000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S7"), new TimeSpan(5000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S8"), new TimeSpan(0, 0, 0, 0, 1), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S9"), new TimeSpan(0, 0, 0, 0, 2), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S10"), new TimeSpan(0, 0, 0, 0, 5), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.VisionPCUSB:
                    // Unlike VisionPCWiFi below, this model starts at 20 ms, with 2 + 17 = 19
                    // slots.
                    aAii = new AdvancedII[0x13];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.VisionPCWiFi:
                    // Same twelve entries and integers as QAdvanced, 29 slots.
                    aAii = new AdvancedII[0x1d];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S1"), new TimeSpan(200L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S2"), new TimeSpan(250L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S4"), new TimeSpan(500L), 2);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S5"), new TimeSpan(1000L), 4);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S6"), new TimeSpan(2000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S7"), new TimeSpan(5000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S8"), new TimeSpan(0, 0, 0, 0, 1), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S9"), new TimeSpan(0, 0, 0, 0, 2), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S10"), new TimeSpan(0, 0, 0, 0, 5), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                case Model.VuPlusUSB:
                case Model.VuPlusBLE:
                case Model.PrimaryLogger:
                    // Same two-entry start as Flash, 19 slots.
                    aAii = new AdvancedII[0x13];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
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
                    // All ten of these models share the QAdvanced list, so 12 + 17 = 29 slots.
                    aAii = new AdvancedII[0x1d];
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S1"), new TimeSpan(200L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S2"), new TimeSpan(250L), 1);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S4"), new TimeSpan(500L), 2);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S5"), new TimeSpan(1000L), 4);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S6"), new TimeSpan(2000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S7"), new TimeSpan(5000L), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S8"), new TimeSpan(0, 0, 0, 0, 1), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S9"), new TimeSpan(0, 0, 0, 0, 2), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S10"), new TimeSpan(0, 0, 0, 0, 5), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S11"), new TimeSpan(0, 0, 0, 0, 10), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S12"), new TimeSpan(0, 0, 0, 0, 20), 8);
                    aAii[num++] = new AdvancedII(MT.LU("IG_INT_S13"), new TimeSpan(0, 0, 0, 0, 0x19), 8);
                    break;

                default:
                    // Any model not named above gets only the shared tail, so the array is sized
                    // at 17.
                    aAii = new AdvancedII[0x11];
                    break;
            }
            // The shared tail is written for every model, starting at slot num. Its 17 entries all
            // pass 8 as the integer. It must stay after the switch so that the model entries,
            // which are all shorter than 50 ms, come first and the ascending order holds.
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S14"), new TimeSpan(0, 0, 0, 0, 50), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S15"), new TimeSpan(0, 0, 0, 0, 100), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S16"), new TimeSpan(0, 0, 0, 0, 200), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S17"), new TimeSpan(0, 0, 0, 0, 500), 8);
            // From here the seconds argument is used: 1, 2, 5, 10, 20 and 30 seconds.
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S18"), new TimeSpan(0, 0, 0, 1, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S19"), new TimeSpan(0, 0, 0, 2, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S20"), new TimeSpan(0, 0, 0, 5, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S21"), new TimeSpan(0, 0, 0, 10, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S22"), new TimeSpan(0, 0, 0, 20, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S23"), new TimeSpan(0, 0, 0, 30, 0), 8);
            // From here the minutes argument is used, from 1 up to 60 minutes.
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S24"), new TimeSpan(0, 0, 1, 0, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S25"), new TimeSpan(0, 0, 2, 0, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S26"), new TimeSpan(0, 0, 5, 0, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S27"), new TimeSpan(0, 0, 10, 0, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S28"), new TimeSpan(0, 0, 20, 0, 0), 8);
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S29"), new TimeSpan(0, 0, 30, 0, 0), 8);
            // (0,0,60,0,0) equals one hour, since TimeSpan converts all fields to total ticks.
            // After this line num equals aAii.Length in every branch, for example 12 + 17 = 29 for
            // QAdvanced.
            aAii[num++] = new AdvancedII(MT.LU("IG_INT_S30"), new TimeSpan(0, 0, 60, 0, 0), 8);
        }
    }
}
