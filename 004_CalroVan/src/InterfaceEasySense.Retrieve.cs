using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.IO;
using JalreNex;

namespace CalroVan
{
	public partial class InterfaceEasySense : InterfaceBase
	{
		/// <summary>
		/// This appends the bytes of one HID report to _HidCache. Byte 1 is the payload length.
		/// Nothing is kept until a '?' starts the stream, and a '*' ends it and aborts the receive
		/// thread.
		/// </summary>
		private void CacheRxData()
		{
			_Caching = true;
			int n;
			if((n = (int)_HidRxBuff[1]) > 0)
			{
				for(int i = 2; i < (n+2); i++)
				{
					if(! _Streaming)
						if(_HidRxBuff[i] == (byte)'?')
							_Streaming = true;
					if(_Streaming)
						if(_HidRxBuff[i] == (byte)'*')
						{
							_RxThreadRunning = false; _Caching = false;
							// Abort runs on the receive thread, so the flags are cleared first so
							// they do not stay set.
							_HidRxThread.Abort();
							break;
						}
						else
							_HidCache.Append((char)_HidRxBuff[i]);
				}
			}
			_Caching = false;
		}
		private void ReadFromHid(out byte[] RxBuff)
		{
			//Initiate the read
			_VisionHid.ReadIpReport(out RxBuff);

			//If read not finished, spin
			do {} while (! _VisionHid.ReadFinished);
		}
		/// <summary>
		/// This collects every &lt;...&gt; item before the first '*' into _VisionDirs, sorted. It
		/// leaves _HidCache unchanged.
		/// </summary>
		private void ParseDirStructure()	// gets called for CD=0000 response only
		{
			// builds a list of this directory's contents
			_VisionDirs = new ArrayList();
			string buf = "";
			for(int i = 0; i < _HidCache.Length; i++)
			{
				if(_HidCache[i] == '*') // end of packet detected
					break;			// will exit the for loop when no more to retrieve
				else
				{
					if(_HidCache[i] == '<')	// control character denotes beginning of real content
					{
						// i advances inside this loop, so the for loop resumes after the closing
						// '>'. An item with no '>' is dropped.
						while(++i < _HidCache.Length)
						{
							if(_HidCache[i] == '>')		// control character denotes end of real content
							{
								_VisionDirs.Add(buf.Clone());
								buf = "";
								break;	// will exit the while loop and return to the for loop
							}
							else
								buf += _HidCache[i];	// build the data
						}
					}
				}
			}
			_VisionDirs.Sort();
		}
		private void ParseDirList()	// gets called for CD=0100 response only
		{
			_VisionFiles = null;
			_VisionFiles = new ArrayList();
			string buf = "";
			for(int i = 0; i < _HidCache.Length; i++)
			{
				if(_HidCache[i] == '*') // end of packet detected
					break;			// will exit the for loop when no more to retrieve
				else
				{
					if(_HidCache[i] == '<')	// control character denotes beginning of real content
					{
						while(++i < _HidCache.Length)
						{
							if(_HidCache[i] == '>')		// control character denotes end of real content
							{
								_VisionFiles.Add(buf.Clone());
								buf = "";
								break;	// will exit the while loop and return to the for loop
							}
							else
								buf += _HidCache[i];	// build the data
						}
					}
				}
			}
			// Unlike ParseDirStructure, this clears the cache after parsing.
			_HidCache.Length = 0;// clear the string for next use
			_VisionFiles.Sort();
		}
		private TreeNodeCollection BuildTreeView()
		{
			TreeNode Tree = new TreeNode();                             // "virtual node" for the root collection
			TreeNodeCollection Root = Tree.Nodes;                       // root collection
			// parse each file path
			foreach(string strPathway in _VisionDirs)
				ParsePathway(strPathway, ref Root);		// root must be a reference type
			return Root;
		}
		/// <summary>
		/// This splits the path on the platform separator and adds any missing node at each level,
		/// keyed by its name. A repeated path adds nothing.
		/// </summary>
		private void ParsePathway(string Pathway, ref TreeNodeCollection Nodes)
		{
			string buf = "";
			int count = 0;
			TreeNode node = null;
			char delim = Path.DirectorySeparatorChar;
			int LP_End = Pathway.Length;
			// The loop runs to Length inclusive, so the last segment is handled even without a
			// trailing separator.
			for(int i = 0; i <= Pathway.Length; i++)	// i is also location pointer
			{
				if(i == LP_End)		// end of this pathway, no trailing slash
				{
					if(! Nodes.ContainsKey(buf) && count == 0)
					{	// key not found, call add method of the collection
						Nodes.Add(buf, buf);
						return;
					}
					else
					{
						// If the path ends in a separator, buf is empty here and an empty-named
						// child would be added.
						if(count > 0 && ! node.Nodes.ContainsKey(buf))
							node.Nodes.Add(buf, buf);
						return;
					}
				}
				else				// not end of the pathway string, process normally
				{
					if(Pathway[i] == delim)			// found the delimeter character
					{
						if(node == null && count == 0)	// root node
						{
							if(! Nodes.ContainsKey(buf))
								Nodes.Add(buf, buf);
							int index = Nodes.IndexOfKey(buf);
							node = Nodes[index];
							buf = "";
							count++;
						}
						else
						{
							if(!node.Nodes.ContainsKey(buf))
								node.Nodes.Add(buf, buf);
							int index = node.Nodes.IndexOfKey(buf);
							node = node.Nodes[index];
							buf = "";
							count++;
						}
					}
					else
						buf += Pathway[i];
				}
			}
		}

