/*
 * Parses raw advertisement bytes into a short name, a complete name and a list of 128-bit service
 * UUID strings. The constructor stores the bytes and resets every result to its empty state. Parse
 * then walks the length-type-content structures and hands each recognised content block to a
 * private helper, which fills the matching field and sets its Valid flag. Callers should read a
 * value only after Parse and only when its Valid flag is true, because otherwise the field still
 * holds the constructor's empty default.
 */
using System;
using System.Text;



namespace TeldaLio
{
    class AdvertisementData
    {
        #region Stuff
        /// <summary>
        /// Held by reference, not copied, so any change the caller makes to the array before Parse
        /// runs shows up in the result.
        /// </summary>
        byte[] _RawData;

        bool _ShortLocalNameValid;
        string _ShortLocalName;

        bool _CompleteLocalNameValid;
        string _CompleteLocalName;

        bool _UUIDS128BitValid;
        string[] _UUIDS128Bit;
        #endregion
        #region Properties

        public bool ShortLocalNameValid
        {
            get
            {
                return _ShortLocalNameValid;
            }
        }

        public string ShortLocalName
        {
            get
            {
                return _ShortLocalName;
            }
        }


        public bool CompleteLocalNameValid
        {
            get
            {
                return _CompleteLocalNameValid;
            }
        }

        public string CompleteLocalName
        {
            get
            {
                return _CompleteLocalName;
            }
        }


        public bool UUIDS128BitValid
        {
            get
            {
                return _UUIDS128BitValid;
            }
        }

        public string[] UUIDS128Bit
        {
            get
            {
                return _UUIDS128Bit;
            }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// A null array is accepted here; Parse then throws inside its try block and returns false.
        /// </summary>
        public AdvertisementData(byte[] RawData) 
        {
            _RawData = RawData;

            _ShortLocalNameValid = false;
            _ShortLocalName = "";

            _CompleteLocalNameValid = false;
            _CompleteLocalName = "";

            _UUIDS128BitValid = false;
            _UUIDS128Bit = new string[0];
        }
        #endregion
        #region Methods



        /// <summary>
        /// Returns false when any exception occurs, for example when a length byte points past the
        /// end of the data or a 128-bit list is not a multiple of 16 bytes. Fields filled from
        /// structures before the failure keep their values.
        /// </summary>
        public bool Parse()
        {
            
            bool Result;
            int i = 0;

            try
            {
                while (i < _RawData.Length)
                {

                    // A zero length byte carries no type byte, so it is skipped one byte at a
                    // time.
                    if (_RawData[i] == 0)
                    {
                        i++;
                    }
                    else
                    {
                        // The length byte counts the type byte plus the content, hence the minus
                        // one. Example: bytes 05 09 41 42 43 44 give ContentLength 4, type 0x09
                        // and content 41 42 43 44, after which i advances by 6 to the next length
                        // byte.
                        int ContentLength = (int)_RawData[i] - 1;
                        BGBase.ADType adType = (BGBase.ADType)_RawData[i + 1];
                        byte[] Content = new byte[ContentLength];

                        Array.Copy(_RawData, i + 2, Content, 0, ContentLength);

                        switch (adType)
                        {
                            case BGBase.ADType.Shortened_Local_Name:
                                ParseShortLocalName(Content);
                                break;

                            case BGBase.ADType.Compete_Local_Name:
                                ParseCompleteLocalName(Content);
                                break;

                            case BGBase.ADType.Incomplete_List_Of_128Bit_Service_UUID:
                            case BGBase.ADType.Complete_List_Of_128Bit_Service_UUID:
                                // A later 128-bit list structure replaces the array from an
                                // earlier one rather than adding to it.
                                Parse128BitUUIDS(Content, out _UUIDS128Bit);
                                break;

                            case BGBase.ADType.Flags:
                                break;

                            case BGBase.ADType.Incomplete_List_Of_16Bit_Service_UUID:
                                break;

                            case BGBase.ADType.Complete_List_Of_16Bit_Service_UUID:
                                break;

                            case BGBase.ADType.Incomplete_List_Of_32Bit_Service_UUID:
                                break;

                            case BGBase.ADType.Complete_List_Of_32Bit_Service_UUID:
                                break;
                        }


                        // Steps over the length byte, the type byte and the content to reach the
                        // next structure.
                        i += ContentLength + 2;
                    }
                }
                
                Result = true;
            }
            catch
            {
                Result = false;
            }

            return Result;
        }
        #endregion
        #region Privates

        void ParseShortLocalName(byte[] Data)
        {
            ParseStringParameter(Data, out _ShortLocalName);
            _ShortLocalNameValid = true;
        }

        void ParseCompleteLocalName(byte[] Data)
        {
            ParseStringParameter(Data, out _CompleteLocalName);
            _CompleteLocalNameValid = true;
        }

        void ParseStringParameter(byte[] Data, out string Parameter)
        {
            // ASCII decoding turns any byte above 0x7F into '?' instead of failing.
            Parameter = Encoding.ASCII.GetString(Data);
        }


        void Parse16BitUUIDS(byte[] Data, out string[] UUIDS)
        {
            int NumUUIDS = Data.Length / 2;
            UUIDS = new string[NumUUIDS];
            int j = 0;

            for (int i = 0; i < Data.Length; i+=2)
            {
                int Temp = ((int)Data[i + 1] * 256) + (int)Data[i];
                UUIDS[j++] = String.Format("{0:X4}",Temp);
            }

        }



        /// <summary>
        /// Data length must be a multiple of 16. Otherwise the last Array.Copy throws and Parse
        /// reports failure.
        /// </summary>
        void Parse128BitUUIDS(byte[] Data, out string[] UUIDS)
        {
            int NumUUIDS = Data.Length / 16;
            UUIDS = new string[NumUUIDS];
            int j = 0;

            for (int i = 0; i < Data.Length; i+=16)
            {
                byte[] Temp = new byte[16];
                Array.Copy(Data, i, Temp, 0, 16);
                UUIDS[j++] = Parse128BitUUID(Temp);
            }
            _UUIDS128BitValid = true;
        }


        string Parse128BitUUID(byte[] Data)
        {
            //For some reason the GATT UUIDs are little endian while all the other ones are big endian

            string ParsedUUID = "";

            // Reads the 16 bytes from last to first, two at a time, with the higher index as the
            // high byte, so the string shows byte 15 first. Dashes follow the pairs ending at
            // indexes 13, 11, 9 and 7, giving groups of 8, 4, 4, 4 and 12 hex digits.
            for (int i = Data.Length - 1; i >= 0; i-=2)
            {
                int Temp = ((int)Data[i] * 256) + (int)Data[i - 1];
                ParsedUUID += String.Format("{0:X4}", Temp);
                
                //Workaround for how the LE UUIDs are defined
                if (i == 13 || i == 11 || i == 9 || i == 7)
                {
                    ParsedUUID += "-";
                }
                
                
            }
            return ParsedUUID;
        }
        #endregion
    }
}
