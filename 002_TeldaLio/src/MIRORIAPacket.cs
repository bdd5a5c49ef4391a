using System;

namespace TeldaLio
{
	/// <Summary>
	/// MIRORIA Fragment - This class serves as a holding place for the 
	/// fragments that have been sent/received.	
	/// </Summary>
	internal class MIRORIAFragment
	{
		private const int LAST_FRAGMENT_FLAG = 0x80;
		private const int LAST_FRAGMENT_MASK = 0x7F;
		private const int FRAGMENT_HEADER_LENGTH = 2;

		byte[] _RawBytes;
		int _FragmentNumber;
		int _PacketID;
		byte[] _Payload;
		bool _LastFragment;
		bool _FragmentValid;

		/// <Summary>
		/// The raw byte string corresponding with the MIRORIA fragment
		/// </Summary>
		public byte[] RawBytes
		{
			get { return _RawBytes; }
		}

		/// <Summary>
		/// The index of the Fragment (0-127)
		/// </Summary>
		public int FragmentNumber
		{
			get { return _FragmentNumber; }	
		}

		/// <Summary>
		/// MIRORIA Packet Identifer (0-255)
		/// </Summary>
		public int PacketID
		{
			get { return _PacketID; }	
		}

		/// <Summary>
		/// MIRORIA Fragment Payload (0-18 Bytes)
		/// </Summary>
		public byte[] Payload
		{
			get { return _Payload; }	
		}

		/// <Summary>
		/// Last Fragment Flag in MIRORIA Packet
		/// </Summary>
		public bool LastFragment
		{
			get { return _LastFragment; }	
		}

		/// <Summary>
		/// True if Fragment is Completed Correctly
		/// </Summary>
		public bool FragmentValid
		{
			get { return _FragmentValid; }	
		}

		/// <Summary>
		/// Constructor for the MIRORIA Fragment Class
		/// </Summary>
		public MIRORIAFragment()
		{
			_RawBytes = null;
			_FragmentNumber = -1;
			_PacketID = -1;
			_Payload = null;
			_LastFragment = false;
			_FragmentValid = false;
		}

		/// <Summary>
		/// Parses the fragment from a gigen string of bytes
		/// </Summary>
		/// <Param Name="Bytes">Raw byte data of the incoming fragment</Param>
		public void ParseFragment(byte[] Bytes)
		{
			// A too-short input returns early and leaves the other fields from any earlier parse
			// unchanged.
			if(Bytes.Length < FRAGMENT_HEADER_LENGTH)
			{
				_FragmentValid = false;
				return;
			}

			_RawBytes = Bytes;
			_PacketID = Bytes[0];
			// The low seven bits of byte 1 hold the fragment number and the high bit holds the
			// last-fragment flag. For example, 0x83 gives fragment 3, marked last.
			_FragmentNumber = Bytes[1] & LAST_FRAGMENT_MASK;
			if((Bytes[1] & LAST_FRAGMENT_FLAG) == LAST_FRAGMENT_FLAG)
			{
				_LastFragment = true;
			}

			// A header-only input produces an empty payload and still counts as valid.
			_Payload = new byte[Bytes.Length - FRAGMENT_HEADER_LENGTH];
			Array.Copy(Bytes,FRAGMENT_HEADER_LENGTH, _Payload, 0, _Payload.Length);
			_FragmentValid = true;
		}

		/// <Summary>
		/// Encodes the fragment from a given string of bytes to be
		/// sent
		/// </Summary>
		/// <Param Name="Bytes">Raw byte data to be sent</Param>
		/// <Param Name="FragmentNumber">Index of the fragment (0-127)</Param>
		/// <Param Name="PacketID">ID of the packet (0-255)</Param>
		/// <Param Name="LastFragment">True if the fragment is the
		/// last fragment in the packet</Param>
		public void EncodeFragment(byte[] Bytes, int FragmentNumber, 
										int PacketID, bool LastFragment)
		{
			_Payload = Bytes;
			_FragmentNumber = FragmentNumber;
			_PacketID = PacketID;
			_LastFragment = LastFragment;
			
			_RawBytes = new byte[FRAGMENT_HEADER_LENGTH + _Payload.Length];
			_RawBytes[0] = (byte)_PacketID;
			// The cast keeps only the low 8 bits. A number above 127 would set the last-fragment
			// flag bit, so callers must stay within 0-127.
			_RawBytes[1] = (byte)_FragmentNumber;
			if(_LastFragment)
			{
				_RawBytes[1] |= LAST_FRAGMENT_FLAG;
			}
			
			Array.Copy(_Payload, 0, _RawBytes, FRAGMENT_HEADER_LENGTH, _Payload.Length);
			_FragmentValid = true;
		}
	}

	/// <Summary>
	/// MIRORIA Packet - This class represents a complete MIRORIA Packet
	/// and contains any functions associated with manipulation
	/// </Summary>
	internal class MIRORIAPacket
	{
		private const int FRAGMENT_HEADER_LENGTH = 2;
		private const int MAX_FRAGMENT_PAYLOAD = 18;
		private const int MAX_FRAGMENT_NUMBER = 127;

		bool _FullPacket;
		int _LastFragmentNumber;
		MIRORIAFragment[] _Fragments;
		int _PacketID;
		byte[] _Payload;
		int _PayloadLength;

		/// <Summary>
		/// True if the Packet has received all of its fragments
		/// </Summary>
		public bool FullPacket
		{
			get { return _FullPacket; }	
		}

		/// <Summary>
		/// MIRORIA Fragments for the MIRORIA packet
		/// </Summary>
		public MIRORIAFragment[] Fragments
		{
			get { return _Fragments; }	
		}