		private bool RetrieveDataSetNormal(out RetrieveDataType nRetrieveType)
		{
			nRetrieveType = RetrieveDataType.Continuous;

			//Read the data sets
			m_buf[0] = 0x42;	//'B';
			m_buf[1] = 0x48;	//'H';
			m_buf[2] = 0x00;
			m_buf[3] = 0x00;
			m_buf[4] = 0x00;
			m_buf[5] = 0x00;
			m_buf[6] = 0x00;
			m_buf[7] = 0x00;
			// The last byte of every 8-byte command is the byte-wrapping sum of the first seven.
			for(int i=0; i<7; i++) m_buf[7] += m_buf[i];
			if(!Serial(m_ahSerial[0], m_buf, 8, 5)) return false;

			// The reply to the 'BH' command carries the number of stored data sets in byte 2.
			int nDataSets = m_buf[2];

			//We have to show the dialog
			DialogRetrieve dr = new DialogRetrieve();
			DateTime[] adt = new DateTime[nDataSets];
			string[] astrType = new string[nDataSets];
			string[] strDescriptions = new string[nDataSets];

			for(int i=0; i<nDataSets; i++) 
			{
				m_buf[0] = 0x42;	//'B';
				m_buf[1] = 0x41;	//'A';
				m_buf[2] = (byte)i;
				m_buf[3] = 0x00;
				m_buf[4] = 0x00;
				m_buf[5] = 0x00;
				m_buf[6] = 0x00;
				m_buf[7] = 0x00;
				for(int j=0; j<7; j++) m_buf[7] += m_buf[j];
				if(!Serial(m_ahSerial[0], m_buf, 8, 26)) return false;

				//Convert the BCD stuff to normal
				for(int j=1; j<7; j++) m_buf[j] = (byte)FromBcd(m_buf[j]);

				DateTime dt;
				try 
				{
					// The year byte is an offset from 2000. If any field is out of range the
					// constructor throws, and a fixed fallback date is used instead.
					dt = new DateTime(m_buf[1] + 2000, m_buf[2], m_buf[3], m_buf[4], m_buf[5], m_buf[6]);
				}
				catch
				{
					//We couldn't get the right date/time of the file so just pick something
					dt = new DateTime(2000, 1, 1, 0, 0, 0);
				}

				string strType;
				// Bits 4 and 5 of byte 13 select the data set family: 0x00 continuous, 0x10
				// snapshot or pictogram, 0x20 timing, and 0x30 counting.
				if((m_buf[13] & 0x30) == 0x00)
				{
					if(m_buf[14] == 1) strType = MT.LU("DLG_I_RET_TYP1");
					else if(m_buf[14] == 2) strType = MT.LU("DLG_I_RET_TYP2");
					else if(m_buf[14] == 3) strType = MT.LU("DLG_I_RET_TYP3");
					else if(m_buf[14] == 7) strType = MT.LU("DLG_I_RET_TYP4");
					else strType = MT.LU("DLG_I_RET_TYP5");
				}
				else if((m_buf[13] & 0x30) == 0x10)
				{
					if(m_buf[14] == 4) strType = MT.LU("DLG_I_RET_TYP6");
					else if(m_buf[14] == 8) strType = MT.LU("DLG_I_RET_TYP9");
					else strType = "";
				}
				else if((m_buf[13] & 0x30) == 0x20)
				{
					strType = MT.LU("DLG_I_RET_TYP7");

					//Try to get the timing mode
					TimingRetrieveAction tra;
					RetrieveTimingMode retMode;
					string strMode;
					float fP1, fP2, fP3;
					int nP4, nP5, nP6;
					if(!RetrieveDataSetInternalGetTimingHeader(i, out tra, out retMode, out strMode, out fP1, out fP2, out fP3, out nP4, out nP5, out nP6)) return false;
					if(tra != TimingRetrieveAction.NoDataAndWizard) strType = strMode;
				}
				else
				{
					strType = MT.LU("DLG_I_RET_TYP10");

					//Try to get the counting mode
					TimingRetrieveAction tra;
					RetrieveTimingMode retMode;
					string strMode;
					float fP1, fP2, fP3;
					int nP4, nP5, nP6;
					if(!RetrieveDataSetInternalGetTimingHeader(i, out tra, out retMode, out strMode, out fP1, out fP2, out fP3, out nP4, out nP5, out nP6)) return false;
					if(tra != TimingRetrieveAction.NoDataAndWizard) strType = strMode;
				}

				string strFriendlyDescription;
				if(!RetrieveDataSetDescription(i, out strFriendlyDescription)) return false;
				
				//On the Heatseeker, the style of memory that logs to n=0 then moves to n=1 etc. requires that
				//we must order reading 0 as the most recent, and n as the first to be removed as they are
				//overwritten from the logger when new stuff comes in due to the shuffle around that occurs

				//The above still counts for the Release interface

				adt[nDataSets-1-i] = dt;
				astrType[nDataSets-1-i] = strType;
				strDescriptions[nDataSets-1-i] = strFriendlyDescription;
			}

			dr.AddEntry(adt, astrType, strDescriptions);
			if(dr.ShowDialog() != DialogResult.OK) return false;
			// The dialog lists sets with the newest first, so its selection is mapped back to the
			// device's numbering. With 5 sets, selection 0 becomes set 4.
			m_nRetrieveSetNumber = nDataSets-1-dr.Selection;
			m_bDeleteAfterDownload = dr.EraseAfterDownLoad;

			// The dialog's Selection is -1 when no row is chosen (or none was listed).
			if(dr.Selection < 0)
			{
				RTLHelp.RTLMessageBoxShow(MT.LU("DLG_I_RET_S8"));
				return false;
			}
			
			return RetrieveOpenCommon(ref nRetrieveType, true);
		}
		
