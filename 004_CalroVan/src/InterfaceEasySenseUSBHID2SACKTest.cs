using System;
using System.Threading;

namespace CalroVan
{
	/// <summary>
	/// Watches the HID2 input reports on its own thread, after a fast or scope log was set up to
	/// RAM, until the logger's SACK reply arrives (at the end of the log, or after an 'A','Q',3).
	/// The reply comes in HID2 fragments: [1..2] data left, [3] fragment length, [4..] data.
	/// </summary>
	public class InterfaceEasySenseUSBHID2SACKTest
	{
		private static readonly byte[] m_abSACK = { (byte)'S', (byte)'A', (byte)'C', (byte)'K', 0x22 };

		private InterfaceEasySense m_ifParent;
		private JalreNex.HID m_hHID;
		private Thread m_threadReader;
		private volatile Boolean m_bAbortReading;
		private volatile Boolean m_bSACKRead;

		public InterfaceEasySenseUSBHID2SACKTest(InterfaceEasySense ifParent,
				JalreNex.HID hHID)
		{
			m_ifParent = ifParent;
			m_hHID = hHID;
		}

		public void StartTesting()
		{
			m_bAbortReading = false;
			m_bSACKRead = false;
			m_threadReader = new Thread(ReadThread);
			m_threadReader.IsBackground = true;
			m_threadReader.Start();
		}

		public bool HasSACKBeenRead()
		{
			return m_bSACKRead;
		}

		/// <summary>
		/// Stops the reader so that the HID port is free again; the reader waits at most one HID
		/// read timeout.
		/// </summary>
		public void AbortThread()
		{
			m_bAbortReading = true;
			if (m_threadReader != null)
				m_threadReader.Join();
		}

		private void ReadThread()
		{
			byte[] abReport = new byte[64];
			byte[] abReply = new byte[256];
			int nReplyLen = 0;

			while (!m_bAbortReading)
			{
				if (!m_hHID.ReadHIDPIC2IpReport(ref abReport))
					continue;
				int nFragment = Math.Min((int)abReport[3], abReport.Length - 4);
				int nDataLeft = abReport[1] * 256 + abReport[2];
				if (nReplyLen + nFragment > abReply.Length)
					nReplyLen = 0;
				Array.Copy(abReport, 4, abReply, nReplyLen, nFragment);
				nReplyLen += nFragment;
				if (nDataLeft > nFragment)
					continue;

				// A whole reply: only the SACK ends the watch; anything else is dropped.
				bool bSACK = (nReplyLen == m_abSACK.Length);
				for (int i = 0; bSACK && i < m_abSACK.Length; i++)
					bSACK = (abReply[i] == m_abSACK[i]);
				nReplyLen = 0;
				if (bSACK)
				{
					m_bSACKRead = true;
					return;
				}
			}
		}
	}
}
