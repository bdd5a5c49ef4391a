using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.Security.Cryptography;
using JalreNex;


namespace CalroVan
{
	/// <summary>
	///	All interfaces are handled through this interface handling class
	/// </summary>
	public class InterfaceHandler
	{
		public enum InterfaceTypes {EasySense, FlashLogger, SenseAndControl, ExampleData};
		public enum ConnectionType {Local, Network};
		public enum PortType {ComPort, USBPort, Flash, Network};
		public enum ShowDialogue {ShowAlways, ShowIfProblem};

		// An array of MOSAIC strings used for interface names
		private string[] m_astrPossibleInterfaceMSLU = new string[] {"I_IH_ESENSE", "I_IH_FLASH", "I_IH_SAC", "I_IH_EXAMPLE"};
		// array holding the possible port options for each interface
		private DialogInterface.PortOptions[] m_anPossibleInterfaceOptions = new DialogInterface.PortOptions[] 
		{DialogInterface.PortOptions.ShowComPort |
			 DialogInterface.PortOptions.ShowUSBPort,
			 DialogInterface.PortOptions.NoPort,
			 DialogInterface.PortOptions.ShowComPort,
			 DialogInterface.PortOptions.NoPort
		 };
		// Modifier
		private string			m_strMod                   = "";

		private ConnectionType	m_nConnection;					// Local or Network
		private InterfaceTypes	[]m_anDesiredInterfaces;		// The interface this program expects
		private InterfaceTypes	m_nRegCopyInterface;			// The interface used last
		private string			m_strRegCopyComPort;			// The com port number used last
		private PortType		m_nRegCopyPortType;				// The port type used last
		private bool			m_bShowIFAtStart;				// If the IF should be displayed
		private bool			m_bShowDialogue;
		private bool			m_bShareLocalLogger;			// Local logger wants to be shared over a network (eg. for remote control)
		private string			m_strLocalShareName;			// Name used when local logger sharing
		private string			m_strAppStartupPath;