		public override bool RetrieveLastDataSetWithDelete_Open(out RetrieveDataType nRetrieveType)
		{
			if(m_nCurrentFastMode == FastMode.Streaming)
				return m_isl.RetrieveLastDataSetWithDelete_Open(out nRetrieveType);
			
			nRetrieveType = RetrieveDataType.Continuous;

			if(!m_bUseRAMLogging)
			{
				//Read the data sets
				m_buf[0] = 0x42;	//'B';
				m_buf[1] = 0x48;	//'H';
				m_buf[2] = 0x00;
				m_buf[3] = 0x00;
				m_buf[4] = 0x00;
				m_buf[5] = 0x00;
				m_buf[6] = 0x00;
				m_buf[7] = 0x00;
				for(int i=0; i<7; i++) m_buf[7] += m_buf[i];
				if(!Serial(m_ahSerial[0], m_buf, 8, 5)) return false;

				int nDataSets = m_buf[2];

				// With no data sets stored, nDataSets-1 would be -1, so the call stops here.
				if(nDataSets == 0) return false;	//should never happen..

				m_nRetrieveSetNumber = nDataSets-1;
				m_bDeleteAfterDownload = true;
			}
			else
			{
				//We don't need to read the number of data sets from the EasySense because we know its 255
				m_nRetrieveSetNumber = 255;

				//In RAM mode, we can't delete said set, so we should prevent this
				m_bDeleteAfterDownload = false;
			}

			return RetrieveOpenCommon(ref nRetrieveType, false);
		}

