namespace TeldaLio
{
	/// <Summary>
	/// Client Info Event Class - When the Client Info Event is raised in the BlueTooth Class, 
	/// it will create a Client Info Event Class.  This will be passed to the the Event Handler 
	///	(Subroutine) within the Main Class.
	/// </Summary>
	public class ClientInfoEventArgs
	{
		/// <summary>
		/// All three values are exposed read-only. They are set only by the constructor, so the
		/// event data cannot change while handlers run.
		/// </summary>
		private byte _ConnectionHandle;
		private ushort _CharacteristicHandle;
		private string _UUID;
		
		public byte ConnectionHandle
		{
			get { return _ConnectionHandle; }	
		}

		public ushort CharacteristicHandle
		{
			get { return _CharacteristicHandle; }	
		}

		public string UUID
		{
			get { return _UUID; }	
		}

		/// <Summary>
		/// Client Info Event Constructor - This will append three properties to 
		/// the Client Info Event Class:  ConnectionHandle, CharacteristicHandle,
		///	UUID.
		/// </Summary>
		/// <Param Name="ConnectionHandle">The connection handle for the 
		///	active bluetooth connection</Param>
		/// <Param Name="CharacteristicHandle">The handle of the characteristic 
		///	in the bluetooth peripheral's GATT table</Param>
		/// <Param Name="UUID">Indicates the Universal Unique Identifier of the 
		///	characteristic</Param>
		public ClientInfoEventArgs(byte ConnectionHandle, ushort CharacteristicHandle,
					string UUID)
		{
			_ConnectionHandle = ConnectionHandle;
			_CharacteristicHandle = CharacteristicHandle;
			// The UUID is stored as given, with no validation.
			_UUID = UUID;
		}
	}
}