		/// <summary>
		/// shows the select interface dialog
		/// </summary>
		/// <returns>DialogResult of dialog box</returns>
		public DialogResult SelectInterface(ShowDialogue eSD)
		{
			// Return result 
			DialogResult tempResult = DialogResult.OK;

			// temp holder of available com ports
			ArrayList comPortList = new ArrayList(32);

			// get the list of com ports
			// First get list of available com ports

			// Get the device information for the ports
			IntPtr hdi = Win32.SetupDiGetClassDevs(ref Win32.GUID_DEVCLASS_PORT, // port device class
				IntPtr.Zero, // no search enumerator
				IntPtr.Zero, // no parent hwnd
				2);	// DIGCF_PRESENT

			// setup device info stuctures
			Win32.SP_DEVINFO_DATA devInfo = new Win32.SP_DEVINFO_DATA();
			devInfo.cbSize = Marshal.SizeOf(typeof(Win32.SP_DEVINFO_DATA));

			StringBuilder sb = new StringBuilder(256);
			int deviceNumber = 0;

			IntPtr hDeviceRegistryKey; 
			uint type;
			int size;
			string s;
		
			while (Win32.SetupDiEnumDeviceInfo(hdi, deviceNumber++, ref devInfo)) 
			{
				// open devices registry key 
				hDeviceRegistryKey = Win32.SetupDiOpenDevRegKey(hdi, ref devInfo, 
					1,                   // global
					0, 
					1,    	// DIREG_DEV
					1			// KEY_QUERY_VALUE
					);

				// SetupDiOpenDevRegKey signals failure with INVALID_HANDLE_VALUE (-1). Such a
				// device is skipped, and the key is never closed because none was opened.
				if (hDeviceRegistryKey == new IntPtr(-1))
					continue; 

				// get PortName value in registry. contains a \Device\Serialx value		
				type = 0;
				// Reset on every pass, because RegQueryValueEx overwrites size with the length it
				// wrote. Without the reset, a short name would shrink the buffer for the next
				// device.
				size = 256;
				if (Win32.RegQueryValueEx(hDeviceRegistryKey,
					"PortName",
					0,
					ref type,
					sb, 
					ref size) != 0) 
				{
					// this key doesnt have any value for PortName, close it and move on
					Win32.RegCloseKey(hDeviceRegistryKey);
				}
				else 
				{
					// we got the key                      
					Win32.RegCloseKey(hDeviceRegistryKey);

					s = sb.ToString();

					// Only names starting with "COM" are listed, so other devices in the port
					// class, such as printer ports, are left out.
					if (s.StartsWith("COM"))
					{
						// We have a com port that we can talk to
						ComPortHolder comPort = new ComPortHolder();
						// Device name is \\.\\COMX 
						comPort.DeviceName = @"\\.\" + s;

						// Get the Friendly Name from the registry to show the user
						int iGenType = 0;
						int reg_size = 0;
						if (!Win32.SetupDiGetDeviceRegistryProperty(hdi, 
							ref devInfo,

							12, // SPDRP_FRIENDLYNAME
							ref iGenType,//    PDWORD ,
							sb, //output buffer
							256, //DWORD  input size of output buffer ...
							ref reg_size))//    PDWORD 
						{
							// empty if not found
							sb.Length = 0;
						}
						s = sb.ToString();
   
						// Get the friendly name
						comPort.FriendlyName = sb.ToString();
						// FriendlyName may be empty when the property lookup fails. The port is
						// still listed.
						comPortList.Add(comPort);
					}
				}
			}

			Win32.SetupDiDestroyDeviceInfoList(hdi);

			// If no ports found then add COM1
			if (comPortList.Count == 0)
			{	
				// With no ports present the list is never empty: a single COM1 entry is offered,
				// so the index lookups below always have an item 0.
				ComPortHolder comPort = new ComPortHolder();
				comPort.FriendlyName = "(COM1)";
				comPort.DeviceName = @"\\.\COM1";
				comPortList.Add(comPort);
			}

			// Sort list alphabetically
			comPortList.Sort();
			
			// Work out index of last used com port
			int nComPortIdx = 0;
			// This must run after Sort. The dialog is filled from the same sorted list, so this
			// index and ComPortSelection both refer to sorted positions.
			foreach (ComPortHolder c in comPortList)
			{
				if (m_strRegCopyComPort == c.DeviceName)
					break;
				nComPortIdx++;
			}
			
			// If we didnt find the com port
			if (nComPortIdx >= comPortList.Count)
			{
				// The stored port is absent (or never stored, giving ""). The dialog is forced and
				// the first sorted port is preselected.
				m_bShowDialogue = true;
				nComPortIdx = 0;
			}

			// Ensure port type is consistent with the interface
			int nPossOpt = (int) m_anPossibleInterfaceOptions[(int) m_nRegCopyInterface];
			// The stored interface's option mask decides whether USB is allowed. For example,
			// SenseAndControl has ShowComPort only, so a stored USBPort is corrected to ComPort.
			if ((nPossOpt & (int) DialogInterface.PortOptions.ShowUSBPort) == 0 && m_nRegCopyPortType == PortType.USBPort)
			{
				// We cannot have a USB port with this interface, change to com
				m_bShowDialogue = true;
				m_nRegCopyPortType = PortType.ComPort;
			}

			// Should we show dialogue
			if (eSD == ShowDialogue.ShowAlways || m_bShowDialogue)
			{
				// create instance of the dialog that gets the comm port, interface & con type
				DialogInterface diaInterface = new DialogInterface();

				// Add the selections for the interface
				foreach (InterfaceTypes ifType in m_anDesiredInterfaces)
				{
					// Entries are added in m_anDesiredInterfaces order. InterfaceSelection is
					// therefore an index into that array, both when set and when read back.
					diaInterface.AddInterfaceList(MT.LU(m_astrPossibleInterfaceMSLU[(int) ifType]), m_anPossibleInterfaceOptions[(int) ifType]);
				}

				

				// Set the interface index
				diaInterface.InterfaceSelection = Array.IndexOf(m_anDesiredInterfaces, m_nRegCopyInterface);
			
				//add available com ports to combo box
				foreach (ComPortHolder c in comPortList)
				{
					diaInterface.AddComPortList(c.FriendlyName);
				}

				// Set the comm port index
				diaInterface.ComPortSelection = nComPortIdx;

				// set port type
				if (m_nRegCopyPortType == PortType.ComPort)
				{
					// 0 means com port and any other value means USB. The same mapping is used
					// when reading the selection back.
					diaInterface.PortSelection = 0;   
				} 
				else
				{ 
					diaInterface.PortSelection = 1;
				}

				diaInterface.bShowIFAtStartup = m_bShowIFAtStart;
			
				// Sharing a local logger?
				diaInterface.bShareLocalLogger = m_bShareLocalLogger;
				diaInterface.strLocalShareName = m_strLocalShareName;

				// set connection type - local or remote
				if (m_nConnection == ConnectionType.Network) 
				{
					diaInterface.bNetworkConnection = true;
				} 
				else 
				{
					diaInterface.bNetworkConnection = false;
				}

				// shows interface type & com port
				tempResult = diaInterface.ShowDialog();

				// When the dialog was forced, the selections are stored even if the user
				// cancelled, so the corrected defaults are saved. The caller still receives the
				// cancel result.
				if (tempResult == DialogResult.OK || m_bShowDialogue)
				{
					// Get the interface selected
					m_nRegCopyInterface = m_anDesiredInterfaces[diaInterface.InterfaceSelection];
					AppDataStore.Set("Interface" + m_strMod, m_nRegCopyInterface.ToString());

					// get the com port selected
					ComPortHolder c = (ComPortHolder) comPortList[diaInterface.ComPortSelection];
	  
					m_strRegCopyComPort = c.DeviceName;

					AppDataStore.Set("ComPort" + m_strMod, m_strRegCopyComPort);

					// get port type selected
					if (diaInterface.PortSelection == 0)
					{
						m_nRegCopyPortType = PortType.ComPort;   
					} 
					else
					{ 
						m_nRegCopyPortType = PortType.USBPort;
					}

					AppDataStore.Set("PortType" + m_strMod, m_nRegCopyPortType.ToString());

					// get show interface at startup
					string strTempStore;
					if (!diaInterface.bShowIFAtStartup)
					{
						strTempStore = "No";
						m_bShowIFAtStart = false;
					}
					else
					{
						strTempStore = "Yes";
						m_bShowIFAtStart = true;
					}

					AppDataStore.Set("ShowIFAtStart" + m_strMod, strTempStore);

					// Local Logger sharing?
					m_bShareLocalLogger = diaInterface.bShareLocalLogger;
					m_strLocalShareName = diaInterface.strLocalShareName;

					// get connection type - local or remote
					if (diaInterface.bNetworkConnection) 
					{
						m_nConnection = ConnectionType.Network;
					} 
					else 
					{
						m_nConnection = ConnectionType.Local;
					}

					strTempStore = m_nConnection.ToString();

					AppDataStore.Set("Connection" + m_strMod, strTempStore);
				}
			}
			
			return tempResult;

		}

