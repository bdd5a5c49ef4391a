/*
 * Holds what a scan knows about one nearby Bluetooth device: its signal strength, address, names
 * and advertised 128-bit service UUIDs. The constructor starts the text fields empty.
 * UpdateAdvertisementData overwrites only the fields the new data marks valid. LoggerIsValid needs
 * both a non-empty complete name and the MIRORIA service UUID. The alive counter is refilled by
 * ResetAliveCount and counted down by DecAliveCount.
 */
namespace TeldaLio
{
	internal class BluetoothPeripheral :BGBase
	{
		private int _RSSI;
		private byte[] _AddressBytes;
		private string _Address;
		private AddressType _TypeOfAddress;
		public const int MAX_ALIVE_COUNT = 8;
		private int _AliveCount;
		private string _ShortLocalName;
		private string _CompleteLocalName;
		private string _ManufacturerData;
		private string[] _UUIDS128Bit;
		private const string MIRORIA_SPP_OVER_BLE_SERVICE="66215992-CEBB-4E2A-912D-720154727A54";
		public int RSSI{
			get{
				return _RSSI;
			}
		}
		public byte[] AddressBytes{
			get{
				return _AddressBytes;
			}
		}
		public string Address{
			get{
				return _Address;
			}
		}
		public AddressType TypeOfAddress{
			get{
				return _TypeOfAddress;
			}
		}
		public string ShortLocalName{
			get{
				return _ShortLocalName;
			}
		}
		public string CompleteLocalName{
			get{
				return _CompleteLocalName;
			}
		}
		public string ManufacturerData{
			get{
				return _ManufacturerData;
			}
		}
		public string[] UUIDS128Bit{
			get{
				return _UUIDS128Bit;
			}
		}
		public bool LoggerIsValid{
			get{
				// A device that advertises the service but has not yet sent a complete name still
				// counts as invalid.
				if(_CompleteLocalName!="" && MIRORIAServiceDetected())
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		public int AliveCount{
			get{
				return _AliveCount;
			}
		}
	
		private bool MIRORIAServiceDetected()
		{
			foreach(string TempService in _UUIDS128Bit)
			{
				// Exact, case-sensitive string equality, so the same UUID written in lowercase
				// would not match.
				if(TempService==MIRORIA_SPP_OVER_BLE_SERVICE)
				{
					return true;
					
				}
			}
			return false;
		}
	

	
		public BluetoothPeripheral (byte RSSI,byte[] AddressBytes,string Address,AddressType TypeOfAddress,int AliveCount)
		{
			// The raw byte is read as a negative dBm value: 0xC4 (196) inverts to 59, and
			// (59+1)*-1 gives -60, which is 196-256.
			byte InvertedRSSI = (byte)~RSSI;
			_RSSI = (InvertedRSSI+1)*-1;
			_AddressBytes = AddressBytes;
			_Address = Address;
			_TypeOfAddress = TypeOfAddress;
			_ShortLocalName = "";
			_CompleteLocalName = "";
			_ManufacturerData = "";
			_UUIDS128Bit = new string[0];
			_AliveCount = AliveCount;
			
		}
		
		public void UpdateAdvertisementData(AdvertisementData NewData)
		{
			if(NewData.ShortLocalNameValid)
			{
				_ShortLocalName = NewData.ShortLocalName;
			}
			
			if(NewData.CompleteLocalNameValid)
			{
				_CompleteLocalName = NewData.CompleteLocalName;
			}
			
			if(NewData.UUIDS128BitValid)
			{
				// Replaces the whole UUID array rather than merging it with earlier data.
				_UUIDS128Bit = NewData.UUIDS128Bit;
			}
		}
		
		public void ResetAliveCount()
		{
			_AliveCount = MAX_ALIVE_COUNT;
		}
		public void DecAliveCount()
		{
			_AliveCount--;
			// Floors the count at zero, so repeated decrements on an expired device stay at 0.
			if(_AliveCount<0)
			{
				_AliveCount = 0;
			}
		}
	}
}
