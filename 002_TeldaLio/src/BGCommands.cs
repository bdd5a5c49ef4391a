/*
 * Builds command frames for the device and exchanges them through one static BlueToothPort shared
 * by all methods. Each method fills a byte array with the four-byte header (message type 0,
 * payload length, class, command) followed by its parameters, with 16-bit values split low byte
 * first by % 256 and / 256. Most methods then call SendAndReceive and read a 16-bit result from
 * the reply payload; its position depends on the reply layout, and any nonzero byte there means
 * false. BTPort must be assigned before any command is called, since every method uses _BtPort
 * without a null check.
 */
using System;



namespace TeldaLio
{
    class BGCommands: BGBase
    {

        /// <summary>
        /// Static, so one port serves every caller, and the last value assigned to BTPort wins.
        /// </summary>
        private static BlueToothPort _BtPort;

        /// <summary>
        /// Write-only with no getter, so only this class reads the port.
        /// </summary>
        public static BlueToothPort BTPort
        {
            set
            {
                _BtPort = value;
            }
        }


        #region AttributeClient

        /// <summary>
        /// Payload length 8 is the connection handle (1), the start and end handles (2 each), the
        /// UUID length (1) and the UUID (2). Example: StartHandle 1, EndHandle 0xFFFF and UUID
        /// 0x1234 put 01 00 FF FF at indexes 5 to 8, 2 at index 9 and 34 12 at indexes 10 and 11.
        /// </summary>
        public static bool AtributeClient_ReadByGroupType(byte ConnectionHandle, UInt16 StartHandle, UInt16 EndHandle, UInt16 UUID)
        {
            byte[] Buffer = new byte[12];
            Buffer[0] = 0;
            Buffer[1] = 8;
            Buffer[2] = (byte)ClassID.AttributeClient;
            Buffer[3] = (byte)AttributeClientID.Attclient_Read_By_Group_Type;
            Buffer[4] = ConnectionHandle;
            Buffer[5] = (byte)(StartHandle % 256);
            Buffer[6] = (byte)(StartHandle / 256);
            Buffer[7] = (byte)(EndHandle % 256);
            Buffer[8] = (byte)(EndHandle / 256);
            // The UUID length byte. Only 16-bit UUIDs can be passed, so it is fixed at 2.
            Buffer[9] = 2;
            Buffer[10] = (byte)(UUID % 256);
            Buffer[11] = (byte)(UUID / 256);


            BGPacket ReturnPacket;
            // The first reply payload byte is skipped, and bytes 1 and 2 form the result. A reply
            // with fewer than three payload bytes throws IndexOutOfRangeException there rather
            // than returning false.
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[1] != 0 || ReturnPacket.ThePayload[2] != 0)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Same frame as AtributeClient_ReadByGroupType apart from the command number in byte 3.
        /// </summary>
        public static bool AtributeClient_ReadByType(byte ConnectionHandle, UInt16 StartHandle, UInt16 EndHandle, UInt16 UUID)
        {
            byte[] Buffer = new byte[12];
            Buffer[0] = 0;
            Buffer[1] = 8;
            Buffer[2] = (byte)ClassID.AttributeClient;
            Buffer[3] = (byte)AttributeClientID.Attclient_Read_By_Type;
            Buffer[4] = ConnectionHandle;
            Buffer[5] = (byte)(StartHandle % 256);
            Buffer[6] = (byte)(StartHandle / 256);
            Buffer[7] = (byte)(EndHandle % 256);
            Buffer[8] = (byte)(EndHandle / 256);
            Buffer[9] = 2;
            Buffer[10] = (byte)(UUID % 256);
            Buffer[11] = (byte)(UUID / 256);


            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[1] != 0 || ReturnPacket.ThePayload[2] != 0)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Payload length 5: the connection handle plus start and end handles, with no UUID filter.
        /// </summary>
        public static bool AttributeClient_FindInfo(byte ConnectionHandle, UInt16 StartHandle, UInt16 EndHandle)
        {
            byte[] Buffer = new byte[9];
            Buffer[0] = 0;
            Buffer[1] = 5;
            Buffer[2] = (byte)(ClassID.AttributeClient);
            Buffer[3] = (byte)(AttributeClientID.Attclient_Find_Information);
            Buffer[4] = ConnectionHandle;
            Buffer[5] = (byte)(StartHandle % 256);
            Buffer[6] = (byte)(StartHandle / 256);
            Buffer[7] = (byte)(EndHandle % 256);
            Buffer[8] = (byte)(EndHandle / 256);

            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;

            //Check result code
            if (ReturnPacket.ThePayload[1] != 0 || ReturnPacket.ThePayload[2] != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The payload is 4 bytes plus the value: the connection handle, a two-byte attribute
        /// handle and one length byte. Both length fields are single bytes, so Value must be at
        /// most 251 bytes for them to be correct. A null Value throws before anything is sent.
        /// </summary>
        public static bool AttributeClient_AttributeWrite(byte ConnectionHandle, UInt16 AttributeHandle, byte[] Value)
        {
            byte[] Buffer = new byte[8 + Value.Length];
            Buffer[0] = 0;
            Buffer[1] = (byte)(4 + Value.Length);
            Buffer[2] = (byte)(ClassID.AttributeClient);
            Buffer[3] = (byte)(AttributeClientID.Attclient_Attribute_Write);
            Buffer[4] = ConnectionHandle;
            Buffer[5] = (byte)(AttributeHandle % 256);
            Buffer[6] = (byte)(AttributeHandle / 256);
            Buffer[7] = (byte)Value.Length;
            Array.Copy(Value, 0, Buffer, 8, Value.Length);

            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;

            //Check result code
            if (ReturnPacket.ThePayload[1] != 0 || ReturnPacket.ThePayload[2] != 0)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Same layout as AttributeClient_AttributeWrite; only the command number in byte 3
        /// differs.
        /// </summary>
        public static bool AttributeClient_Write(byte ConnectionHandle, UInt16 AttributeHandle, byte[] Value)
        {
            byte[] Buffer = new byte[8 + Value.Length];
            Buffer[0] = 0;
            Buffer[1] = (byte)(4 + Value.Length);
            Buffer[2] = (byte)(ClassID.AttributeClient);
            Buffer[3] = (byte)(AttributeClientID.Attclient_Write_Command);
            Buffer[4] = ConnectionHandle;
            Buffer[5] = (byte)(AttributeHandle % 256);
            Buffer[6] = (byte)(AttributeHandle / 256);
            Buffer[7] = (byte)Value.Length;
            Array.Copy(Value, 0, Buffer, 8, Value.Length);

            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;

            //Check result code
            if (ReturnPacket.ThePayload[1] != 0 || ReturnPacket.ThePayload[2] != 0)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region AttributeDatabase
        /// <summary>
        /// The response payload holds the handle and offset first, so the result is read from
        /// bytes 4 and 5. Byte 6 is the value's length, and everything from byte 7 to the end is
        /// returned as the value.
        /// </summary>
        public static bool AttributeDatabase_Read(UInt16 Handle, UInt16 Offset, out byte[] Value)
        {
            // Stays null whenever false is returned, so callers must test the return value before
            // using it.
            Value = null;
            byte[] Buffer = new byte[0x08];
            Buffer[0] = 0;
            Buffer[1] = 0x04;
            Buffer[2] = (byte)ClassID.AttributeDatabase;
            Buffer[3] = (byte)AttributeDatabaseID.Attributes_Read;

            //handle
            Buffer[4] = (byte)(Handle % 256);
            Buffer[5] = (byte)(Handle / 256);

            //Offset
            Buffer[6] = (byte)(Offset % 256);
            Buffer[7] = (byte)(Offset / 256);

            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[4] != 0 || ReturnPacket.ThePayload[5] != 0)
            {
                return false;
            }

            int Index = 7;
            // The value length comes from the payload length minus 7, not from the length byte at
            // index 6. Example: a 10-byte payload yields a 3-byte value copied from indexes 7 to
            // 9.
            Value = new byte[ReturnPacket.ThePayload.Length - Index];
            Array.Copy(ReturnPacket.ThePayload, Index, Value, 0, Value.Length);

            return true;
        }

        /// <summary>
        /// Unlike the attribute client writes, there is no connection handle: the payload is the
        /// handle, the offset, the length and then the value.
        /// </summary>
        public static bool AttributeDatabase_Write(UInt16 Handle, UInt16 Offset, byte[] Value)
        {
            byte[] Buffer = new byte[8 + Value.Length];
            Buffer[0] = 0;
            Buffer[1] = (byte)(4 + Value.Length);
            Buffer[2] = (byte)(ClassID.AttributeDatabase);
            Buffer[3] = (byte)(AttributeDatabaseID.Attributes_Write);
            Buffer[4] = (byte)(Handle % 256);
            Buffer[5] = (byte)(Handle / 256);
            // Offset is written as one byte, so only offsets 0 to 255 reach the device as given,
            // because the cast drops the higher bits.
            Buffer[6] = (byte)Offset;
            Buffer[7] = (byte)(Value.Length);
            Array.Copy(Value, 0, Buffer, 8, Value.Length);


            BGPacket ReturnPacket;
            // This reply is read with its result in the first two payload bytes, with nothing
            // before it.
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;

            //Check result code
            if (ReturnPacket.ThePayload[0] != 0 || ReturnPacket.ThePayload[1] != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses NotifyValue instead of SendAndReceive, so no reply payload is checked; the return
        /// value is whatever NotifyValue reports.
        /// </summary>
        public static bool AttributeDatabase_Send(UInt16 Handle, byte[] Value)
        {
            byte[] Buffer = new byte[8 + Value.Length];
            Buffer[0] = 0;
            Buffer[1] = (byte)(4 + Value.Length);
            Buffer[2] = (byte)(ClassID.AttributeDatabase);
            Buffer[3] = (byte)(AttributeDatabaseID.Attributes_Send);
            Buffer[4] = 255;
            Buffer[5] = (byte)(Handle % 256);
            Buffer[6] = (byte)(Handle / 256);
            Buffer[7] = (byte)(Value.Length);
            Array.Copy(Value, 0, Buffer, 8, Value.Length);

            if (!_BtPort.NotifyValue(Buffer))
                return false;

            return true;
        }
        #endregion

        #region Connection


        /// <summary>
        /// The result is read after the echoed handle.
        /// </summary>
        public static bool Connection_Disconnect(byte Handle)
        {
            byte[] Buffer = new byte[0x05];
            Buffer[0] = 0;
            // The payload is the single connection handle byte.
            Buffer[1] = 0x01;
            Buffer[2] = (byte)ClassID.Connection;
            Buffer[3] = (byte)ConnectionID.Connection_Disconnect;
            Buffer[4] = Handle;


            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[1] != 0 || ReturnPacket.ThePayload[2] != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Payload length 9 is the handle plus four 16-bit values, each low byte first. Example:
        /// IntervalMin 400 (0x0190) becomes 0x90 at index 5 and 0x01 at index 6.
        /// </summary>
        public static bool Connection_UpdateParamters(byte Handle, ushort IntervalMin, ushort IntervalMax, ushort Latency, ushort Timeout)
        {
            byte[] Buffer = new byte[13];
            Buffer[0] = 0;
            Buffer[1] = 9;
            Buffer[2] = (byte)ClassID.Connection;
            Buffer[3] = (byte)ConnectionID.Connection_update;
            Buffer[4] = Handle;
            Buffer[5] = (byte)(IntervalMin % 256);
            Buffer[6] = (byte)(IntervalMin / 256);
            Buffer[7] = (byte)(IntervalMax % 256);
            Buffer[8] = (byte)(IntervalMax / 256);
            Buffer[9] = (byte)(Latency % 256);
            Buffer[10] = (byte)(Latency / 256);
            Buffer[11] = (byte)(Timeout % 256);
            Buffer[12] = (byte)(Timeout / 256);

            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[1] != 0 || ReturnPacket.ThePayload[2] != 0)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Gap

        public static bool Gap_ConnectDirect(byte[] Address, AddressType Type, int MinInterval, int MaxInterval, int Timeout, int Latency, out byte Handle)
        {
            Handle = 0;
            // 0x13 is 19 bytes: the 4-byte header and a 15-byte (0x0f) payload made of a 6-byte
            // address at indexes 4 to 9, the address type at 10 and four 16-bit values at 11 to
            // 18.
            byte[] Buffer = new byte[0x13];

            Buffer[0] = 0;
            Buffer[1] = 0x0f;
            Buffer[2] = (byte)ClassID.GenericAccessProfile;
            Buffer[3] = (byte)GapID.Gap_Connect_Direct;
            // Address must be exactly 6 bytes. A shorter one leaves zero bytes before the type, a
            // longer one of up to 15 bytes is partly overwritten by the fields written after it,
            // and anything longer makes Array.Copy throw.
            Array.Copy(Address, 0, Buffer, 4, Address.Length);
            Buffer[10] = (byte)Type; //Address type
            // Each int parameter is split into two bytes, so only 0 to 65535 is sent intact. The
            // MSB line comes before the LSB line, but the low byte still lands at the lower index.
            Buffer[12] = (byte)(MinInterval / 256);//Min Interval MSB   
            Buffer[11] = (byte)(MinInterval % 256);//Min Interval LSB
            Buffer[14] = (byte)(MaxInterval / 256);//Max Interval MSB
            Buffer[13] = (byte)(MaxInterval % 256);//Max Interval LSB
            Buffer[16] = (byte)(Timeout / 256);//Timeout MSB
            Buffer[15] = (byte)(Timeout % 256);//Timeout LSB
            Buffer[18] = (byte)(Latency / 256);//Latency MSB   
            Buffer[17] = (byte)(Latency % 256);//Latency LSB
            
            BGPacket ReturnPacket;
            // The reply is read as a result in payload bytes 0 and 1 followed by the new
            // connection handle in byte 2. Handle stays 0 if any step fails.
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;

            //Check result code
            if (ReturnPacket.ThePayload[0] != 0 || ReturnPacket.ThePayload[1] != 0)
                return false;

            //Get Connection Handle
            Handle = ReturnPacket.ThePayload[2];

            return true;
        }
     


        /// <summary>
        /// Payload length 5: two 16-bit interval values, low byte first, and the channel mask byte.
        /// </summary>
        public static bool Gap_SetAdvertiseParameters(ushort MinIntervalTime, ushort MaxIntervalTime, AdvertChannelMask Channels)
        {
            byte[] Buffer = new byte[9];
            Buffer[0] = 0;
            Buffer[1] = 0x05;
            Buffer[2] = (byte)ClassID.GenericAccessProfile;
            Buffer[3] = (byte)GapID.Gap_Set_Adv_Parameters;
            Buffer[4] = (byte)(MinIntervalTime % 256);
            Buffer[5] = (byte)(MinIntervalTime / 256);
            Buffer[6] = (byte)(MaxIntervalTime % 256);
            Buffer[7] = (byte)(MaxIntervalTime / 256);
            Buffer[8] = (byte)Channels;


            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[0] != 0 || ReturnPacket.ThePayload[1] != 0)
            {
                return false;
            }
                return true;
        }

        /// <summary>
        /// The payload is the discover mode byte followed by the connect mode byte, both taken
        /// directly from the enum values.
        /// </summary>
        public static bool Gap_SetMode(GapDiscoverMode DiscoverMode, GapConnectMode ConnectMode)
        {
            byte[] Buffer = new byte[0x06];

            Buffer[0] = 0;
            Buffer[1] = 0x02;
            Buffer[2] = (byte)ClassID.GenericAccessProfile;
            Buffer[3] = (byte)GapID.Gap_Set_Mode;
            Buffer[4] = (byte)DiscoverMode; //Discover Mode
            Buffer[5] = (byte)ConnectMode; //Connect Mode


            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[0] != 0 || ReturnPacket.ThePayload[1] != 0)
            {
                return false;
            }
                return true;
        }

        public static bool Gap_SetScanParameters(ushort ScanInterval, ushort ScanWindow, bool ScanActive)
        {
            byte[] Buffer = new byte[9];

            Buffer[0] = 0;
            Buffer[1] = 0x05;
            Buffer[2] = (byte)ClassID.GenericAccessProfile;
            Buffer[3] = (byte)GapID.Gap_Set_Scan_Parameters;
            Buffer[4] = (byte)(ScanInterval % 256);//Scan Interval
            Buffer[5] = (byte)(ScanInterval / 256);//Scan Interval
            Buffer[6] = (byte)(ScanWindow % 256);//Scan Window
            Buffer[7] = (byte)(ScanWindow / 256);//Scan Window
            // Active scanning is sent as 1 and passive as 0.
            if (!ScanActive)
                Buffer[8] = 0;
            else
                Buffer[8] = 1;


            // Success here is judged from payload byte 1 alone.
            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[1] != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The discover mode is sent as one byte, and the reply is judged from payload byte 1
        /// alone, as in Gap_SetScanParameters.
        /// </summary>
        public static bool Gap_StartScanning(GapDiscoverMode Mode)
        {
            byte[] Buffer = new byte[0x05];

            Buffer[0] = 0;
            Buffer[1] = 0x01;
            Buffer[2] = (byte)ClassID.GenericAccessProfile;
            Buffer[3] = (byte)GapID.Gap_Discover;
            Buffer[4] = (byte)Mode;


            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[1] != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// No payload follows.
        /// </summary>
        public static bool Gap_StopScanning()
        {
            // Header only: a zero payload length, four bytes in all.
            byte[] Buffer = new byte[4];

            Buffer[0] = 0;
            Buffer[1] = 0x00;
            Buffer[2] = (byte)ClassID.GenericAccessProfile;
            Buffer[3] = (byte)GapID.Gap_End_Procedure;


            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.ThePayload[1] != 0)
            {
                return false;
            }
                return true;
        }

        #endregion

        #region Hardware

        /// <summary>
        /// Power is cast to one byte, so only its low 8 bits are sent; for example, -1 becomes 255.
        /// The reply is not inspected, so true means only that SendAndReceive succeeded.
        /// </summary>
        public static bool Hardware_SetTxPower(int Power)
        {
            byte[] Buffer = new byte[5];
            Buffer[0] = 0;
            Buffer[1] = 1;
            Buffer[2] = (byte)ClassID.Hardware;
            Buffer[3] = (byte)HardwareID.Hardware_Set_Txpower;
            Buffer[4] = (byte)Power;

            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;

            return true;

        }


        #endregion

        #region Security

        /// <summary>
        /// Sends 1 to allow bonding and 0 to refuse it. As with Hardware_SetTxPower, the reply
        /// payload is not checked.
        /// </summary>
        public static bool Security_SetBondable(bool Allowed)
        {
            byte[] Buffer = new byte[5];
            Buffer[0] = 0;
            Buffer[1] = 1;
            Buffer[2] = (byte)ClassID.SecurityManager;
            Buffer[3] = (byte)SecurityManagerID.Sm_Set_Bondable_Mode;
            if (Allowed)
                Buffer[4] = 1;
            else
                Buffer[4] = 0;
        

            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;

                return true;
        }



        #endregion

        #region System

        public static bool System_AddressGet()
        {
            byte[] Buffer = new byte[0x04];

            Buffer[0] = 0;
            Buffer[1] = 0;
            Buffer[2] = (byte)ClassID.System;
            Buffer[3] = (byte)SystemMessageID.System_Hello;


            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;

            return true;

        }

        /// <summary>
        /// Success is judged by the reply's class and command matching the request rather than by a
        /// result code, so a reply of any other kind counts as failure.
        /// </summary>
        public static bool System_Hello()
        {
            byte[] Buffer = new byte[0x04];

            Buffer[0] = 0;
            Buffer[1] = 0;
            Buffer[2] = (byte)ClassID.System;
            Buffer[3] = (byte)SystemMessageID.System_Hello;


            BGPacket ReturnPacket;
            if (!_BtPort.SendAndReceive(Buffer, out ReturnPacket))
                return false;


            //Check result code
            if (ReturnPacket.TheClassID != ClassID.System
                || ReturnPacket.TheCommandID != (int)SystemMessageID.System_Hello)
            {
                return false;
            }

                return true;

        }

        /// <summary>
        /// Uses SendOnly, so no reply is awaited and the return value reflects only SendOnly's
        /// result.
        /// </summary>
        public static bool System_Reset()
        {
            byte[] Buffer = new byte[5];
            Buffer[0] = 0;
            Buffer[1] = 1;
            Buffer[2] = (byte)ClassID.System;
            Buffer[3] = (byte)SystemMessageID.System_Reset;
            Buffer[4] = 0;


            if (!_BtPort.SendOnly(Buffer))
                return false;

            return true;
        }


        #endregion

    }
}