		/// <summary>
		/// Creates the interface selected in the settings
		/// </summary>
		/// <returns>The new interface, or null if the interface type is unknown</returns>
		public InterfaceBase NewInterface()
		{
			// Interface to return
			InterfaceBase theIF;

			// get port type from dialog
			PortType enumPort;
				
			// Work out the port type - the dialogue only supports Com or USB, we need Flash or Network too
			if (m_nRegCopyPortType == PortType.ComPort) 
			{
				// Only ComPort stays as it is. A stored Flash, Network or USBPort value is passed
				// on as USBPort, and Flash and Network are chosen below by interface and
				// connection instead.
				enumPort = PortType.ComPort;
			} 
			else 
			{
				enumPort = PortType.USBPort;
			}

			if (m_nConnection == ConnectionType.Local)
			{
				if (m_nRegCopyInterface == InterfaceTypes.EasySense)
				{
					theIF = new InterfaceEasySense(m_strRegCopyComPort,
						enumPort,
						false,
						m_bShareLocalLogger,
						m_strLocalShareName);
				}
				else if (m_nRegCopyInterface == InterfaceTypes.FlashLogger)
				{
					// The flash logger uses the EasySense class with PortType.Flash, ignoring the
					// chosen com or USB port type.
					theIF = new InterfaceEasySense(m_strRegCopyComPort,
						PortType.Flash,
						false,
						m_bShareLocalLogger,
						m_strLocalShareName);

				}
				else if (m_nRegCopyInterface == InterfaceTypes.SenseAndControl)
				{
					theIF = new InterfaceSenseAndControl(m_strRegCopyComPort,
						m_strAppStartupPath,
						m_bShareLocalLogger,
						m_strLocalShareName);
				}
				else if (m_nRegCopyInterface == InterfaceTypes.ExampleData)
				{	
					theIF = new InterfaceExampleData(m_bShareLocalLogger, m_strLocalShareName);
				}
				else
				{
					theIF = null;
				}
			}
			else
			{
				// A network connection always builds an EasySense interface with no port name. The
				// selected interface type and port are ignored.
				theIF = new InterfaceEasySense("",
					PortType.Network,
					true,
					m_bShareLocalLogger,
					m_strLocalShareName);
			}
			return theIF;
		}


