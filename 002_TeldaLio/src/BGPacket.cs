/*
 * Represents one protocol frame as message type, class, command number and payload, and converts
 * between frames and bytes. SplitBytesIntoPackets cuts a received byte stream into whole frames
 * using the length byte in each header. It hands back the trailing bytes of an incomplete frame
 * through LeftOver, and the caller must pass that same variable on the next call so the frame can
 * be completed. EncodePacketIntoBytes writes the same four-byte header back out in front of the
 * payload.
 */
using System;
using System.Linq;


namespace TeldaLio
{
    class BGPacket: BGBase
    {

        private MessageType _MessageType;
        private ClassID _ClassID;
        private int _CommandID;
        /// <summary>
        /// Stored exactly as the constructor receives it, so the packet shares the array with
        /// whoever created it.
        /// </summary>
        private byte[] _Payload;


        #region Accessors



        public MessageType TheMessageType
        {
            get
            {
                return _MessageType;
            }
        }
        public ClassID TheClassID
        {
            get
            {
                return _ClassID;
            }
        }
        public int TheCommandID
        {
            get
            {
                return _CommandID;
            }
        }
        public byte[] ThePayload
        {
            get
            {
                return _Payload;
            }
        }

        #endregion
        #region Constructor
        public BGPacket(MessageType MessageType, ClassID ClassID, int CommandID, byte[] Payload)
        {
            _MessageType = MessageType;
            _ClassID = ClassID;
            _CommandID = CommandID;
            _Payload = Payload;
        }
        #endregion

        #region Statics

        /// <summary>
        /// Example: LeftOver holds 80 03 06 and RawBytes holds 00 01 02 03. The combined 7 bytes
        /// have payload length 3 at index 1, and 4 + 3 fits in 7, so one packet with payload 01 02
        /// 03 is returned and LeftOver ends null. The caller's RawBytes array is not modified,
        /// because a new combined array is built.
        /// </summary>
        public static BGPacket[] SplitBytesIntoPackets(byte[] RawBytes, ref byte[] LeftOver)
        {
            BGPacket[] ReturnPackets = new BGPacket[0];
            int i = 0;
            int PayloadLength = 0;

            #region Combine the leftover bytes from last time with this packets bytes
            if (LeftOver != null)
            {
                byte[] ProcessingBytes = (byte[])RawBytes.Clone();

                RawBytes = new byte[LeftOver.Length + RawBytes.Length];
                Array.Copy(LeftOver, 0, RawBytes, 0, LeftOver.Length);
                Array.Copy(ProcessingBytes, 0, RawBytes, LeftOver.Length, ProcessingBytes.Length);
                // Cleared here so that after the call it is non-null only when this call leaves an
                // unfinished frame.
                LeftOver = null;
            }
            #endregion
            #region Split the bytes into Packets

            while (i < RawBytes.Length)
            {
                bool GoodPacket = false;

                if (i + HEADER_SIZE <= RawBytes.Length) //Should have minimum of 4 bytes left in case of next Header
                {

                    PayloadLength = RawBytes[i + 1];

                    //Does this packet fit fully in the bytes we got?
                    if (i + HEADER_SIZE + PayloadLength <= RawBytes.Length)
                    {
                        BGPacket ThisPacket = ParseBytesToPacket(RawBytes, i);
                        ResizePacketArray(ref ReturnPackets, ReturnPackets.Length + 1);
                        ReturnPackets[ReturnPackets.Length - 1] = ThisPacket;
                        i += HEADER_SIZE + PayloadLength;
                        GoodPacket = true;
                    }
                }


                // Reached when fewer than four bytes are left or the payload runs past the end.
                // Everything from i on is kept for the next call, and i jumps to the end, which
                // ends the loop.
                if (!GoodPacket)
                {
                    //Packet didnt fit fully, return stub - Save bytes (header + partial payload)
                    LeftOver = new byte[RawBytes.Length - i];
                    Array.Copy(RawBytes, i, LeftOver, 0, RawBytes.Length - i);
                    i += LeftOver.Length;
                }

            }
            #endregion


            return ReturnPackets;
        }

        static BGPacket ParseBytesToPacket(byte[] RawBytes, int StartByte)
        {
            // The type bytes are cast without checks, so unknown values become unnamed enum
            // values.
            MessageType TempMsgType = (MessageType)RawBytes[StartByte];
            int PayloadLength = (int)RawBytes[StartByte + 1];
            ClassID TempClassID = (ClassID)RawBytes[StartByte + 2];
            int TempCommandID = (int)RawBytes[StartByte + 3];
            byte[] TempPayload;
            TempPayload = new byte[PayloadLength];
            Array.Copy(RawBytes, StartByte + HEADER_SIZE, TempPayload, 0, PayloadLength);
            return new BGPacket(TempMsgType, TempClassID, TempCommandID, TempPayload);
        }


        /// <summary>
        /// The payload must be at most 255 bytes, since its length is stored in one header byte.
        /// The payload is copied in after the header.
        /// </summary>
        public static byte[] EncodePacketIntoBytes(BGPacket ThisPacket)
        {
            byte[] ReturnBytes = new byte[ThisPacket.ThePayload.Length + HEADER_SIZE];

            ReturnBytes[0] = (byte)ThisPacket.TheMessageType;
            ReturnBytes[1] = (byte)ThisPacket._Payload.Length;
            ReturnBytes[2] = (byte)ThisPacket.TheClassID;
            ReturnBytes[3] = (byte)ThisPacket.TheCommandID;

            Array.Copy(ThisPacket._Payload, 0, ReturnBytes, HEADER_SIZE, ThisPacket._Payload.Length);

            return ReturnBytes;
        }

        /// <summary>
        /// SplitBytesIntoPackets grows the array by one per packet, so every earlier element is
        /// copied again each time.
        /// </summary>
        static void ResizePacketArray(ref BGPacket[] Packets, int newSize)
        {

            // First create a new, larger, array with the new specified size.

            Array NewArray = Array.CreateInstance(Packets.GetType().GetElementType(), newSize);

            // Next, find the smaller number - the old size or the new size, and copy that many
            // elements from the old array to the new one.

            int CopyCount = Math.Min(Packets.Length, newSize);

            if (CopyCount > 0)
                Array.Copy(Packets, NewArray, CopyCount);

            // Lastly, set the old array reference to the new array.

            Packets = (BGPacket[])NewArray;

        }

        #endregion
    }
}
