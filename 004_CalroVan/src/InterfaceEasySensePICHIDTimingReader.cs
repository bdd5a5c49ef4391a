using System;
using System.Threading;

namespace CalroVan
{
	#region Vision only classes

	public class InterfaceEasySensePICHIDTimingReader
	{
		private byte[] m_buf;
		private InterfaceEasySense m_ifParent;
		private JalreNex.HID m_hHID;
		private TimingDataStore m_td;
		private Thread m_threadReader;
		private Boolean m_bAbortReading;

		public Int32[] m_anHist = new Int32[20];


		public InterfaceEasySensePICHIDTimingReader(InterfaceEasySense ifParent,
				JalreNex.HID hHID)
		{
			m_ifParent = ifParent;
			m_hHID = hHID;
		}

		public void StartBuffering()
		{
			// A new store resets the ring that all instances share, so bytes left unread from an
			// earlier run are dropped.
			m_td = new TimingDataStore();
			m_bAbortReading = false;
			m_buf = new byte[63];
			m_threadReader = new Thread(ReadThread);
			m_threadReader.Start();
		}

		public void StopBuffering()
		{
			m_bAbortReading = true;
			// The flag is checked only between reports, so this waits until the read in progress
			// returns.
			m_threadReader.Join();
		}

		public Boolean GetTimingSample(ref byte[] abBuf)
		{
			// The reader thread adds under this same lock, so a record is never taken while a
			// report is only partly added.
			lock (m_td)
			{
				if (m_td.GetTimingSample(ref abBuf) == false)
					return false;
			}
			return true;
		}

		private void ReadThread()
		{
			uint lenReport;
			int i;

			while (m_bAbortReading == false)
			{
				lenReport = 0;

				unsafe
				{
				    fixed (byte* p = m_buf)
				    {
				        m_hHID.ReadIpReport(p, ref lenReport);
				    }
				}
				
				if (lenReport != 0)
				{
					// Counts reports by length in 5-byte records. A 63-byte buffer gives at most
					// index 12 of 20.
					m_anHist[lenReport/5]++;
					lock (m_td)
					{
						for (i = 0; i < (int)lenReport; i++)
						{
							m_td.Add(m_buf[i]);
						}
					}
				}
			}
		}

	}

	#endregion
}