		/// <summary>
		/// Constructor - create an interface handler to handle our interfaces
		/// </summary>
		/// <param name="strModifier">A string to make registry settings more unique</param>
		/// <param name="strAppStartupPath">Where the App was started</param>
		/// <param name="anDesiredInterfaces">An array of wanted interfaces</param>
		public InterfaceHandler(	string 			strModifier,
			string 			strAppStartupPath,
			InterfaceTypes[]anDesiredInterfaces
			)
		{
			// At least one interface is required. The fallback below uses element 0.
			if (anDesiredInterfaces.Length == 0)
				throw new Exception("Programming Error. No interfaces specified");

			m_strAppStartupPath = strAppStartupPath;
			m_anDesiredInterfaces = anDesiredInterfaces;
			m_strMod = strModifier;
			m_bShowDialogue = false;

			// Read the values stored in the AppDataStore
			// the interface type - saved as string so need to convert
			string strTempCopy = AppDataStore.Get("Interface" + m_strMod);
			try
			{
				// A missing value (null) makes Enum.Parse throw ArgumentNullException, which
				// derives from ArgumentException and is caught here. A value that parses but is
				// not in the desired list is routed to the same fallback.
				m_nRegCopyInterface = (InterfaceTypes) Enum.Parse(typeof(InterfaceTypes), strTempCopy, true);
				if (Array.IndexOf(m_anDesiredInterfaces, m_nRegCopyInterface) < 0)
					throw new ArgumentException();
			} 
			catch (ArgumentException) 
			{
				// Make the first interface the default
				m_nRegCopyInterface = m_anDesiredInterfaces[0];
				// Any fallback forces the dialog on the next SelectInterface, so the user confirms
				// the default.
				m_bShowDialogue = true;
			} 
    
			// the com port 
			m_strRegCopyComPort = AppDataStore.Get("ComPort"  + m_strMod);
			// A "" port never matches a listed device, so SelectInterface will also force the
			// dialog.
			if (m_strRegCopyComPort == null) 
			{
				m_strRegCopyComPort = "";
				m_bShowDialogue = true;
			}

			// the port type
			strTempCopy = AppDataStore.Get("PortType" + m_strMod);
			try 
			{
				// The port type is not checked against the interface here. SelectInterface
				// corrects a USB type for interfaces without USB.
				m_nRegCopyPortType = (PortType) Enum.Parse(typeof(PortType), strTempCopy, true);
			} 
			catch (ArgumentException) 
			{
				m_nRegCopyPortType = PortType.USBPort;
				m_bShowDialogue = true;
			} 
    
			// flag controling whether the dialog displays at startup or not
			m_bShowIFAtStart = false;
			strTempCopy = AppDataStore.Get("ShowIFAtStart" + m_strMod);
			// "Yes" in any letter case makes the dialog appear on every start, through
			// m_bShowDialogue.
			if (strTempCopy!=null && string.Compare(strTempCopy, "Yes", true) ==0)
			{
				m_bShowIFAtStart = true;
				m_bShowDialogue = true;
			}
			m_bShareLocalLogger = false;
			m_strLocalShareName = "";

			// the type of connection (local or network)
			strTempCopy = AppDataStore.Get("Connection" + m_strMod);
			try 
			{
				m_nConnection = (ConnectionType) Enum.Parse(typeof(ConnectionType), strTempCopy, true);
			} 
			catch (ArgumentException) 
			{
				m_nConnection = ConnectionType.Local;
				m_bShowDialogue = true;
			} 

		}
	}