		private bool RetrieveOpenCommon(ref RetrieveDataType nRetrieveType, bool bAskWhichChannels)
		{
			m_strRetrieveDescription = "";

			if(!RetrieveDataSetDescription(m_nRetrieveSetNumber, out m_strRetrieveDescription)) return false;
			
			m_nRetrieveData_Index = 0;
	
			//Now get some info on this data set
			m_buf[0] = 0x42;	//'B';
			m_buf[1] = 0x41;	//'A';
			m_buf[2] = (byte)(m_nRetrieveSetNumber);	//Data set number
			m_buf[3] = 0x00;
			m_buf[4] = 0x00;
			m_buf[5] = 0x00;
			m_buf[6] = 0x00;
			m_buf[7] = 0x00;
			for(int i=0; i<7; i++) m_buf[7] += m_buf[i];
			if(!Serial(m_ahSerial[0], m_buf, 8, 26)) return false;

			if((m_buf[13] & 0x30) == 0x00)
				nRetrieveType = RetrieveDataType.Continuous;
			else if((m_buf[13] & 0x30) == 0x10)
			{
				//Snapshot or pictogram
				if(m_buf[14] == 8)
					nRetrieveType = RetrieveDataType.Pictogram;
				else
					nRetrieveType = RetrieveDataType.Snapshot;
			}
			else if((m_buf[13] & 0x30) == 0x20)
				nRetrieveType = RetrieveDataType.Timing;
			else if((m_buf[13] & 0x30) == 0x30)
				nRetrieveType = RetrieveDataType.Counting;

			// Only these analogue types read the channel mask, pre-trigger point and sample
			// interval from the header.
			if(nRetrieveType == RetrieveDataType.Continuous || nRetrieveType == RetrieveDataType.Snapshot ||
				nRetrieveType == RetrieveDataType.Pictogram)
			{
				//Get the channels this is from
				m_cRetrieveDataSetChannels = m_buf[20];

				//How many analogue input channels were there
				int nCount = 0;
				byte cChannelMask = 0x01;
				for(int i=0; i<8; i++)
				{
					// The count of set bits in byte 20 gives the number of channels. A mask of
					// 0x05 gives 2.
					if((m_buf[20] & cChannelMask) > 0) nCount++;
					cChannelMask <<= 1;
				}

				m_nRetrieveDataSetNumChannels = nCount;
				m_nRetrieveDataSetPreTriggerSample = (m_buf[11]<<8) + m_buf[12];
				int nTimeBaseWord = (m_buf[16]<<8) + m_buf[17];
				// The top nibble of the time base word selects the unit and the low 12 bits hold
				// the count. 0x1064 means 100 ms. The microsecond case multiplies by 10 because a
				// TimeSpan tick is 100 ns.
				if((nTimeBaseWord & 0xF000) == 0x0000)	//microseconds
					m_tsRetrieveDataSetTimeSpan = new TimeSpan((nTimeBaseWord & 0x0FFF)*10);
				else if((nTimeBaseWord & 0xF000) == 0x1000)	//milliseconds
					m_tsRetrieveDataSetTimeSpan = new TimeSpan(0, 0, 0, 0, (nTimeBaseWord & 0x0FFF));
				else if((nTimeBaseWord & 0xF000) == 0x2000)	//seconds
					m_tsRetrieveDataSetTimeSpan = new TimeSpan(0, 0, 0, (nTimeBaseWord & 0x0FFF));
				else	//not supported
					m_tsRetrieveDataSetTimeSpan = new TimeSpan(0, 0, 0, 1, 0);	//1 second

				//Convert the BCD stuff to normal
				for(int i=1; i<7; i++) m_buf[i] = (byte)FromBcd(m_buf[i]);

				try 
				{
					m_dtRetrieveDataSetStartTime = new DateTime(m_buf[1] + 2000, m_buf[2], m_buf[3], m_buf[4], m_buf[5], m_buf[6]);
				}
				catch
				{
					//We couldn't get the right date/time of the file so just pick something
					m_dtRetrieveDataSetStartTime = new DateTime(2000, 1, 1, 0, 0, 0);
				}
				
				m_nRetrieveDataSetNumReadings = (m_buf[23]<<8) + m_buf[24];

				//We now have to get the calibration values out for those channels so we can calibrate before we dish out the data
				//NOTE that if we are in streaming mode this will *break* so we have to disable it.
				if(!m_bUseRAMLogging)
				{
					cChannelMask = 0x01;
					for(int i=0; i<8; i++)
					{
						if((m_cRetrieveDataSetChannels & cChannelMask) > 0)
						{
							if(!ReadCalTable(i, m_nRetrieveSetNumber, ref m_aSensorCalInfo[i])) return false;
						}
						cChannelMask <<= 1;
					}
				}

				//Shall we ask which channels we want to retrieve?
				if(bAskWhichChannels && GetInternalCapabilities(IntCapabilities.AskToModRetrieve) == 1)
				{
					int nChannels = GetCapabilities().nNumChannels;
					string[] astrChannelNames = new string[nChannels];
					bool[] abIn = new bool[nChannels];
					
					//Default not selected
					cChannelMask = 0x01;
					for(int j=0; j<nChannels; j++)
					{
						if((m_cRetrieveDataSetChannels & cChannelMask) > 0)
						{
							abIn[j] = true;
							astrChannelNames[j] = m_aSensorCalInfo[j].strName;
						}
						else
						{
							abIn[j] = false;
							astrChannelNames[j] = "";
						}
						cChannelMask <<= 1;
					}

					DialogChooseChannels dlg = new DialogChooseChannels(astrChannelNames, abIn);
					if(dlg.ShowDialog() == DialogResult.OK)
					{
						bool[] abOut;
						dlg.GetChannelSelection(out abOut);

						//count number of out's
						nCount = 0;
						cChannelMask = 0x01;
						m_cRetrieveDataSetChannels = 0;
						for(int j=0; j<nChannels; j++)
						{
							if(abOut[j])
							{
								nCount++;
								m_cRetrieveDataSetChannels |= cChannelMask;
							}
							cChannelMask <<= 1;
						}

						//Replace the channel info structure
						m_nRetrieveDataSetNumChannels = nCount;
					}
				}

				m_nRetrieveData_BufIndex = nBufSizeAnalogue;
				m_nRetrieveData_Index = 0;

				m_nRetrieveData_SnapshotIndex = 0;
			}
			else if(nRetrieveType == RetrieveDataType.Timing || nRetrieveType == RetrieveDataType.Counting)
			{
				//Timing or Counting
				//Convert the BCD stuff to normal and ordinary
				for(int i=1; i<7; i++) m_buf[i] = (byte)(((m_buf[i] & 0xF0)/16 * 10) + (m_buf[i] & 0x0F));

				try 
				{
					m_dtRetrieveDataSetStartTime = new DateTime(m_buf[1] + 2000, m_buf[2], m_buf[3], m_buf[4], m_buf[5], m_buf[6]);
				}
				catch
				{
					//We couldn't get the right date/time of the file so just pick something
					m_dtRetrieveDataSetStartTime = new DateTime(2000, 1, 1, 0, 0, 0);
				}

				m_nRetrieveDataSetNumReadings = (m_buf[23]<<8) + m_buf[24];
				m_cRetrieveDataSetChannels = m_buf[20];

				//We now have to get the calibration values out for those channels so we can calibrate before we dish out the data
				byte cChannelMask = 0x01;
				for(int i=0; i<8; i++)
				{
					if((m_cRetrieveDataSetChannels & cChannelMask) > 0)
					{
						if(!ReadCalTable(i, m_nRetrieveSetNumber, ref m_aSensorCalInfo[i])) return false;
					}
					cChannelMask <<= 1;
				}

				m_nRetrieveData_BufIndex = nBufSizeTimingCounting;
				m_nRetrieveData_Index = 0;
			}
			return true;
		}

