using System.Management;

namespace TeldaLio
{
	/// <Summary>
	/// Service Event Class - When the Service Event is raised in the BlueTooth Class, 
	/// it will create a Service Event Class.  This will be passed to the the Event Handler 
	///	(Subroutine) within the Main Class.
	/// </Summary>
	internal class ServiceEventArgs
	{
		/// <summary>
		/// ConnectionHandle is stored, but no property exposes it, so handlers cannot read it.
		/// </summary>
		private byte _ConnectionHandle;
		private ushort _StartHandle;
		private ushort _EndHandle;
		private string _ServiceUUID;

		public string ServiceUUID
		{
			get {return _ServiceUUID;}	
		}
		
		/// <summary>
		/// StartHandle and EndHandle are the inclusive bounds of the service's attribute handles.
		/// Neither the order nor the range is checked here.
		/// </summary>
		public ushort StartHandle
		{
			get {return _StartHandle;}	
		}

		public ushort EndHandle
		{
			get {return _EndHandle;}	
		}

		/// <Summary>
		/// Service Event Constructor - This will append four properties to 
		/// the Service Event Class:  ConnectionHandle, StartHandle, EndHandle, 
		///	and ServiceUUID.
		/// </Summary>
		/// <Param Name="ConnectionHandle">The connection handle for the active 
		///	bluetooth connection</Param>
		/// <Param Name="StartHandle">The starting BLE attribute handle for the 
		///	service</Param>
		/// <Param Name="EndHandle">The ending BLE attribute handle for the service
		///	</Param>
		/// <Param Name="ServiceUUID">The ID of the service</Param>
		public ServiceEventArgs(byte ConnectionHandle, ushort StartHandle, 
					ushort EndHandle, string ServiceUUID)
		{
			_ConnectionHandle = ConnectionHandle;
			_StartHandle = StartHandle;
			_EndHandle = EndHandle;
			// The UUID string is stored as given, with no check of its format and no null check.
			_ServiceUUID = ServiceUUID;
		}
	}
}