	/// <summary>
	/// Holds one listed serial port. Sorting is by the three-letter prefix, then by the port
	/// number.
	/// </summary>
	public class ComPortHolder : IComparable
	{
		private string m_strFriendlyName;
		private string m_strDeviceName;
		public int CompareTo(object obj)
		{
			if (obj is ComPortHolder)
			{
				// Get the alphabetical comparison between strings
				ComPortHolder objCompare = (ComPortHolder) obj;

				int nIndexOfChar;
				string strTemp;
				int nThisNum;
				int nCompNum;
				string strThis;
				string strComp;
				int nResult = 0;

				try
				{

					// Get this number
					nIndexOfChar = -1;
					for (int i=0; i< this.m_strDeviceName.Length; i++)
					{
						if (Char.IsLetter(this.m_strDeviceName[i])) 
						{
							nIndexOfChar = i;
							break;
						}
					}
					// The three characters from the first letter form the prefix, for example
					// "COM" from \\.\COM12. A name with no letter makes Substring(-1, 3) throw,
					// which is reported below as ArgumentException.
					strThis = m_strDeviceName.Substring(nIndexOfChar, 3);

					strTemp = m_strDeviceName.Substring(nIndexOfChar+3);
					// A trailing ':' is dropped before parsing, so "COM3:" reads as 3.
					if (strTemp[strTemp.Length - 1] == ':')
					{
						strTemp = strTemp.Substring(0, strTemp.Length - 1);
					}
					// The port number is compared numerically. COM2 therefore sorts before COM10,
					// where a plain string comparison would put COM10 first.
					nThisNum = int.Parse(strTemp);

					// Get comparative number
					nIndexOfChar = -1;
					for (int i=0; i< objCompare.m_strDeviceName.Length; i++)
					{
						if (Char.IsLetter(objCompare.m_strDeviceName[i])) 
						{
							nIndexOfChar = i;
							break;
						}
					}
					strComp = objCompare.m_strDeviceName.Substring(nIndexOfChar, 3);

					strTemp = objCompare.m_strDeviceName.Substring(nIndexOfChar+3);
					if (strTemp[strTemp.Length - 1] == ':')
					{
						strTemp = strTemp.Substring(0, strTemp.Length - 1);
					}
					nCompNum = int.Parse(strTemp);
				

					// The prefix decides first, and the number breaks ties.
					nResult = strThis.CompareTo(strComp);
					if (nResult == 0)
					{
						nResult = nThisNum.CompareTo(nCompNum);
					}
				}
				catch
				{
					// Any parse or substring failure in either name surfaces as ArgumentException.
					// Inside ArrayList.Sort this becomes an InvalidOperationException.
					throw new ArgumentException("Invalid comparison data");
				}

				return nResult;
			}

			throw new ArgumentException("Object is not a ComPortHolder");

		}	
		public string FriendlyName
		{
			get { return m_strFriendlyName; }
			set { m_strFriendlyName = value; }
		}
		public string DeviceName
		{
			get { return m_strDeviceName; }
			set { m_strDeviceName = value; }
		}

	}
}