		private bool RetrieveDataSetDescription(int nSet, out string strDescription)
		{
			strDescription = "";

			//First figure out if this particular product supports this instruction, we can easily avoid this for the
			//easysense interfaces because our eeprom has almost nothing in it except the data sets themselves
			if(GetInternalCapabilities(IntCapabilities.SupportsExtendedHeaderDescription) == 0) return true;

			m_buf[0] = 0x42;	//'B';
			m_buf[1] = 0x41;	//'A';
			m_buf[2] = (byte)(nSet);
			m_buf[3] = 1;
			m_buf[4] = 0x00;
			m_buf[5] = 0x00;
			m_buf[6] = 0x00;
			m_buf[7] = 0x00;
			for(int i=0; i<7; i++) m_buf[7] += m_buf[i];
			if(!Serial(m_ahSerial[0], m_buf, 8, 4)) return false;

			// A reply of "SNAK" means the device has no description support. One more byte is then
			// read to drain the reply.
			if(m_buf[0] == 0x53 && m_buf[1] == 0x4E && m_buf[2] == 0x41 && m_buf[3] == 0x4B)
			{
				//SNAK it means it wasn't supported
				if(!Serial(m_ahSerial[0], m_buf, 0, 1)) return false;
				return true;
			}
			else
			{
				//See what they say... ok
				//HID_PACKET_T->NumBytes = (24 + 63)
				//COM_PACKET_T->NumBytes = 63
				int nLength = m_buf[2] - 0x03;
				if (nLength == 0)
					return true;
				
				StringBuilder s = new StringBuilder();
				//Put what we've got over into the builder
				s.Append((char)m_buf[3]);

				if(!Serial(m_ahSerial[0], m_buf, 0, nLength)) return false;
				//remove checksum byte
				for(int i=0; i<nLength-1; i++) s.Append((char)m_buf[i]);

				strDescription = s.ToString();

				return true;
			}
		}

		public override bool RetrieveDataSet_GetTimingHeader(out TimingRetrieveAction nDataAction, out RetrieveTimingMode rtm, out float fP1, out float fP2, out float fP3, out int nP4, out int nP5, out int nP6)
		{
			string strFriendlyName;
			return RetrieveDataSetInternalGetTimingHeader(m_nRetrieveSetNumber, out nDataAction, out rtm, out strFriendlyName, out fP1, out fP2, out fP3, out nP4, out nP5, out nP6);
		}

