using System.Management;

namespace TeldaLio
{
	/// <Summary>
	/// Advertisement Event Class - When the Advertisement Event is raised in the BlueTooth Class, 
	/// it will create an Advertisement Event Class.  This will be passed to the the Event Handler 
	///	(Subroutine) within the Main Class.
	/// </Summary>
	internal class AdvertEventArgs
	{
		/// <summary>
		/// Both fields are set only by the constructor and have no setters, so the object is
		/// read-only once raised.
		/// </summary>
		private BluetoothPeripheral _Peripheral;
		private AdvertisementData _AdvertData;

		public BluetoothPeripheral Peripheral
		{
			get {return _Peripheral;}	
		}

		public AdvertisementData AdvertData
		{
			get {return _AdvertData;}	
		}

		/// <Summary>
		/// Advertisement Event Constructor - This will append two properties to 
		/// the Advertisement Event Class:  Peripheral and AdvertData.
		/// </Summary>
		/// <Param Name="Peripheral">The bluetooth 
		///	Peripheral that was found during the scan</Param>
		/// <Param Name="AdvertData">The advertisement data of the Peripheral</Param>
		public AdvertEventArgs(BluetoothPeripheral Peripheral, AdvertisementData AdvertData)
		{
			// Both references are stored exactly as passed, and null is not rejected.
			_Peripheral = Peripheral;
			_AdvertData = AdvertData;
		}
	}
}
