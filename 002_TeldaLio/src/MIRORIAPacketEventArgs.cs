namespace TeldaLio
{
	/// <Summary>
	/// MIRORIA Packet Event Class - When the MIRORIA Packet Event is raised in the BlueTooth Class, 
	/// it will create a MIRORIA Packet Event Class.  This will be passed to the the Event Handler 
	///	(Subroutine) within the Main Class.
	/// </Summary>
	internal class MIRORIAPacketEventArgs
	{
		private byte[] _Data;

		public byte[] Data
		{
			get {return _Data;}	
		}
		
		/// <Summary>
		/// MIRORIA Packet Event Constructor - This will append one property to 
		/// the MIRORIA Packet Event Class:  Data.
		/// </Summary>
		/// <Param Name="Data">An array of bytes containing data from 
		///	an incoming MIRORIA packet</Param>
		public MIRORIAPacketEventArgs(byte[] Data)
		{
			// The array is kept by reference, not copied, so later changes by the sender or a
			// handler show through Data.
			_Data = Data;
		}
	}
}