		private bool RetrieveDataSetInternalGetTimingHeader(int nSet, out TimingRetrieveAction nDataAction, out RetrieveTimingMode rtm, out string strFriendlyName, out float fP1, out float fP2, out float fP3, out int nP4, out int nP5, out int nP6)
		{
			rtm = RetrieveTimingMode.Time_atA;
			fP1 = fP2 = fP3 = 0f;
			nP4 = nP5 = nP6 = 0;
			strFriendlyName = "";

			//First figure out if this particular product supports this instruction, we can easily avoid this for the
			//easysense interfaces because our eeprom has almost nothing in it except the data sets themselves
			nDataAction = (TimingRetrieveAction)GetInternalCapabilities(IntCapabilities.TimingExtendedHeaderAction);
			// When extended timing headers are unsupported, the out values keep their defaults and
			// the call reports success.
			if(nDataAction == TimingRetrieveAction.NoDataAndWizard) return true;

			//See if the data set contains any extended header data
			m_buf[0] = 0x42;	//'B';
			m_buf[1] = 0x41;	//'A';
			m_buf[2] = (byte)(nSet);
			m_buf[3] = 2;
			m_buf[4] = 0x00;
			m_buf[5] = 0x00;
			m_buf[6] = 0x00;
			m_buf[7] = 0x00;
			for(int i=0; i<7; i++) m_buf[7] += m_buf[i];
			if(!Serial(m_ahSerial[0], m_buf, 8, 24)) return false;

			//What did the response say
			int nReturn = (m_buf[1]<<8) | m_buf[2];
	
			//Which mode is it set up for
			switch(nReturn)
			{
				case 0x00 : 
					rtm = RetrieveTimingMode.Raw_atA;
					strFriendlyName = MT.LU("DLG_I_RET_TM_RAA");
					break;
				case 0x01 :
					rtm = RetrieveTimingMode.Raw_atAorB;
					strFriendlyName = MT.LU("DLG_I_RET_TM_RAAOB");
					break;
				case 0x10 :
					rtm = RetrieveTimingMode.Time_atA;
					strFriendlyName = MT.LU("DLG_I_RET_TM_TAA");
					break;
				case 0x11 :
					rtm = RetrieveTimingMode.Time_atAorB;
					strFriendlyName = MT.LU("DLG_I_RET_TM_TAATAB");
					break;
				case 0x12 :
					rtm = RetrieveTimingMode.Time_fromAtoB;
					strFriendlyName = MT.LU("DLG_I_RET_TM_TFATB");
					break;
				case 0x13 :
					rtm = RetrieveTimingMode.Time_fromAtoA;
					strFriendlyName = MT.LU("DLG_I_RET_TM_TFATA");
					break;
				case 0x14 :
					rtm = RetrieveTimingMode.Time_fromAtoEveryOtherA;
					strFriendlyName = MT.LU("DLG_I_RET_TM_TFATEOA");
					break;
				case 0x20 :
					rtm = RetrieveTimingMode.Distance_PF;
					strFriendlyName = MT.LU("DLG_I_RET_TM_DPF");
					CopyFloat(ref fP1, 3);
					CopyInt(ref nP4, 7);
					break;
				case 0x21 :
					rtm = RetrieveTimingMode.Distance_Pulley;
					strFriendlyName = MT.LU("DLG_I_RET_TM_DP");
					CopyFloat(ref fP1, 3);
					CopyInt(ref nP4, 7);
					CopyInt(ref nP5, 9);
					break;
				case 0x30 :
					rtm = RetrieveTimingMode.Speed_AtA_SIC;
					strFriendlyName = MT.LU("DLG_I_RET_TM_SAASIC");
					CopyFloat(ref fP1, 3);
					break;
				case 0x31 :
					rtm = RetrieveTimingMode.Speed_atA_DIC;
					strFriendlyName = MT.LU("DLG_I_RET_TM_SAADIC");
					CopyFloat(ref fP1, 3);
					break;
				case 0x32 :
					rtm = RetrieveTimingMode.Speed_atA_PF;
					strFriendlyName = MT.LU("DLG_I_RET_TM_SAAPF");
					CopyFloat(ref fP1, 3);
					CopyInt(ref nP4, 7);
					break;
				case 0x33 : 
					rtm = RetrieveTimingMode.Speed_atA_Pulley;
					strFriendlyName = MT.LU("DLG_I_RET_TM_SAAP");
					CopyFloat(ref fP1, 3);
					CopyInt(ref nP4, 7);
					CopyInt(ref nP5, 9);
					break;
				case 0x34 :
					rtm = RetrieveTimingMode.Speed_atAorB_SIC;
					strFriendlyName = MT.LU("DLG_I_RET_TM_SAAOBSIC");
					CopyFloat(ref fP1, 3);
					break;
				case 0x35 :
					rtm = RetrieveTimingMode.Speed_atAorB_SIC_Three;
					strFriendlyName = MT.LU("DLG_I_RET_TM_3SAAOBSIC");
					CopyFloat(ref fP1, 3);
					break;
				case 0x36 :
					rtm = RetrieveTimingMode.Speed_fromAtoB;
					strFriendlyName = MT.LU("DLG_I_RET_TM_SAB");
					CopyFloat(ref fP1, 3);
					break;
				case 0x40 : 
					rtm = RetrieveTimingMode.Accel_atA_DIC;
					strFriendlyName = MT.LU("DLG_I_RET_TM_AAADIC");
					CopyFloat(ref fP1, 3);
					break;
				case 0x41 :
					rtm = RetrieveTimingMode.Accel_atA_PF;
					strFriendlyName = MT.LU("DLG_I_RET_TM_AAAPF");
					CopyFloat(ref fP1, 3);
					CopyInt(ref nP4, 7);
					break;
				case 0x42 :
					rtm = RetrieveTimingMode.Accel_atA_Pulley;
					strFriendlyName = MT.LU("DLG_I_RET_TM_AAAP");
					CopyFloat(ref fP1, 3);
					CopyInt(ref nP4, 7);
					CopyInt(ref nP5, 9);

					break;
				case 0x43 :
					rtm = RetrieveTimingMode.Accel_fromAtoB_SIC;
					strFriendlyName = MT.LU("DLG_I_RET_TM_AATBSIC");
					CopyFloat(ref fP1, 3);
					break;
				case 0xF0 :
					rtm = RetrieveTimingMode.CountAtA;
					strFriendlyName = MT.LU("DLG_I_RET_CNTA");
					break;
				case 0xF1 :
					rtm = RetrieveTimingMode.CountAtB;
					strFriendlyName = MT.LU("DLG_I_RET_CNTB");
					break;
				case 0xF2 :
					rtm = RetrieveTimingMode.CountAandB;
					strFriendlyName = MT.LU("DLG_I_RET_CNTAANDB");
					break;
			}

			return true;
		}

