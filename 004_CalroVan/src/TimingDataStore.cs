using System;

namespace CalroVan
{
	#region Timing data store

	/// <summary>
	/// A 2048-byte ring shared through static fields. Add does not check for free space, so a
	/// reader that falls more than 2047 bytes behind loses data.
	/// </summary>
	public class TimingDataStore
	{
		private const Int32 m_nBufSize = 2048;

		private static byte[] m_abData;
		private static Int32 m_nNextIn;
		private static Int32 m_nNextOut;
		public static Int32 m_nMaxUse;

		public TimingDataStore()
		{
			m_nNextIn = 0;
			m_nNextOut = 0;
			m_abData = new byte[m_nBufSize];
			m_nMaxUse = 0;
		}

		public void Destroy()
		{
			m_abData = null;
		}


		public void Add(byte bData)
		{
			int nUse;

			// Bytes currently held, taking wraparound into account. Example: in 3 and out 2040
			// give 3 + 2048 - 2040 = 11.
			if (m_nNextIn >= m_nNextOut)
				nUse = m_nNextIn - m_nNextOut;
			else
				nUse = m_nNextIn + m_nBufSize - m_nNextOut;

			m_abData[m_nNextIn] = bData;
			m_nNextIn = (m_nNextIn + 1)%m_nBufSize;

			// Records the highest fill level seen, measured before this byte was added.
			if (nUse > m_nMaxUse)
				m_nMaxUse = nUse;
		}


		public bool GetTimingSample(ref byte[] abBuf)
		{
			int nUse;

			if (m_nNextIn >= m_nNextOut)
				nUse = m_nNextIn - m_nNextOut;
			else
				nUse = m_nNextIn + m_nBufSize - m_nNextOut;

			// Only a whole 5-byte record is handed out; a partial record waits for more bytes.
			if (nUse < 5)
				return false;

			for (int i = 0; i < 5; i++)
			{
				abBuf[i] = m_abData[m_nNextOut];
				m_nNextOut = (m_nNextOut + 1)%m_nBufSize;
			}
			return true;
		}
	}

	#endregion
}
