using System.Management;

namespace TeldaLio
{
	/// <Summary>
	/// Client Value Event Class - When the Client Value Event is raised in the BlueTooth Class, 
	/// it will create a Client Value Event Class.  This will be passed to the the Event Handler 
	///	(Subroutine) within the Main Class.
	/// </Summary>
	public class ClientValueEventArgs
	{
		/// <summary>
		/// ConnectionHandle is stored, but unlike the other values it has no property, so handlers
		/// cannot read it.
		/// </summary>
		private byte _ConnectionHandle;
		private ushort _AttributeHandle;
		private ushort _AttributeValueType;
		private byte[] _Payload;

		public ushort AttributeHandle
		{
			get {return _AttributeHandle;}	
		}
		
		public ushort AttributeValueType
		{
			get {return _AttributeValueType;}	
		}

		public byte[] Payload
		{
			get {return _Payload;}	
		}

		/// <Summary>
		/// Client Value Event Constructor - This will append four properties to 
		/// the Client Value Event Class:  ConnectionHandle, AttributeHandle,
		///	AttributeValueType, and Payload.
		/// </Summary>
		/// <Param Name="ConnectionHandle">The connection handle for the 
		///	active bluetooth connection</Param>
		/// <Param Name="AttributeHandle">The handle of the characteristic 
		///	in the bluetooth peripheral's GATT table</Param>
		/// <Param Name="AttributeValueType">Indicates the type of attribute 
		///	value that is being sent</Param>
		/// <Param Name="Payload">Variable sized array containing attribute 
		///	value payload</Param>
		public ClientValueEventArgs(byte ConnectionHandle, ushort AttributeHandle,
					ushort AttributeValueType, byte[] Payload)
		{
			_ConnectionHandle = ConnectionHandle;
			_AttributeHandle = AttributeHandle;
			_AttributeValueType = AttributeValueType;
			// The payload array is stored by reference, not copied, so sender and handlers share
			// the same bytes. It may be null or empty.
			_Payload = Payload;
		}
	}
}
