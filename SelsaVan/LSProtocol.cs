/*
 * Builds FRAMEUSB request frames for SDO reads and writes of one index and subindex, and returns
 * them to the caller without sending anything. Every frame carries the same command, function code
 * and message type. Read frames leave ProtocolCtrl at 0 and set only a byte count. Write frames
 * set ProtocolCtrl to 0x80 and also store a value. The count, the index and multi-byte values are
 * put through the SWAP helpers, which reverse byte order. Every public member takes lockObj, and
 * because C# locks are re-entrant, WriteSdoArrByte and SendCmdDriveMov can call other members
 * while already holding it.
 */
using System;
using System.Text;

namespace SelsaVan
{
    public class LSProtocol
    {
        /// <summary>
        /// Only serializes calls on one instance; no other instance field exists, and each method
        /// builds and returns its own frame.
        /// </summary>
        private readonly object lockObj = new object();
        //读Sdo命令--8位
        public FRAMEUSB ReadSdoByte(UInt16 Idx, Byte SubIdx)
        {
            lock (lockObj)
            {


                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                // 0 marks a read request here; every write builder below sets 0x80 instead.
                m_FrameUsb.sd.ProtocolCtrl = 0;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                // The byte count goes out byte-swapped: SWAP16(1) gives 0x0100.
                m_FrameUsb.sd.NumberofBytes = SWAP16(1);

                // The 16-bit index is swapped, e.g. 0x2701 becomes 0x0127, while the one-byte
                // subindex needs no swapping and is stored as is.
                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                //此处不再发送数据

                return m_FrameUsb;
            }
        }


        //读sdo命令 32byte
        public FRAMEUSB ReadSdoDWord(UInt16 Idx, Byte SubIdx)
        {
            lock (lockObj)
            {
                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                m_FrameUsb.sd.ProtocolCtrl = 0;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                // Four bytes requested: SWAP16(4) stores 0x0400.
                m_FrameUsb.sd.NumberofBytes = SWAP16(4);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                return m_FrameUsb;
            }
        }


        //读sdo命令16位（2byte）
        public FRAMEUSB ReadSdoWord(UInt16 Idx, Byte SubIdx)
        {
            lock (lockObj)
            {

                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                m_FrameUsb.sd.ProtocolCtrl = 0;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                // Two bytes requested: SWAP16(2) stores 0x0200.
                m_FrameUsb.sd.NumberofBytes = SWAP16(2);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                //此处不再发送数据

                return m_FrameUsb;
            }
        }


        //读sdo命令
        public FRAMEUSB ReadSdoWordLen(UInt16 Idx, Byte SubIdx, UInt16 Len)
        {
            lock (lockObj)
            {
                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                m_FrameUsb.sd.ProtocolCtrl = 0;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                // The count comes from the caller instead of a fixed size, e.g. Len = 8 is stored
                // as 0x0800; a Len of 0 is passed through unchanged.
                m_FrameUsb.sd.NumberofBytes = SWAP16(Len);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                //此处不再发送数据

                return m_FrameUsb;
            }
        }


        /// <summary>
        /// Returns the WriteSdoWord frames for the argument (0x2701) and then the command (0x2700),
        /// to be sent in that order. Both nested calls re-enter lockObj on the same thread, so the
        /// pair is not interleaved with other calls on this instance.
        /// </summary>
        public FRAMEUSB[] SendCmdDriveMov(UInt16 nCmd, UInt16 nArg)
        {
            lock (lockObj)
            {

                //将正确的位置写入自定义地址，转换为大端
                FRAMEUSB argFrame = WriteSdoWord(0x2701, 0x00, nArg);

                //发送命令
                FRAMEUSB cmdFrame = WriteSdoWord(0x2700, 0x00, nCmd);

                return new FRAMEUSB[] { argFrame, cmdFrame };
            }
        }


        //字节交换
        public UInt16 SWAP16(UInt16 nValue)
        {
            lock (lockObj)
            {
                // Swaps the low and high byte: 0x1234 gives (0x34 << 8) | 0x12 = 0x3412. Applying
                // it twice returns the original value.
                return ((UInt16)(((nValue & 0xFF) << 8) | ((nValue & 0xFF00) >> 8)));
            }
        }