		/// <Summary>
		/// MIRORIA Packet Identifer (0-255)
		/// </Summary>
		public int PacketID
		{
			get { return _PacketID; }	
		}

		/// <Summary>
		/// Packet Payload
		/// </Summary>
		public byte[] Payload
		{
			get { return _Payload; }	
		}

		/// <Summary>
		/// The length of the full packet payload
		/// </Summary>
		public int PayloadLength
		{
			get { return _PayloadLength; }
		}

		/// <Summary>
		/// MIRORIA Packet Constructor
		/// </Summary>
		public MIRORIAPacket()
		{
			_FullPacket = false;
			_LastFragmentNumber = -1;
			_Fragments = new MIRORIAFragment[0];
			_PacketID = -1;
			_Payload = null;
			_PayloadLength = 0;
		}

		/// <Summary>
		/// Parses the fragment and adds it to the packet
		/// </Summary>
		/// <Param Name="Fragment">Next incoming fragment to be added</Param>
		/// <Returns>True if the Fragment is added correctly</Returns>
		public bool AddFragment(MIRORIAFragment Fragment)
		{
			//Check Fragment Index - Must be sequential
			if(_LastFragmentNumber + 1 != Fragment.FragmentNumber)
			{
				return false;
			}
			_LastFragmentNumber = Fragment.FragmentNumber;
			// After fragment 127 the counter is set to -1, so the next fragment expected is 0.
			if(_LastFragmentNumber == MAX_FRAGMENT_NUMBER)
			{
				_LastFragmentNumber = -1;
			}

			//Add Fragment to list
			Array.Resize(ref _Fragments, _Fragments.Length + 1);
			_Fragments[_Fragments.Length-1] = Fragment;
			// Fragment.Payload must not be null, so only fragments that parsed successfully should
			// be added.
			_PayloadLength += Fragment.Payload.Length;
			// The packet ID is taken from the latest fragment and is not compared with the IDs of
			// earlier fragments.
			_PacketID = Fragment.PacketID;
			
			//Build complete payload
			if(Fragment.LastFragment)
			{
				// The payload is rebuilt by joining the fragment payloads in the order they
				// arrived.
				_Payload = new byte[_PayloadLength];
				int Index = 0;
				foreach(MIRORIAFragment F in _Fragments)
				{
					Array.Copy(F.Payload, 0, _Payload, Index, F.Payload.Length);
					Index += F.Payload.Length;
				}
				_FullPacket = true;
			}
			return true;
		}

		/// <Summary>
		/// Formats the complete packet into fragments and str
		/// </Summary>
		/// <Param Name="Payload">Array of bytes with data to be sent</Param>
		/// <Param Name="PacketID">Index of the packet (0-255)</Param>
		public void FormatForTransfer(byte[] Payload, int PacketID)
		{
			_PacketID = PacketID;
			_Payload = Payload;
			_PayloadLength = _Payload.Length;
			
			SplitPayloadIntoFragments();
		}

		/// <Summary>
		/// Encodes the payload into fragments
		/// </Summary>
		private void SplitPayloadIntoFragments()
		{
			// Example: a 40-byte payload becomes fragments of 18, 18 and 4 bytes, numbered 0, 1
			// and 2, with only the third marked last. An empty payload produces no fragments, but
			// FullPacket is still set.
			int PayloadIndex = 0;
			int PayloadSize = 0;
			int Remainder = _PayloadLength;
			bool LastFragment = false;

			while(Remainder > 0)
			{
				byte[] FragmentPayload;
				if(Remainder >= MAX_FRAGMENT_PAYLOAD)
				{
					PayloadSize = MAX_FRAGMENT_PAYLOAD;
					FragmentPayload = new byte[PayloadSize];
					Array.Copy(_Payload, PayloadIndex, FragmentPayload,0 , PayloadSize);
				}
				else
				{
					PayloadSize = Remainder;
					FragmentPayload = new byte[PayloadSize];
					Array.Copy(_Payload, PayloadIndex, FragmentPayload,0 , PayloadSize);
				}
				PayloadIndex += PayloadSize;
				Remainder -= PayloadSize;
				// Numbering continues from _LastFragmentNumber, which starts at -1, so a new
				// packet begins at 0. After 127 the number wraps to 0.
				_LastFragmentNumber++;
				if(_LastFragmentNumber > MAX_FRAGMENT_NUMBER)
				{
					_LastFragmentNumber = 0;
				}
				
				if(Remainder == 0)
				{
					LastFragment = true;
				}
				
				MIRORIAFragment F = new MIRORIAFragment();
				F.EncodeFragment(FragmentPayload, _LastFragmentNumber, _PacketID, LastFragment);
				ResizeFragmentArray(ref _Fragments, _Fragments.Length + 1);
				_Fragments[_Fragments.Length-1] = F;
			}
			_FullPacket = true;
		}

		/// <Summary>
		/// Resizes the array while preserving the entries in the array
		/// </Summary>
		/// <Param Name="Array">Array of MIRORIA Fragments</Param>
		/// <Param Name="NewSize">Size of the new array</Param>
		static void ResizeFragmentArray(ref MIRORIAFragment[] Array , int NewSize)
		{
			// The new array uses the element type of the old one, and the existing entries are
			// copied into it in order.
			Array newArray = System.Array.CreateInstance(Array.GetType().GetElementType(), NewSize);
			int NumElementsToCopy = Math.Min(Array.Length, NewSize);

			if (NumElementsToCopy > 0)
			{
				System.Array.Copy(Array, newArray, NumElementsToCopy);
			}  
        
			Array = (MIRORIAFragment[])newArray; 
		}
	}
}