		/// <summary>
		/// This copies four big-endian bytes from m_buf into the float. The reversed byte order
		/// assumes the host is little-endian.
		/// </summary>
		private unsafe void CopyFloat(ref float fP, int nIndex)
		{
			fixed(float* fpt = &fP)
			{
				byte* cpt = (byte*)fpt;
				cpt[3] = m_buf[nIndex];
				cpt[2] = m_buf[nIndex+1];
				cpt[1] = m_buf[nIndex+2];
				cpt[0] = m_buf[nIndex+3];
			}
		}

		/// <summary>
		/// This reads a 16-bit big-endian value from m_buf at nIndex.
		/// </summary>
		private void CopyInt(ref int nP, int nIndex)
		{
			nP = (m_buf[nIndex]<<8) + m_buf[nIndex + 1];
		}

		public override bool RetrieveDataSet_GetAnalogueInfo(out int nNumChannels, out int nNumSamples, out bool bPreTriggerExists, out int nPreTriggerSample, out TimeSpan tsInterval, out DateTime dtStartTime, out string strDescription)
		{
			//If we're in STREAMING mode then this function is to serve the streaming part of the react interface
			if(m_nCurrentFastMode == FastMode.Streaming)
				return m_isl.RetrieveDataSet_GetAnalogueInfo(out nNumChannels, out nNumSamples, out bPreTriggerExists, out nPreTriggerSample, out tsInterval, out dtStartTime, out strDescription);
			nNumChannels = m_nRetrieveDataSetNumChannels;
			nNumSamples = m_nRetrieveDataSetNumReadings;
			bPreTriggerExists = true;
			nPreTriggerSample = m_nRetrieveDataSetPreTriggerSample;
			tsInterval = m_tsRetrieveDataSetTimeSpan;
			dtStartTime = m_dtRetrieveDataSetStartTime;
			strDescription = m_strRetrieveDescription;
			return true;
		}

		public override bool RetrieveDataSet_GetTimingInfo(out int nNumSamples, out DateTime dtStartTime)
		{
			nNumSamples = m_nRetrieveDataSetNumReadings;
			dtStartTime = m_dtRetrieveDataSetStartTime;
			return true;
		}

		public override bool RetrieveDataSet_GetAnalogueChannelInfo(int nChannel, out string strName, out string strUnits, out float fMin, out float fMax, out int nDps, out SensorClass nSensorClass, out int nSensorId)
		{
			//Hopefully the underlying sensors will be properly initialised!

			//If we're in STREAMING mode then this function is to serve the streaming part of the react interface
			nSensorId = -1;
			
			int nChannelCount = -1;
			int nRealChannel = 0;
			bool bFound = false;
			byte cChannel = 0x01;
			if(m_nCurrentFastMode == FastMode.Streaming)
				return m_isl.RetrieveDataSet_GetAnalogueChannelInfo(nChannel, out strName, out strUnits, out fMin, out fMax, out nDps, out nSensorClass);
			// This maps the caller's index, counted among selected channels only, to the physical
			// channel. With mask 0x0A, index 1 maps to channel 3.
			for(int i=0; i<8; i++)
			{
				if((m_cRetrieveDataSetChannels & cChannel) > 0)
				{
					nChannelCount++;
				}
				cChannel <<= 1;
				if(nChannelCount == nChannel)
				{
					bFound = true;
					nRealChannel = i;
					break;
				}
			}
			if(!bFound)
			{
				strName = "";
				strUnits = "";
				fMin = 0;
				fMax = 0;
				nDps = 0;
				nSensorClass = InterfaceBase.SensorClass.SC00_NoSensor;
				nSensorId = -1;
				return false;
			}

			//Done the mapping
			strName = m_aSensorCalInfo[nRealChannel].strName;
			strUnits = m_aSensorCalInfo[nRealChannel].strUnits;
			// The range is reported lowest-first, whichever way the calibration runs.
			if(m_aSensorCalInfo[nRealChannel].fFirst < m_aSensorCalInfo[nRealChannel].fLast)
			{
				fMin = m_aSensorCalInfo[nRealChannel].fFirst;
				fMax = m_aSensorCalInfo[nRealChannel].fLast;
			}
			else
			{
				fMin = m_aSensorCalInfo[nRealChannel].fLast;
				fMax = m_aSensorCalInfo[nRealChannel].fFirst;
			}
			nDps = m_aSensorCalInfo[nRealChannel].nDps;
			nSensorClass = m_aSensorCalInfo[nRealChannel].nSensorClass;
			nSensorId = m_aSensorCalInfo[nRealChannel].nSensorID;			
			return true;
		}
	
