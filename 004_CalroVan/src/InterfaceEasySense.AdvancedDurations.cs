/*
 * Fills an out array of BasicRTI entries for the model held in m_nModel, ordered by ascending
 * first TimeSpan. A switch picks the array length and writes a model-specific block of short
 * entries at the front. A shared run of 33 entries, from one second up to 35 days, is then
 * appended for every model. The index k is the only state linking the two parts: the switch leaves
 * it at the first free slot and the tail continues from there. In every entry shown, the first
 * TimeSpan equals the second TimeSpan multiplied by the int that follows it.
 */
using System;

using JalreNex;


namespace CalroVan
{
	/// <summary>
	/// Interface compatible with EasySense Series (Connect USB HID DECT,Power, PowerBase ), EasyLog, Easy4L
	/// This class is derived from InterfaceBase.
	/// </summary>
	public partial class InterfaceEasySense:InterfaceBase
	{
		#region INHERITED VIRTUAL FUNCTIONS REFEFINIONS

		/// <summary>
		/// Specific implementation of GetAdvancedDurations
		/// </summary>
		/// <param name=" aRti ">Returns Advanced duration list</param>
		public override void GetAdvancedDurations(out BasicRTI[] aRti)
		{
			// Write position into aRti. After the switch it equals the number of front entries the
			// branch added (0, 2, 5 or 6), which is where the shared tail begins.
			int	k = 0;

			// Every branch, default included, must assign aRti because it is an out parameter. Its
			// length must equal the front entries written here plus the 33 tail entries; otherwise
			// the tail writes run past the end with an IndexOutOfRangeException or leave null
			// slots.
			switch(m_nModel)
			{
					//Classic HiD without sub-second
				case Model.Interface:
				case Model.RealTime:
					// Length 33 means no front entries: the array holds only the shared tail and k
					// stays 0.
					aRti = new BasicRTI[33];
					break;

					//Basic Logger
				case Model.Logger:
				case Model.Professional:
					aRti = new BasicRTI[33];
					break;

					//Advanced Logger
				case Model.Advanced:
				case Model.Fast:
					// 38 is 5 front entries (S3 to S7, 35 ms to 500 ms) plus the 33 tail entries.
					aRti = new BasicRTI[38];
					// TimeSpan(0,0,0,0,35) is 35 ms, while TimeSpan(350) is 350 ticks, or 35
					// microseconds. Multiplied by 1000 that gives back 35 ms, the same relation
					// every entry keeps between its two spans and the third argument.
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S3"), new TimeSpan(0,0,0,0,35), new TimeSpan(350), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S4"), new TimeSpan(0,0,0,0,50), new TimeSpan(500), 1000, 1) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S5"), new TimeSpan(0,0,0,0,100), new TimeSpan(1000), 1000, 2) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 5) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;
				
