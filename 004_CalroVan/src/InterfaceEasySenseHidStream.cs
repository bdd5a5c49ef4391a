using System;
using System.Threading;

namespace CalroVan
{
	#region Vision only classes

	/// <summary>
	/// Streams readings from the device over HID on a background thread into a ring buffer that the
	/// host reads from another thread.
	/// </summary>
	public class InterfaceEasySenseHidStream : IDisposable
	{
		#region Private members

		private InterfaceBase _Parent;
		private JalreNex.HID _VisionHid;
		private TimeSpan _SampleInterval;
		private TimeSpan _StreamInterval;
		private Thread _HidRxThread;
		private Boolean _HidRxRunning;
		private byte[] _RxBuff;

		private Boolean _Disposed;
		
		private DataStore _Data;
		private byte _OddByte;
		private Boolean _ByteLeft;

		public int SamplesTaken;
		
		private TimingDataStore _TimingData;

		#endregion

		#region Properties & methods

		public Int32 NextSample
		{
			get { return _Data.NextSample; }
		}

		/// <summary>
		/// Returns false when the store has flagged a reading error. The flag is cleared here, so
		/// each error is reported only once.
		/// </summary>
		public bool GetNextSample(out Int32 Sample)
		{
			Sample = 65535;

			Sample = _Data.NextSample;
			if (_Data.ReadingError)
			{
				_Data.ReadingError = false;
				return false;
			}
			return true;
		}

		public bool GetNextSamples(out Int32[] Samples)
		{
			Samples = new Int32[8];

			Samples = _Data.NextSamples;
			return true;
		}

		/// <summary>
		/// Buff must hold at least SampleSize bytes. Returns false with NumChars 0 when no timing
		/// sample is waiting.
		/// </summary>
		public Boolean GetTimingData(ref byte[] Buff, out uint NumChars)
		{
			byte[] RawSample = new Byte[_TimingData.SampleSize];

			NumChars = 0;
			lock (_TimingData)

			{
				if (_TimingData.GetSample(out RawSample) == false) return false;
			}

			//Transfer data into the required array
			for (Int32 i = 0;i < RawSample.Length;i++)
			{
				Buff[i] = RawSample[i];
			}
			NumChars = (uint)_TimingData.SampleSize;

			return true;
		}

		/// <summary>
		/// Read step in buffer slots: the ratio of sample to stream interval, times 8 slots per
		/// padded group. Example: 100 ms samples on a 25 ms stream gives 4 * 8 = 32.
		/// </summary>
		public void ChangeSampleInterval(TimeSpan NewSampleInterval)
		{
			double SampleInBytes;

			SampleInBytes = (double)NewSampleInterval.Ticks/(double)_StreamInterval.Ticks;
			_Data.BytesPerSample = (Int32)(SampleInBytes*8);
		}

		#endregion

		#region C'TORs & D'TORs