		public override bool RetrieveDataSet_GetAnalogueSamples(ref float[] fAnalogueData)
		{
			//If we're in STREAMING mode then this function is to serve the streaming part of the react interface
			if(m_nCurrentFastMode == FastMode.Streaming)
				return m_isl.RetrieveDataSet_GetAnalogueSamples(ref fAnalogueData);

			//This system is a bit tricky.  Because we don't know how many we are retrieving and placing in their
			//places until we've done it we can't really do a bulk memcpy out of the buffers - we have to copy them
			//out singly, but for performance reasons we want to give it a whole lot of bytes.  Empirical evidence
			//has shown that 14,000 bytes is a fair chunk beyond which no real performance increase is found.  So what
			//we'll do is buffer 16,000 bytes at a time and parse them out per call
			//Use the ordinary 2k table for already calibrated values

			byte cChannel;

			int nNumToRead;
			if(m_nRetrieveData_BufIndex == nBufSizeAnalogue)
			{
				// When fewer than a full block of readings remains, only the remainder is fetched.
				// For example, with 16000 per block and 40000 readings, the third block reads
				// 40000 % 16000 = 8000.
				if(m_nRetrieveData_Index + nBufSizeAnalogue > m_nRetrieveDataSetNumReadings)
					nNumToRead = m_nRetrieveDataSetNumReadings % nBufSizeAnalogue;
				else
					nNumToRead = nBufSizeAnalogue;
	
				//Time to load them all up
				cChannel = 0x01;
				for(int i=0; i<8; i++)
				{
					if((m_cRetrieveDataSetChannels & cChannel) > 0)
					{
						m_buf[0] = 0x43;	//'C';
						m_buf[1] = (byte)(0x41 + i);
						//Data set requesting
						m_buf[2] = (byte)m_nRetrieveSetNumber;
						m_buf[3] = (byte)(m_nRetrieveData_Index/256);
						m_buf[4] = (byte)(m_nRetrieveData_Index%256);
						m_buf[5] = (byte)((m_nRetrieveData_Index + nNumToRead - 1)/256);
						m_buf[6] = (byte)((m_nRetrieveData_Index + nNumToRead - 1)%256);
						m_buf[7] = 0x00;
						for(int j=0; j<7; j++) m_buf[7] += m_buf[j];
						// The reply carries two bytes per reading plus one leading byte and one
						// trailing byte, so 100 readings need 202 bytes.
						if(!Serial(m_ahSerial[0], m_buf, 8, 1 + nNumToRead * 2 + 1)) return false;
						for(int j=0; j<nNumToRead; j++) 
						{
							// Each reading is big-endian: the high byte comes first, at offset 1
							// past the leading byte.
							m_nRetrieveData_Buffers[i, j] = (m_buf[1 + j * 2]<<8) + m_buf[1 + j*2 + 1];
						}
					}

					cChannel <<= 1;
				}
				// Resetting the buffer index here means the next call takes its samples from the
				// start of the block just loaded.
				m_nRetrieveData_BufIndex = 0;
			}
	
			// Samples are packed in channel order, so fAnalogueData must hold at least as many
			// entries as there are set bits in the channel mask.
			cChannel = 0x01;
			int nCounter = 0;
			for(int i=0; i<8; i++)
			{
				if((m_cRetrieveDataSetChannels & cChannel) > 0)
				{
					fAnalogueData[nCounter] = Calibrate(m_nRetrieveData_Buffers[i, m_nRetrieveData_BufIndex], ref m_aSensorCalInfo[i]);
					nCounter++;
				}

				cChannel <<= 1;
			}
			// Both indexes advance once per call, so each call returns exactly one reading for
			// every selected channel.
			m_nRetrieveData_BufIndex++;
			m_nRetrieveData_Index++;
			return true;
		}
	}
}