					//Quick Advanced
				case Model.QAdvanced:
					// 39 is 6 front entries plus 33. This list starts at 20 ms with S1 and S2 and
					// has no S3 entry. Its last argument for S4, S5 and S6 is 2, 4 and 8, where
					// the Advanced list uses 1, 2 and 5.
					aRti = new BasicRTI[39];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S1"), new TimeSpan(0,0,0,0,20), new TimeSpan(200), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S2"), new TimeSpan(0,0,0,0,25), new TimeSpan(250), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S4"), new TimeSpan(0,0,0,0,50), new TimeSpan(500), 1000, 2) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S5"), new TimeSpan(0,0,0,0,100), new TimeSpan(1000), 1000, 4) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;

				//Fast Logger Flash
				case Model.Flash:
				case Model.Q3:
				case Model.Q5:
					// Flash, Q3 and Q5 get only the tail, the same as the default branch.
					aRti = new BasicRTI[33];
					break;

					//Easy Logger Link
				case Model.Link:
					// Same six entries and values as QAdvanced, so the length is also 39.
					aRti = new BasicRTI[39];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S1"), new TimeSpan(0,0,0,0,20), new TimeSpan(200), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S2"), new TimeSpan(0,0,0,0,25), new TimeSpan(250), 1000, 1) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S4"), new TimeSpan(0,0,0,0,50), new TimeSpan(500), 1000, 2) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S5"), new TimeSpan(0,0,0,0,100), new TimeSpan(1000), 1000, 4) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;

				case Model.QTimer:
					aRti = new BasicRTI[33];
					break;
				case Model.Q3p:
					// 35 is 2 front entries (S6 at 200 ms, S7 at 500 ms) plus 33, so these models
					// offer nothing shorter than 200 ms.
					aRti = new BasicRTI[35];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;
				case Model.Q5p:
					aRti = new BasicRTI[39];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S1"), new TimeSpan(0,0,0,0,20), new TimeSpan(200), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S2"), new TimeSpan(0,0,0,0,25), new TimeSpan(250), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S4"), new TimeSpan(0,0,0,0,50), new TimeSpan(500), 1000, 2) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S5"), new TimeSpan(0,0,0,0,100), new TimeSpan(1000), 1000, 4) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;

				

				//Basic Logger DataLogging
				case Model.E1L:
					// E1L uses the same six durations as the other 39-length models, but passes 1
					// as the last argument for S4 and S5 instead of 2 and 4.
					aRti = new BasicRTI[39];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S1"), new TimeSpan(0,0,0,0,20), new TimeSpan(200), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S2"), new TimeSpan(0,0,0,0,25), new TimeSpan(250), 1000, 1) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S4"), new TimeSpan(0,0,0,0,50), new TimeSpan(500), 1000, 1) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S5"), new TimeSpan(0,0,0,0,100), new TimeSpan(1000), 1000, 1) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;
				case Model.E3L:
				case Model.E4L:
				case Model.VisionCE:
					// Identical in every value to the Q5p, VisionPCWiFi and VLog/VHub lists.
					aRti = new BasicRTI[39];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S1"), new TimeSpan(0,0,0,0,20), new TimeSpan(200), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S2"), new TimeSpan(0,0,0,0,25), new TimeSpan(250), 1000, 1) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S4"), new TimeSpan(0,0,0,0,50), new TimeSpan(500), 1000, 2) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S5"), new TimeSpan(0,0,0,0,100), new TimeSpan(1000), 1000, 4) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;

				case Model.VisionPCUSB:
					// Same two-entry front block as Q3p, hence the same length of 35.
					aRti = new BasicRTI[35];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;
				case Model.VisionPCWiFi:
					aRti = new BasicRTI[39];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S1"), new TimeSpan(0,0,0,0,20), new TimeSpan(200), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S2"), new TimeSpan(0,0,0,0,25), new TimeSpan(250), 1000, 1) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S4"), new TimeSpan(0,0,0,0,50), new TimeSpan(500), 1000, 2) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S5"), new TimeSpan(0,0,0,0,100), new TimeSpan(1000), 1000, 4) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;

				case Model.PrimaryLogger:
				case Model.VuPlusUSB:
				case Model.VuPlusBLE:
					// These three models receive only the 33 tail entries.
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
					// All ten VLog and VHub variants share one six-entry list. Moving a model
					// between this group and a 33-length case changes which short durations it
					// offers and must keep the length in step.
					aRti = new BasicRTI[39];
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S1"), new TimeSpan(0,0,0,0,20), new TimeSpan(200), 1000, 1 ) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S2"), new TimeSpan(0,0,0,0,25), new TimeSpan(250), 1000, 1) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S4"), new TimeSpan(0,0,0,0,50), new TimeSpan(500), 1000, 2) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S5"), new TimeSpan(0,0,0,0,100), new TimeSpan(1000), 1000, 4) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S6"), new TimeSpan(0,0,0,0,200), new TimeSpan(2000), 1000, 8) ;
					aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S7"), new TimeSpan(0,0,0,0,500), new TimeSpan(5000), 1000, 8) ;
					break;

				//All models without sub-second, other than estandard HiD.
				default:
					// Any model not named above lands here and gets only the tail, so an unlisted
					// value never fails inside the switch.
					aRti = new BasicRTI[33];
					break;
			}

			// Shared tail, written for every model starting at index k. It adds exactly 33 entries
			// (S8 to S40), which is why each length above is 33 plus the front count. Its last
			// argument is always 8. Example: 1 s is 20 ms times 50.
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S8"), new TimeSpan(0,0,0,1,0), new TimeSpan(0,0,0,0,20), 50, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S9"), new TimeSpan(0,0,0,2,0), new TimeSpan(0,0,0,0,20), 100, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S10"), new TimeSpan(0,0,0,5,0), new TimeSpan(0,0,0,0,20), 250, 8) ;
			// The step widens here: 10 s is 50 ms times 200, and 30 s two lines below is 50 ms
			// times 600.
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S11"), new TimeSpan(0,0,0,10,0), new TimeSpan(0,0,0,0,50), 200, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S12"), new TimeSpan(0,0,0,20,0), new TimeSpan(0,0,0,0,50), 400, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S13"), new TimeSpan(0,0,0,30,0), new TimeSpan(0,0,0,0,50), 600, 8) ;
			// From one to ten minutes the count stays at 600 while the step grows through 100 ms,
			// 200 ms, 500 ms and 1 s.
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S14"), new TimeSpan(0,0,1,0,0), new TimeSpan(0,0,0,0,100), 600, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S15"), new TimeSpan(0,0,2,0,0), new TimeSpan(0,0,0,0,200), 600, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S16"), new TimeSpan(0,0,5,0,0), new TimeSpan(0,0,0,0,500), 600, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S17"), new TimeSpan(0,0,10,0,0), new TimeSpan(0,0,0,1,0), 600, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S18"), new TimeSpan(0,0,20,0,0), new TimeSpan(0,0,0,2,0), 600, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S19"), new TimeSpan(0,0,30,0,0), new TimeSpan(0,0,0,2,0), 900, 8) ;
			// Hour range: 1 h is 5 s times 720, and 3 h is 20 s times 540. The count changes
			// whenever the step is held while the duration grows.
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S20"), new TimeSpan(0,1,0,0,0), new TimeSpan(0,0,0,5,0), 720, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S21"), new TimeSpan(0,2,0,0,0), new TimeSpan(0,0,0,10,0), 720, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S22"), new TimeSpan(0,3,0,0,0), new TimeSpan(0,0,0,20,0), 540, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S23"), new TimeSpan(0,4,0,0,0), new TimeSpan(0,0,0,20,0), 720, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S24"), new TimeSpan(0,5,0,0,0), new TimeSpan(0,0,0,20,0), 900, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S25"), new TimeSpan(0,6,0,0,0), new TimeSpan(0,0,0,30,0), 720, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S26"), new TimeSpan(0,7,0,0,0), new TimeSpan(0,0,0,30,0), 840, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S27"), new TimeSpan(0,8,0,0,0), new TimeSpan(0,0,0,30,0), 960, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S28"), new TimeSpan(0,12,0,0,0), new TimeSpan(0,0,1,0,0), 720, 8) ;
			// TimeSpan(1,0,0,0,0) is one day; 1440 minutes is 2 minutes times 720.
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S29"), new TimeSpan(1,0,0,0,0), new TimeSpan(0,0,2,0,0), 720, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S30"), new TimeSpan(2,0,0,0,0), new TimeSpan(0,0,5,0,0), 576, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S31"), new TimeSpan(3,0,0,0,0), new TimeSpan(0,0,5,0,0), 864, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S32"), new TimeSpan(4,0,0,0,0), new TimeSpan(0,0,10,0,0), 576, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S33"), new TimeSpan(5,0,0,0,0), new TimeSpan(0,0,10,0,0), 720, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S34"), new TimeSpan(6,0,0,0,0), new TimeSpan(0,0,10,0,0), 864, 8) ;
			// 7 days is 10080 minutes, which is 20 minutes times 504.
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S35"), new TimeSpan(7,0,0,0,0), new TimeSpan(0,0,20,0,0), 504, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S36"), new TimeSpan(10,0,0,0,0), new TimeSpan(0,0,20,0,0), 720, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S37"), new TimeSpan(14,0,0,0,0), new TimeSpan(0,0,30,0,0), 672, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S38"), new TimeSpan(21,0,0,0,0), new TimeSpan(0,1,0,0,0), 504, 8) ;
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S39"), new TimeSpan(28,0,0,0,0), new TimeSpan(0,1,0,0,0), 672, 8) ;
			// Last slot. With a 39-length array k is 38 here and ends at 39, so the array is
			// exactly full. Appending another tail entry means raising every length above by one.
			aRti[k++] = new BasicRTI(MT.LU("IG_DUR_S40"), new TimeSpan(35,0,0,0,0), new TimeSpan(0,1,0,0,0), 840, 8) ;
		}

		#endregion
	}
}
