/*
 * Holds shared constants and enumerations for a binary command protocol: message kinds, command
 * classes, per-class command and event numbers, and parameter values. BGCommands and BGPacket
 * inherit from BGBase so they can use these names unqualified. Enum values are cast to and from
 * single bytes when frames are built or parsed, so each must fit in 0 to 255. Casting a received
 * byte that matches no member does not throw; it yields an unnamed value, which the switch
 * statements and comparisons elsewhere simply do not match.
 */
using System;


namespace TeldaLio
{
    class BGBase
    {

        /// <summary>
        /// Frame header length: message type, payload length, class and command, one byte each, in
        /// the order ParseBytesToPacket reads them.
        /// </summary>
        protected const int HEADER_SIZE = 4;
        protected const int REPLY_SUCCESS = 0;

        /// <summary>
        /// Value of the first header byte. BGCommands builds every request with 0 here, and
        /// received frames are cast to this type without checks.
        /// </summary>
        public enum MessageType
        {
            CommandResponse = 0x00,
            Event = 0x80
        }

        /// <summary>
        /// Sent as the third header byte; it decides which of the per-class enums below gives the
        /// meaning of the fourth byte.
        /// </summary>
        public enum ClassID
        {
            System = 0,
            PersistentStore = 1,
            AttributeDatabase = 2,
            Connection = 3,
            AttributeClient = 4,
            SecurityManager = 5,
            GenericAccessProfile = 6,
            Hardware = 7,
            Testing = 8,
            FirmwareUpgrade = 9
        }

        /// <summary>
        /// Command numbers are unique only within a class, so the same byte means different
        /// commands under different ClassID values; for example, 1 is Flash_Ps_Dump here and
        /// System_Hello under System.
        /// </summary>
        public enum PersistentStoreID
        {
            Flash_Ps_Defrag = 0,
            Flash_Ps_Dump = 1,
            Flash_Ps_Erase_All = 2,
            Flash_Ps_Save = 3,
            Flash_Ps_Load = 4,
            Flash_Ps_Erase = 5,
            Flash_Erase_Page = 6,
            Flash_Write_Data = 7,
            Flash_Read_Data = 8
        }

        /// <summary>
        /// Commands of the AttributeDatabase class. AttributeDatabase_Read and
        /// AttributeDatabase_Write wait for a reply, while AttributeDatabase_Send goes through
        /// NotifyValue.
        /// </summary>
        public enum AttributeDatabaseID
        {
            Attributes_Write = 0,
            Attributes_Read = 1,
            Attributes_Read_Type = 2,
            Attributes_User_Read_Response = 3,
            Attributes_User_Write_Response = 4,
            Attributes_Send = 5
        }

        public enum AttributeDatabaseEvents
        {
            Value = 0,
            User_Read_Request = 1,
            Status = 2
        }

        public enum ConnectionID
        {
            Connection_Disconnect = 0,
            Connection_Get_Rssi = 1,
            Connection_update = 2,
            connection_Version_Update = 3,
            Connection_Channel_Map_Get = 4,
            Connection_Channel_MAp_Set = 5,
            Connection_Features_Get = 6,
            Connection_Get_Status = 7,
            Connection_Raw_Tx = 8
        }

        /// <summary>
        /// The numbering skips 3, so a received 3 casts to an unnamed value that matches none of
        /// these names.
        /// </summary>
        public enum ConnectionEvents
        {
            Status = 0,
            VersionIndication = 1,
            FeatureIndication = 2,
            Disconnected = 4
        }

        /// <summary>
        /// Commands of the AttributeClient class. BGCommands reads the result of each request it
        /// sends with these from payload bytes 1 and 2 of the reply.
        /// </summary>
        public enum AttributeClientID
        {
            Attclient_Find_By_Type_Value = 0,
            Attclient_Read_By_Group_Type = 1,
            Attclient_Read_By_Type = 2,
            Attclient_Find_Information = 3,
            Attclient_Read_By_Handle = 4,
            Attclient_Attribute_Write = 5,
            Attclient_Write_Command = 6,
            Attclient_Indicate_Confirm = 7,
            Attclient_Read_Long = 8,
            Attclient_Prepare_Write = 9,
            Attclient_Execute_Write = 10,
            Attclient_Read_Multiple = 11
        }