		public InterfaceEasySenseHidStream(InterfaceBase Parent)
		{
			_Parent = Parent;
			_VisionHid = new JalreNex.HID();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposal only drops references. It does not stop the receive thread or close the HID
		/// handle; StopStream or StopTiming does that.
		/// </summary>
		private void Dispose(Boolean Disposing)
		{
			if (_Disposed == false)
			{
				if (Disposing)
				{
					_Data.Destroy();
					_HidRxThread = null;
					_VisionHid = null;
				}
			}
			_Disposed = true;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// The parent must be closed before the HID device is detected and opened here. The receive
		/// thread starts only after the device acknowledges the start command.
		/// </summary>
		public bool SetupHidTimingStream()
		{
			// Holds 2000 records of 5 bytes: four data bytes plus a checksum byte.
			_TimingData = new TimingDataStore(2000, 5);

			_Parent.Close();

			if (!_VisionHid.DetectHid())
			{
				return false;
			}

			// A short timeout keeps each read in the receive loop brief; StopTiming sets it back
			// to 500.
			_VisionHid.HidRxTimeout = 100;

			if (!StartTiming())
			{
				_VisionHid.CloseHidHandle();
				return false;
			}

			GC.Collect();

			_HidRxThread = new Thread(HidTimingRxThreadProc);
			_HidRxThread.Priority = ThreadPriority.Highest;
			_HidRxThread.Start();

			return true;
		}

		public bool SetupHidLogStream(TimeSpan Interval)
		{
			DataStore StreamData = new DataStore(8192);
			_SampleInterval = Interval;
			_Parent.Close();

			if (!_VisionHid.DetectHid())
			{
				return false;
			}

			SetupStream();

			if (!StartStream())
			{
				_VisionHid.CloseHidHandle();
				return false;
			}

			_HidRxThread = new Thread(HidRxThreadProc);
			_HidRxThread.Priority = ThreadPriority.Normal;

			_HidRxThread.Start();

			return true;
		}

		/// <summary>
		/// Picks a stream interval from the sample interval (1 tick = 100 ns). Example: 10 ms
		/// (100000 ticks) uses 20 ms, ratio 0.5, giving 4 slots per read. 0.5 s or more streams
		/// every 100 ms with a fixed 8-slot step.
		/// </summary>
		private void SetupStream()
		{

			_Data.ClearData();

			_Data.BytesPerSample = 1; //default case

			// 300000 ticks (30 ms) is matched exactly, before the range tests, so it streams at 30
			// ms rather than 25 ms.
			if (_SampleInterval.Ticks == 300000) 
			{
				_StreamInterval = new TimeSpan(0,0,0,0,30);
			}
			else if (_SampleInterval.Ticks < 250000) 
			{
				_StreamInterval = new TimeSpan(0,0,0,0,20);
			} 
			else if (_SampleInterval.Ticks < 5000000)
			{
				_StreamInterval = new TimeSpan(0,0,0,0,25);
			} 
			else
			{
				_StreamInterval = new TimeSpan(0,0,0,0,100); 
				_Data.BytesPerSample = 8;
				return;
			}

			double SampleInBytes;

			SampleInBytes = (double)_SampleInterval.Ticks/(double)_StreamInterval.Ticks;
			_Data.BytesPerSample = (Int32)(SampleInBytes*8);
		}

		public bool SetupHidLogStreamManual(TimeSpan Interval)
		{
			DataStore StreamData = new DataStore(8192);
			_SampleInterval = Interval;
			_Parent.Close();

			if (!_VisionHid.DetectHid())
			{
				return false;
			}

			// Manual mode streams at the sample interval itself, so every read moves one padded
			// 8-slot group.
			_StreamInterval = _SampleInterval;
			_Data.BytesPerSample = 8;

			if (!StartStream())
			{
				_VisionHid.CloseHidHandle();
				return false;
			}

			_HidRxThread = new Thread(HidRxThreadProc);
			_HidRxThread.Priority = ThreadPriority.Highest;

			_HidRxThread.Start();

			return true;
		}

		private unsafe bool StartTiming()
		{
			byte[] b = new Byte[64];
			uint lenRx = 0;

			b[0] = 63;
			b[1] = 65;
			b[2] = 71;
			b[3] = 0x02;
			b[4] = 0x04;
			b[5] = 0x00;
			b[6] = 0x00;
			b[7] = 0x00;
			b[8] = 0x00;

			// Byte 8 is the byte-wrapped sum of bytes 1 to 7.
			for (int i = 1; i < 8; i++)
			{
				b[8] += b[i];
			}

			if (!_VisionHid.WriteOpReport(b, 9, 1))
			{
				return false;
			}
			fixed (byte* p = b)
			{
				_VisionHid.ReadIpReport(p, ref lenRx);
			}

			// The device must answer with exactly one byte of the expected value, or timing is not
			// started.
			if ((lenRx != 1) || (b[0] != 83))
			{
				return false;
			}

			return true;
		}

		private Boolean StartStream()
		{
			byte[] b = new Byte[64];
			long h = 0;

			b[0] = 63;
			b[1] = 65;
			b[2] = 87;
			b[3] = 0x0F;

			// Ticks divided by 10 give microseconds. At 1000 us or more the value is sent in ms
			// with flag 0x1000. At 1 s or more it is sent in s with flag 0x2000. Example: 20 ms
			// gives 20000 us, then 20 | 0x1000 = 0x1014, sent as 0x10 then 0x14.
			h = _StreamInterval.Ticks;

			h /= 10;

			if (h >= 1000)
			{
				if (h < 1000000)
				{
					h /= 1000;
					h |= 0x1000;
				}
				else
				{
					h /= 1000000;
					h |= 0x2000;
				}
			}
			b[4] = (byte)(h/256); //MSByte
			b[5] = (byte)(h%256); //LSByte

			b[6] = 0x00;
			b[7] = 0x00;

			if (!_VisionHid.WriteOpReport(b, 8, 0))
			{
				return false;
			}

			return true;
		}

		public bool StopTiming()
		{
			byte[] b = new byte[64];

			// The loop flag is cleared before the abort so the thread cannot start another pass
			// once it resumes.
			_HidRxRunning = false;
			_HidRxThread.Abort();

			b[0] = 63;
			b[1] = 67;

			// A failed write is returned, but the handle and the store are still released.
			bool bSent = _VisionHid.WriteOpReport(b, 2, 0);

			// The longer timeout is set before flushing and closing so that later users of the
			// handle get the normal wait.
			_VisionHid.HidRxTimeout = 500;
			_VisionHid.FlushBuffers();
			_VisionHid.CloseHidHandle();
			_TimingData.Destroy();

			return bSent;
		}

		public void StopStream()
		{
			//Stop streaming
			byte[] b = new byte[64];

			_HidRxRunning = false;
			_HidRxThread.Abort();

			b[0] = 83;
			b[1] = 84;
			b[2] = 79;
			b[3] = 80;

			_VisionHid.WriteOpReport(b, 4, 0);
			_VisionHid.FlushBuffers();
			_VisionHid.CloseHidHandle();
		}

		#endregion

		#region Private functions

		/// <summary>
		/// Each pass polls the device and stores only whole 5-byte records. Example: 12 bytes
		/// received store two records; the last 2 bytes are dropped.
		/// </summary>
		unsafe private void HidTimingRxThreadProc()
		{
			byte[] b = new Byte[64];
			uint lenRx = 0;
			int size, pos;

			_HidRxRunning = true;
			while (_HidRxRunning)
			{
				fixed (byte* p = b)
				{
					b[0] = 63;
					b[1] = 82;
					_VisionHid.WriteOpReport(b, 2, 0);
					_VisionHid.ReadIpReport(p, ref lenRx);
				}
				if (lenRx >= _TimingData.SampleSize)
				{
					size = (int)lenRx/_TimingData.SampleSize;
					lock (_TimingData)
					{
						for (pos = 0; pos < (size*_TimingData.SampleSize); pos += _TimingData.SampleSize)
						{
							_TimingData.AddSample(b[pos], b[pos + 1], b[pos + 2], b[pos + 3], b[pos + 4]);
						}
					}
				}
				else
				{
					// Sleeps briefly when nothing complete arrived, so an idle device does not
					// spin the thread.
					Thread.Sleep(1);
				}
			}
		}

		private void HidRxThreadProc()
		{
			_HidRxRunning = true;
			while (_HidRxRunning)
			{
				ReadHidRx(out _RxBuff);
				if (_VisionHid.ReportInOk)
				{
					FormatRxData();
				}
			}
		}

		private void ReadHidRx(out byte[] RxBuff)
		{
			_VisionHid.ReadIpReport(out RxBuff);
			while (!_VisionHid.ReadFinished)
			{
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Byte 1 is the count of data bytes and the data starts at byte 2, as low/high pairs. An
		/// odd count leaves one low byte, which is paired with the first byte of the next report as
		/// its high byte.
		/// </summary>
		private void FormatRxData()
		{
			int samples = _RxBuff[1];
			int startPos = 2;

			if (_ByteLeft)
			{
				_Data.AddSample(_RxBuff[startPos], _OddByte);
				SamplesTaken++;

				_ByteLeft = false;
				_OddByte = 0;
				startPos = 3;
				samples--;
			}

			int mod = samples%2;
			if (mod > 0) // odd number of samples
			{
				_ByteLeft = true;
				_OddByte = _RxBuff[startPos + samples - 1];
				samples--; //remove last byte			
			}

			for (int j = startPos; j < (startPos + samples); j += 2)
			{
				_Data.AddSample(_RxBuff[j + 1], _RxBuff[j]);
			}
		}

		#endregion

		#region Helper classes

		/// <summary>
		/// All fields are static, so every DataStore value shares a single buffer and set of
		/// indices.
		/// </summary>
		private struct DataStore
		{
			#region shared members

			private static Int32[] _Samples;
			private static Int32 _NextFree;
			private static Int32 _SampleNo;
			private static Int32 _NextSample;
			private static Int32 _BytesPerSample;
			private static Boolean _ReadingError;

			private static Int32 _SampleNow;
			private static Int32[] Samples;

			#endregion

			#region C'TORS & D'TORS

			public DataStore(Int32 StoreSize)
			{
				_Samples = new Int32[StoreSize];
				_NextFree = 0;
				_SampleNo = 0;
				_NextSample = 0;
				_BytesPerSample = 0;
				_ReadingError = false;

				_SampleNow = 0;
				Samples = new Int32[8];
			}

			public void Destroy()
			{
				_Samples = null;
			}

			#endregion

			#region properties & methods

			public Boolean ReadingError
			{
				get { return _ReadingError; }
				set { _ReadingError = value; }
			}

			public Int32 BytesPerSample
			{
				set { _BytesPerSample = value; }
			}

			/// <summary>
			/// Reads a slot and advances by BytesPerSample. The read index wraps only by
			/// subtracting the length, so the step must stay below the buffer size.
			/// </summary>
			public Int32 NextSample
			{
				get
				{
					if (_NextSample >= _Samples.Length)
						_NextSample -= _Samples.Length;

					Int32 Ptr = _NextSample;

					_NextSample += _BytesPerSample;

					return _Samples[Ptr];
				}
			}

			/// <summary>
			/// Copies 8 consecutive slots, which is one group of 4 samples plus 4 pad zeros. Slots
			/// past the end continue from the start of the buffer.
			/// </summary>
			public Int32[] NextSamples
			{
				get
				{
					if (_NextSample >= _Samples.Length)
						_NextSample -= _Samples.Length;

					for (int h = 0; h < 8; h++)
					{
						if (_NextSample + h >= _Samples.Length)
						{
							_SampleNow = _NextSample + h - _Samples.Length;
						}
						else
						{
							_SampleNow = _NextSample + h;
						}
						Samples[h] = _Samples[_SampleNow];
					}

					_NextSample += _BytesPerSample;

					return Samples;
				}
			}

			public void ClearData()
			{
				_NextFree = 0;
				_SampleNo = 0;
				_NextSample = 0;
				_BytesPerSample = 0;
				_ReadingError = false;
			}

			public void AddSample(byte HiByte, byte LoByte)
			{
				if (_NextFree >= _Samples.Length)
					_NextFree = 0;

				_Samples[_NextFree] = HiByte*256 + LoByte;
				_NextFree += 1;

				_SampleNo++;

				// Align buffer for multi-pt streams
				if (_SampleNo == 4)
				{
					PadSamples();
				}
			}

			public void AddSample(Int32 Sample)
			{
				if (_NextFree >= _Samples.Length)
					_NextFree = 0;

				_Samples[_NextFree] = Sample;
				_NextFree += 1;

				_SampleNo++;

				// Align buffer for multi-pt streams
				if (_SampleNo == 4)
				{
					PadSamples();
				}
			}

			private void PadSamples()
			{
				for (int j = 0; j < 4; j++)
				{
					if (_NextFree >= _Samples.Length) _NextFree = 0;

					_Samples[_NextFree] = 0;
					_NextFree += 1;
				}
				_SampleNo = 0;
			}

			#endregion
		}

		/// <summary>
		/// The buffer and indices are static and shared by all instances. A new instance resets
		/// them.
		/// </summary>
		public class TimingDataStore
		{
			#region shared members

			private static byte[] _RawSamples;
			private static Int32 _NextFree;
			private static Int32 _NextSample;

			private static Int32 _NofOfSamples;
			private static Int32 _SampleSize;

			#endregion

			#region constructor

			public TimingDataStore(Int32 NoOfSamples, Int32 SampleSize)
			{
				_NofOfSamples = NoOfSamples;
				_SampleSize = SampleSize;
				_NextFree = 0;
				_NextSample = 0;

				_RawSamples = new byte[_NofOfSamples*_SampleSize];
			}

			public void Destroy()
			{
				_RawSamples = null;
				ClearData();
			}

			#endregion

			#region properties and functions

			public Int32 SampleSize
			{
				get { return _SampleSize; }
			}

			public void AddSample(byte Byte1, byte Byte2, byte Byte3, byte Byte4, byte Cs)
			{
				if (_NextFree >= _RawSamples.Length)
					_NextFree = 0;

				_RawSamples[_NextFree] = Byte1;
				_RawSamples[_NextFree + 1] = Byte2;
				_RawSamples[_NextFree + 2] = Byte3;
				_RawSamples[_NextFree + 3] = Byte4;
				_RawSamples[_NextFree + 4] = Cs;

				_NextFree += _SampleSize;
			}

			/// <summary>
			/// When the read index reaches the end, it wraps and the sample at the start is read.
			/// </summary>
			public bool GetSample(out byte[] RawSample)
			{
				Int32 Offset;
				byte[] retSample = new byte[5];

				RawSample = retSample;

				if (_NextSample == _NextFree)
					return false;
				if (_NextSample >= _RawSamples.Length)
					_NextSample = 0;
				{
					for (Offset = 0; Offset < _SampleSize; Offset++)
					{
						RawSample[Offset] = _RawSamples[_NextSample + Offset];
					}
					_NextSample += _SampleSize;
				}

				return true;
			}

			/// <summary>
			/// Also zeros SampleSize, so SampleSize reads 0 after Destroy.
			/// </summary>
			public void ClearData()
			{
				_NextSample = 0;
				_NextFree = 0;
				_NofOfSamples = 0;
				_SampleSize = 0;
			}

			#endregion
		}

		#endregion
	}

	#endregion
}