        public UInt32 SWAP32(UInt32 nValue)
        {
            lock (lockObj)
            {
                // Reverses all four bytes: 0x11223344 gives 0x44332211.
                return (((nValue & 0xFF) << 24) | ((nValue & 0xFF00) << 8) | ((nValue & 0xFF0000) >> 8) | ((nValue & 0xFF000000) >> 24));
            }
        }

        public Int32 SWAPI32(UInt32 nValue)
        {
            lock (lockObj)
            {
                // The same four-byte reversal as SWAP32, with the result reinterpreted as signed.
                // For example, 0x000000FF gives 0xFF000000, which reads as a negative Int32.
                return ((Int32)(((nValue & 0xFF) << 24) | ((nValue & 0xFF00) << 8) | ((nValue & 0xFF0000) >> 8) | ((nValue & 0xFF000000) >> 24)));
            }
        }

        public float SWAPFLOAT(float val)
        {
            lock (lockObj)
            {
                Byte[] temByte;
                Byte[] buf;
                // BitConverter yields the four bytes in the machine's own order. Reversing them
                // and rebuilding a float yields a value whose bit pattern is reversed, so its
                // numeric value is generally not the input's.
                temByte = System.BitConverter.GetBytes(val);

                buf = new byte[temByte.Length];
                buf[0] = temByte[3];
                buf[1] = temByte[2];
                buf[2] = temByte[1];
                buf[3] = temByte[0];
                return System.BitConverter.ToSingle(buf, 0);
            }
        }

        public Int16 SWAPI16(Int16 nValue)
        {
            lock (lockObj)
            {
                // The operands are promoted to int, so a negative input still works through the
                // masks. For example, -2 (0xFFFE) becomes 0xFEFF, which is -257 as Int16.
                return ((Int16)(((nValue & 0xFF) << 8) | ((nValue & 0xFF00) >> 8)));
            }
        }

        public Int32 SWAPI32(Int32 nValue)
        {

            lock (lockObj)
            {
                // Because 0xFF000000 is a uint literal, that term is computed as long; the
                // combined result is then cast back to Int32. For example, 0x01020304 gives
                // 0x04030201.
                return ((Int32)(((nValue & 0xFF) << 24) | ((nValue & 0xFF00) << 8) | ((nValue & 0xFF000000) >> 24) | ((nValue & 0xFF0000) >> 8)));
            }
        }


        //写Sdo命令--8位
        public FRAMEUSB WriteSdoByte(UInt16 Idx, Byte SubIdx, Byte Value)
        {
            lock (lockObj)
            {
                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                // 0x80 is set on every write frame, which is what separates these frames from the
                // read frames built above.
                m_FrameUsb.sd.ProtocolCtrl = 0x80;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                m_FrameUsb.sd.NumberofBytes = SWAP16(1);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                // One byte needs no swapping, so the value is stored directly.
                m_FrameUsb.sd.DataByte = Value;

                return m_FrameUsb;
            }
        }


        //写Sdo--32位
        public FRAMEUSB WriteSdoDWord(UInt16 Idx, Byte SubIdx, UInt32 Value)
        {
            lock (lockObj)
            {
                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                m_FrameUsb.sd.ProtocolCtrl = 0x80;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                m_FrameUsb.sd.NumberofBytes = SWAP16(4);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                // Swapped like the count and index, e.g. 0x11223344 is stored as 0x44332211.
                m_FrameUsb.sd.DataDWord = SWAP32(Value);

                return m_FrameUsb;
            }
        }


        //写Sdo--32位
        public FRAMEUSB WriteSdoFloat(UInt16 Idx, Byte SubIdx, float Value)
        {
            lock (lockObj)
            {
                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                m_FrameUsb.sd.ProtocolCtrl = 0x80;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                m_FrameUsb.sd.NumberofBytes = SWAP16(4);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                // The float travels as its reversed bit pattern; see SWAPFLOAT.
                m_FrameUsb.sd.DataFloat = SWAPFLOAT(Value);

                return m_FrameUsb;
            }
        }