        public enum AttributeClientEvents
        {
            Indicated = 0,
            Procedure_Completed = 1,
            Group_Found = 2,
            Find_Information_Found = 4,
            Attribute_Value = 5,
            Read_Multiple_Response = 6
        }

        public enum SecurityManagerID
        {
            Sm_Encrypt_Start = 0,
            Sm_Set_Bondable_Mode = 1,
            Sm_Delete_Bonding = 2,
            Sm_Set_Parameters = 3,
            Sm_Passkey_Entry = 4,
            Sm_Get_Bonds = 5,
            Sm_Set_Oob_Data = 6,
            Sm_Whitelist_Bonds = 7
        }

        /// <summary>
        /// Commands of the GenericAccessProfile class. BGCommands uses Gap_Set_Mode, Gap_Discover,
        /// Gap_Connect_Direct, Gap_End_Procedure, Gap_Set_Scan_Parameters and
        /// Gap_Set_Adv_Parameters.
        /// </summary>
        public enum GapID
        {
            Gap_Set_Privacy_Flags = 0,
            Gap_Set_Mode = 1,
            Gap_Discover = 2,
            Gap_Connect_Direct = 3,
            Gap_End_Procedure = 4,
            Gap_Connect_Selective = 5,
            Gap_Set_Filtering = 6,
            Gap_Set_Scan_Parameters = 7,
            Gap_Set_Adv_Parameters = 8,
            Gap_Set_Adv_Data = 9,
            Gap_Set_Directed_Connectable_Mode = 10
        }

        public enum GapEvents
        {
            Gap_Scan_Response = 0
        }


        /// <summary>
        /// Commands of the System class; System_Hello and System_Reset are the ones BGCommands
        /// sends.
        /// </summary>
        public enum SystemMessageID
        {
            System_Reset = 0,
            System_Hello = 1,
            System_Address = 2,
            System_Reg_Write = 3,
            System_Reg_Read = 4,
            System_Get_Counters = 5,
            System_Get_Connections = 6,
            System_Read_Memory = 7,
            System_Get_Info = 8,
            System_Endpoint_Tx = 9,
            System_Whitelist_Append = 10,
            System_Whitelist_Remove = 11,
            System_Whitelist_Clear = 12,
            System_Endpoint_Rx = 13,
            System_Endpoint_Set_Watermarks = 14,
            System_Aes_Setkey = 15,
            System_Aes_Encrypt = 16,
            System_Aes_decrypt = 17
        }

        public enum SystemEvents
        {
            Boot = 0,
            Endpoint_Watermark_Rx = 2,
            Endpoint_Watermark_Tx = 3,
            Script_Error = 4,
            No_License_Key = 5,
            Protocol_Error = 6
        }


        public enum HardwareID
        {
            Hardware_Io_Port_Config_Irq = 0,
            Hardware_Set_Soft_Timer = 1,
            Hardware_Adc_Read = 2,
            Hardware_Io_Port_Config_Direction = 3,
            Hardware_Io_Port_Config_Function = 4,
            Hardware_Io_Port_Config_Pull = 5,
            Hardware_Io_Port_Write = 6,
            Hardware_Io_Port_Read = 7,
            Hardware_Spi_Config = 8,
            Hardware_Spi_Transfer = 9,
            Hardware_I2c_Read = 10,
            Hardware_I2c_Write = 11,
            Hardware_Set_Txpower = 12,
            Hardware_Timer_Comparator = 13,
            Hardware_Io_Port_Irq_Enable = 14,
            Hardware_Io_Port_Irq_Direction = 15,
            Hardware_Analog_Comparator_Enable = 16,
            Hardware_Analog_Comparator_Read = 17,
            Hardware_Analog_Comparator_Config_Irq = 18,
            Hardware_Set_Rxgain = 19,
            Hardware_Usb_Enable = 20
        }

        /// <summary>
        /// Distinguishes how an attribute value arrived. The values form a plain sequence, not bit
        /// flags, so they cannot be combined.
        /// </summary>
        public enum AttributeValueType
        {
            Value_Type_Read = 0x00,
            Value_Type_Notify = 0x01,
            Value_Type_Indicate = 0x02,
            Value_Type_Read_By_Type = 0x03,
            Value_Type_Read_Blob = 0x04,
            Value_Type_Read_Indicate_Rsp_Req = 0x05
        }

