using System;
using System.Collections;


namespace TeldaLio
{
	class FakeLogger //Creates Object to Mimic a Logger
	{
		string _IPAddress;
		string _BTAddress;
		string _Name;
		int _ID;
		int _Version;
		
		byte[] _Details;
		
		/// <Summary>
		/// Returns a byte array Containing Stream of Object to Form MTU Config Packet
		/// </Summary>
		public byte[] DetailsByteStream 
		{
			get {return _Details;}
		}
		
		/// <Summary>
		// Constructor for Fake Logger Object without BT Address
		/// </Summary>
		public FakeLogger (string IPAddress, string Name, int ID, int Version)
		{
			_IPAddress = IPAddress;
			_Name = Name;
			_ID = ID;
			_Version = Version;
			
			ArrayList TempArray = new ArrayList();
			
			
			//We can use a fixed Header: "MIRORIA1\0" "0\0" because
			//all Logger responses begin with it.
			TempArray.Add((Byte)0x44); //Write MIRORIA1 to tell the client that this is
			TempArray.Add((Byte)0x48); //A response to a Lighting configuration change
			TempArray.Add((Byte)0x47);
			TempArray.Add((Byte)0x31);
			TempArray.Add((Byte)0x00); //NULL
			TempArray.Add((Byte)0x30); 
			TempArray.Add((Byte)0x00);//NULL
			
			//Write IP Address
			for (int i = 0; i < _IPAddress.Length; i++)
			{
				// Each character is cast to a byte, which keeps only its low 8 bits, so non-ASCII
				// characters lose information. A 0 character inside the string would end the field
				// early for the reader.
				TempArray.Add((Byte)_IPAddress[i]);
			}
			
			//Write NULL
			TempArray.Add((Byte)0x00);
			
			//Write Fake Lighting Logger Advertised Name
			for (int i = 0; i < _Name.Length; i++)
			{
				TempArray.Add((Byte)_Name[i]);
			}
			
			//Write NULL
			TempArray.Add((Byte)0x00);
			
			//Write ID
			TempArray.Add((Byte)_ID);
			
			//Write Version
			TempArray.Add((Byte)_Version);
			
			_Details = new byte[TempArray.Count];
			TempArray.CopyTo(_Details);
		}
		

		/// <Summary>
		// Constructor for Fake Logger Object with BT Address
		/// </Summary>
		public FakeLogger (string IPAddress, string BTAddress, string Name, int ID, int Version)
		{
			_IPAddress = IPAddress;
			// BTAddress is stored but not written into the byte stream, so this constructor
			// produces the same bytes as the other one.
			_BTAddress = BTAddress;
			_Name = Name;
			_ID = ID;
			_Version = Version;
			
			ArrayList TempArray = new ArrayList();
			
			
			//We can use a fixed Header: "MIRORIA1\0" "0\0" because
			//all Logger responses begin with it.
			TempArray.Add((Byte)0x44); //Write MIRORIA1 to tell the client that this is
			TempArray.Add((Byte)0x48); //A response to a Lighting configuration change
			TempArray.Add((Byte)0x47);
			TempArray.Add((Byte)0x31);
			TempArray.Add((Byte)0x00); //NULL
			TempArray.Add((Byte)0x30); 
			TempArray.Add((Byte)0x00);//NULL
			
			//Write IP Address
			for (int i = 0; i < _IPAddress.Length; i++)
			{
				TempArray.Add((Byte)_IPAddress[i]);
			}
			
			//Write NULL
			TempArray.Add((Byte)0x00);
			
			//Write Fake Lighting Logger Advertised Name
			for (int i = 0; i < _Name.Length; i++)
			{
				TempArray.Add((Byte)_Name[i]);
			}
			
			//Write NULL
			TempArray.Add((Byte)0x00);
			
			//Write ID
			TempArray.Add((Byte)_ID);
			
			//Write Version
			TempArray.Add((Byte)_Version);
			
			_Details = new byte[TempArray.Count];
			TempArray.CopyTo(_Details);
		}
	}
}