        //写Sdo命令--16位
        public FRAMEUSB WriteSdoWord(UInt16 Idx, Byte SubIdx, UInt16 Value)
        {
            lock (lockObj)
            {
                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                m_FrameUsb.sd.ProtocolCtrl = 0x80;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                m_FrameUsb.sd.NumberofBytes = SWAP16(2);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                // For example, Value 0x00FF is stored as 0xFF00.
                m_FrameUsb.sd.DataWord = SWAP16(Value);

                return m_FrameUsb;
            }
        }


        //写Sdo命令--16位
        public FRAMEUSB WriteSdoInt16(UInt16 Idx, Byte SubIdx, Int32 Value)
        {
            lock (lockObj)
            {

                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                m_FrameUsb.sd.ProtocolCtrl = 0x80;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                m_FrameUsb.sd.NumberofBytes = SWAP16(2);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                // The Int32 argument is cast to Int16 first, keeping only its low 16 bits. For
                // example, 70000 (0x11170) becomes 0x1170, which is 4464, before the bytes are
                // swapped.
                m_FrameUsb.sd.DataInt16 = SWAPI16((Int16)Value);

                return m_FrameUsb;
            }
        }


        //4个字节的操作
        public FRAMEUSB WriteSdoInt32(UInt16 Idx, Byte SubIdx, Int32 Value)
        {
            lock (lockObj)
            {
                FRAMEUSB m_FrameUsb = new FRAMEUSB();
                m_FrameUsb.CmdUsb = (byte)UsbCmd.E_FSUSB_CMD.E_FSUSB_CMD_SDO;

                m_FrameUsb.sd.FunCode = (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO; //requeset code. 使用CO报文来交换Sdo数据
                m_FrameUsb.sd.MEIType = (byte)CO.E_SDO_MEITYPE.E_SDO_MEITYPE_UPLOAD; //上传数据

                m_FrameUsb.sd.ProtocolCtrl = 0x80;

                m_FrameUsb.sd.NodeId = 0; //Node ID is not used.
                m_FrameUsb.sd.Reserved = 0;

                m_FrameUsb.sd.NumberofBytes = SWAP16(4);

                m_FrameUsb.sd.Index = SWAP16(Idx);
                m_FrameUsb.sd.SubIndex = SubIdx;

                // Uses the Int32 overload of SWAPI32, so no unsigned conversion is involved.
                m_FrameUsb.sd.DataInt32 = SWAPI32(Value);

                return m_FrameUsb;
            }
        }


        //写Sdo命令--字符数组
        public unsafe FRAMEUSB WriteSdoArrByte(UInt16 Idx, Byte SubIdx, char[] Value)
        {
            lock (lockObj)
            {
                // The same write frame as WriteSdoByte's, with the character count as NumberofBytes.
                FRAMEUSB m_FrameUsb = WriteSdoByte(Idx, SubIdx, 0);
                // WriteSdoByte supplies the write header with DataByte 0, and the count is then
                // replaced. The count is the full array length even when it exceeds the 40 bytes
                // copied below. A null Value throws here before anything is copied.
                m_FrameUsb.sd.NumberofBytes = SWAP16((UInt16)Value.Length);

                // One byte a character; sd.Data holds at most 40 of them.
                for (int i = 0; i < Value.Length && i < 40; i++)
                {
                    // Each char is narrowed to its low 8 bits. 'A' (0x41) keeps its value, but a
                    // char above 0xFF loses its high byte.
                    m_FrameUsb.sd.Data[i] = (byte)Value[i];
                }

                return m_FrameUsb;
            }
        }


        //读Sdo应答--字符串
        public unsafe string GetNameFromSdo(FRAMEUSB frm, UInt16 szData)
        {
            lock (lockObj)
            {
                StringBuilder name = new StringBuilder();
                // Reads min(szData, 40) bytes, widening each to a char. If szData is 0, the loop
                // does not run and an empty string is returned.
                for (int i = 0; i < szData && i < 40; i++)
                {
                    name.Append((char)frm.sd.Data[i]);
                }
                return name.ToString();
            }
        }
    }
} 