        public enum ScanHeaderType
        {
            Connectable_Advertisement = 0x00,
            Non_Connectable_Advetisement = 0x02,
            Scan_Response = 0x04,
            Discoverable = 0x06
        }

        /// <summary>
        /// Bit mask of advertising channels. Channels_37_And_38 (0x03) and Channels_39 (0x04) share
        /// no bits, and together they make Channels_All (0x07). Gap_SetAdvertiseParameters sends
        /// the value as a single byte.
        /// </summary>
        public enum AdvertChannelMask
        {
            Channels_All = 0x07,
            Channels_37_And_38 = 0x03,
            Channels_39 = 0x04
        }

        /// <summary>
        /// Marked [Flags] so several states can be combined with bitwise OR and tested with a mask;
        /// for example, Connected plus Encrypted is 0x03.
        /// </summary>
        [Flags]
        public enum ConnectionStatusFlags
        {
            Connected = 0x01,
            Encrypted = 0x02,
            Completed = 0x04,
            Parameters_Change = 0x08
        }


        /// <summary>
        /// Sent as one byte by both Gap_SetMode and Gap_StartScanning.
        /// </summary>
        public enum GapDiscoverMode
        {
            Non_Discoverable = 0,
            Limited_Discoverable = 1,
            General_Discoverable = 2,
            Broadcast_Discoverable = 3,
            UserData_Discoverable = 4,
            Enhananced_Discoverable =5
        }

        /// <summary>
        /// Second byte of the Gap_SetMode payload.
        /// </summary>
        public enum GapConnectMode
        {
            Non_Connectable = 0,
            Directed_Connectable = 1,
            Undirected_Connectable= 2,
            Scannable_Non_Connectable = 3
        }

        /// <summary>
        /// The byte written right after the six address bytes in Gap_ConnectDirect.
        /// </summary>
        public enum AddressType
        {
            Public_Address = 0,
            Random_Address = 1
        }




        /// <summary>
        /// Codes of the type byte in each advertisement data structure; AdvertisementData.Parse
        /// casts that byte to this enum and switches on it. Members are not listed in numeric
        /// order, for instance 0x17 to 0x1E come after 0x26. Because every value is explicit,
        /// declaration order has no effect.
        /// </summary>
        public enum ADType
        {
            Flags = 0x01,
            Incomplete_List_Of_16Bit_Service_UUID = 0x02,
            Complete_List_Of_16Bit_Service_UUID = 0x03,
            Incomplete_List_Of_32Bit_Service_UUID = 0x04,
            Complete_List_Of_32Bit_Service_UUID = 0x05,
            Incomplete_List_Of_128Bit_Service_UUID = 0x06,
            Complete_List_Of_128Bit_Service_UUID = 0x07,
            Shortened_Local_Name = 0x08,
            Compete_Local_Name = 0x09,
            Tx_Power_Level = 0x0A,
            Class_Of_Device = 0x0D,
            Simple_Pairing_Hash = 0x0E,
            Simple_Pairing_Randomiser = 0x0F,
            Device_ID = 0x10,
            Security_Manager_Out_Of_Band_Flags = 0x11,
            Slave_Connection_Interval_Range = 0x12,
            List_16Bit_Service_Solicitation_UUID = 0x14,
            List_32Bit_Service_Solicitation_UUID = 0x1F,
            List_128Bit_Service_Solicitation_UUID = 0x15,
            Service_Data_16Bit_UUID = 0x16,
            Service_Data_32Bit_UUID = 0x20,
            Service_data_128Bit_UUID = 0x21,
            LE_Secure_Connections_Confirmation_Value = 0x22,
            LE_Secure_Connections_Random_Value = 0x23,
            URI = 0x24,
            Indoor_Positioning = 0x25,
            Transport_Discovery_Data = 0x26,
            Public_Target_Address  = 0x17,
            Random_Target_Address = 0x18,
            Appearance = 0x19,
            Advertising_Interval = 0x1A,
            LE_Bluetooth_Device_Address  = 0x1B,
            LE_Role = 0x1C,
            Simple_Pairing_Hash_256 = 0x1D,
            Simple_Pairing_Randomiser_256 = 0x1E,
            Information_Date_3D = 0x3D,
            Manufacturer_Specific_Data = 0xFF
        }
    }
}
