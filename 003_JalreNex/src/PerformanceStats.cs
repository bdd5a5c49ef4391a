using System;
using System.Windows.Forms;

namespace JalreNex
{
	/// <summary>
	/// There are 35 channels, numbered 0 to 34; any other channel number throws
	/// IndexOutOfRangeException. All times are whole milliseconds.
	/// </summary>
	public static class PerformanceStats
	{
		const int size=35;
		static ulong[] m_Min;
		static ulong[] m_Total;
		static ulong[] m_Max;
		static ulong[] m_CurrentStart;
		static ulong[] m_Number;
		static ulong[] m_LastCalcedValue;
		static int[] m_anEventCount;

		static ulong m_frequency;

		static PerformanceStats()
		{
			m_Min=new ulong[size];
			m_Total=new ulong[size];
			m_Max=new ulong[size];
			m_CurrentStart=new ulong[size];
			m_Number=new ulong[size];
			m_LastCalcedValue=new ulong[size];
			m_anEventCount=new int[size];
			Win32.QueryPerformanceFrequency(out m_frequency);
			// The frequency becomes counts per millisecond, for example 10,000,000 per second
			// gives 10,000. Durations are then truncated by integer division.
			m_frequency/=1000;   // convert to ms
		}

		public static void Clear()
		{
			for (int i=0;i<size;i++)
			{
				// Min starts at UInt32.MaxValue so the first sample replaces it. Until Clear runs,
				// Min stays 0 from array creation.
				m_Min[i]=UInt32.MaxValue;
				m_Total[i]=0;
				m_Max[i]=0;
				m_CurrentStart[i]=0;
				m_Number[i]=0;
				m_LastCalcedValue[i]=0;
				m_anEventCount[i]=0;
			}
		}

		public static void Start(int nChan)
		{
			Win32.QueryPerformanceCounter(out m_CurrentStart[nChan]);
		}

		public static void Stop(int nChan)
		{
			ulong QuadValue;
			Win32.QueryPerformanceCounter(out QuadValue);

			QuadValue-=m_CurrentStart[nChan];
			QuadValue/=m_frequency;

			m_LastCalcedValue[nChan]=QuadValue;
			m_Number[nChan]++;
			m_Total[nChan]+=QuadValue;
			m_Min[nChan]=Math.Min(m_Min[nChan],QuadValue);
			m_Max[nChan]=Math.Max(m_Max[nChan],QuadValue);
		}
 
		// If the next repeates in identical time this will give a more 'flat' comparison graph
		public static void RepeatTime(int nChan)
		{
			// pre-requisite to call this once
			ulong QuadValue;

			Win32.QueryPerformanceCounter(out QuadValue);
			// A zero start marks the first call, which only records a start. Each later call
			// records the interval since the previous call.
			if (m_CurrentStart[nChan]==0)
			{
				m_CurrentStart[nChan]=QuadValue;
				return;
			}
			ulong QuadPrevious=m_CurrentStart[nChan];
			m_CurrentStart[nChan]=QuadValue;

			QuadValue-=QuadPrevious;
			QuadValue/=m_frequency;

			m_Number[nChan]++;
			m_Total[nChan]+=QuadValue;
			m_Min[nChan]=Math.Min(m_Min[nChan],QuadValue);
			m_Max[nChan]=Math.Max(m_Max[nChan],QuadValue);
			m_LastCalcedValue[nChan]=QuadValue;
		}

		public static void RecordBaseAndDif()
		{
			// Assumes we'll read base on 0 (can't be out of order)
			RepeatTime(0);
		}

		public static void RecordRelativeTime(int nChan)
		{
			if (nChan==0)
			{
				MessageBox.Show("Error");
				return;
			}
			ulong QuadValue;
			Win32.QueryPerformanceCounter(out QuadValue);
			// This measures from the last mark on channel 0, set by RecordBaseAndDif, so channel 0
			// is reserved as the base.
			QuadValue-=m_CurrentStart[0];
			QuadValue/=m_frequency;

			m_LastCalcedValue[nChan]=QuadValue;
			m_Number[nChan]++;
			m_Total[nChan]+=QuadValue;
			m_Min[nChan]=Math.Min(m_Min[nChan],QuadValue);
			m_Max[nChan]=Math.Max(m_Max[nChan],QuadValue);
		}

		public static float GetValue(int nChan)
		{
			return (float)m_LastCalcedValue[nChan];
		}

		public static void IncEventCount(int nChan)
		{
			m_anEventCount[nChan]++;
		}

		public static void Show()
		{
			string strOutput="";

			// Up to two lines per channel and two blank lines.
			string[] strAll=new string[size*2+2];
			int count=0;

			// print out results
			for (int i=0;i<size;i++)
			{
				if (m_Number[i]!=0)
				{
					string str;
					// The mean uses integer division, so it is truncated to whole milliseconds.
					str=string.Format("{0,2} Min:{1,4}ms Mean:{2,4}ms Max:{3,4}ms Number:{4,4} Events:{5,4}\n",
						i,
						m_Min[i],
						m_Total[i]/m_Number[i],
						m_Max[i],
						m_Number[i],
						m_anEventCount[i]);
					strOutput+=str; // builds up whole string to print out at end
					strAll[count]=str;
					count++;
				}
				if (m_anEventCount[i]!=0)
				{
					string str;
					str=i.ToString()+"     Events:"+m_anEventCount[i].ToString()+"\n";
					strOutput+=str; // builds up whole string to print out at end
					strAll[count]=str;
					count++;
				}
				// A blank line is added after channels 4 and 19 to separate groups.
				if (i==19 || i==4)
				{
					// Add a blank line inbetween groups
					strOutput+="\n";
					strAll[count]="\n";
					count++;
				}
			}
			MessageBox.Show((strOutput));
		}
	}
}
