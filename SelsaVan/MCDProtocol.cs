using System;
using System.Runtime.InteropServices;
namespace SelsaVan
{
    /// <summary>
    /// UsbCmd holds the values meant for FRAMEUSB.CmdUsb, which is the first byte of every frame.
    /// </summary>
    public class UsbCmd
    {
        public enum E_FSUSB_CMD
        {
            E_FSUSB_CMD_SDO = 0x01, // Report ID of SDO frames
        }
    }

    public class CO
    {
        public enum E_SDO_FUNCODE
        {
            E_SDO_FUNCODE_UPSDO = 0x2B, // Modbus encapsulated interface transport; 0xAB is its exception reply
        }
        public enum E_SDO_MEITYPE
        {
            E_SDO_MEITYPE_UPLOAD = 0x0D, // Modbus MEI type for CANopen general reference
        }
    }

    /// <summary>
    /// One 65-byte HID report: CmdUsb is the report ID, and sd and tcData are two views of the
    /// 64 bytes after it, overlapping as SDOREADWRITE's Data* views do.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct FRAMEUSB
    {
        [FieldOffset(0)]
        public byte CmdUsb;
        /// <summary>
        /// The SDO view uses bytes 1 to 52, and tcData uses bytes 1 to 64. The struct therefore
        /// spans 65 bytes, and the bytes past 52 belong only to the trace view.
        /// </summary>
        [FieldOffset(1)]
        public SDOREADWRITE sd;
        [FieldOffset(1)]
        public TRACECONFIGURATIONDATA tcData;
    };

    /// <summary>
    /// Pack = 1 with explicit offsets lays the fields out back to back with no padding, so the
    /// struct mirrors the byte stream exactly. The 12-byte header plus 40 data bytes gives 52
    /// bytes. Multi-byte fields are stored in host byte order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct SDOREADWRITE
    {
        [FieldOffset(0)]
        public byte FunCode;
        [FieldOffset(1)]
        public byte MEIType;
        [FieldOffset(2)]
        public byte ProtocolCtrl;
        [FieldOffset(3)]
        public byte Reserved;
        [FieldOffset(4)]
        public byte NodeId;
        /// <summary>
        /// Index sits at odd offset 5 and StartAddress at offset 8. Only the explicit offsets keep
        /// them where the byte stream puts them.
        /// </summary>
        [FieldOffset(5)]
        public ushort Index;
        [FieldOffset(7)]
        public byte SubIndex;
        [FieldOffset(8)]
        public ushort StartAddress;
        [FieldOffset(10)]
        public ushort NumberofBytes;
        /// <summary>
        /// A fixed buffer needs an unsafe context. Data covers offsets 12 to 51, and every typed
        /// Data* field below reuses its first 1, 2 or 4 bytes.
        /// </summary>
        [FieldOffset(12)]
        public unsafe fixed byte Data[40];
        [FieldOffset(12)]
        public byte DataByte;
        /// <summary>
        /// On a little-endian host, DataWord = 0x1234 leaves 0x34 in Data[0] and 0x12 in Data[1].
        /// Writing DataFloat and reading DataDWord returns the float's raw bits.
        /// </summary>
        [FieldOffset(12)]
        public ushort DataWord;
        [FieldOffset(12)]
        public uint DataDWord;
        [FieldOffset(12)]
        public sbyte DataSByte;
        [FieldOffset(12)]
        public short DataInt16;
        [FieldOffset(12)]
        public int DataInt32;
        [FieldOffset(12)]
        public float DataFloat;
    };

    /// <summary>
    /// Eight bytes in all, with one byte for each of the four channels.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TRACECONFIGURATION
    {
        [FieldOffset(0)]
        public byte FunCode;
        [FieldOffset(1)]
        public byte Control;
        [FieldOffset(2)]
        public ushort nCycleTime;
        [FieldOffset(4)]
        public byte Channel1;
        [FieldOffset(5)]
        public byte Channel2;
        [FieldOffset(6)]
        public byte Channel3;
        [FieldOffset(7)]
        public byte Channel4;
    };

    /// <summary>
    /// The first eight bytes match TRACECONFIGURATION, followed by the trigger fields, for 17 bytes
    /// in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TRACECONFIGURATIONTRIGGER
    {
        [FieldOffset(0)]
        public byte FunCode;
        [FieldOffset(1)]
        public byte Control;
        [FieldOffset(2)]
        public ushort nCycleTime;
        [FieldOffset(4)]
        public byte Channel1;
        [FieldOffset(5)]
        public byte Channel2;
        [FieldOffset(6)]
        public byte Channel3;
        [FieldOffset(7)]
        public byte Channel4;
        [FieldOffset(8)]
        public byte TriggerSource;
        [FieldOffset(9)]
        public byte TriggerEdge;
        [FieldOffset(10)]
        public byte TriggerPosition;
        /// <summary>
        /// TriggerLevel starts at offset 11, so the float is unaligned and must be read through
        /// this layout.
        /// </summary>
        [FieldOffset(11)]
        public float TriggerLevel;
        [FieldOffset(15)]
        public ushort nNumOfData;
    };
    /// <summary>
    /// Five bytes in all: three single bytes and an unaligned ushort at offset 3.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TRACETRIGGERDATAREQUEST
    {
        [FieldOffset(0)]
        public byte FunCode;
        [FieldOffset(1)]
        public byte Control;
        [FieldOffset(2)]
        public byte ChannelSelect;
        [FieldOffset(3)]
        public ushort Address;
    };
    /// <summary>
    /// A 4-byte header plus 60 data bytes is 64 bytes. That exactly fills the frame after the
    /// report ID.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TRACECONFIGURATIONDATA
    {
        [FieldOffset(0)]
        public byte FunCode;
        [FieldOffset(1)]
        public byte Control;
        [FieldOffset(2)]
        public byte Status;
        [FieldOffset(3)]
        public byte nLen;
        [FieldOffset(4)]
        public unsafe fixed byte data[60];
    };
    /// <summary>
    /// A 7-byte header plus 56 data bytes is 63 bytes, which still fits within the 64 frame bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TRACETRIGGERDATARESPONSE
    {
        [FieldOffset(0)]
        public byte FunCode;
        [FieldOffset(1)]
        public byte Control;
        [FieldOffset(2)]
        public byte Status;
        [FieldOffset(3)]
        public byte ChannelSelect;
        [FieldOffset(4)]
        public ushort Address;
        [FieldOffset(6)]
        public byte Len;
        [FieldOffset(7)]
        public unsafe fixed byte data[56];
    };
    /// <summary>
    /// It shares the same 7-byte header but carries 192 data bytes, 199 bytes in total. That
    /// exceeds the 64 bytes behind CmdUsb, so this struct cannot be overlaid on FRAMEUSB.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TRACETRIGGERDATARESPONSEDEBUG
    {
        [FieldOffset(0)]
        public byte FunCode;
        [FieldOffset(1)]
        public byte Control;
        [FieldOffset(2)]
        public byte Status;
        [FieldOffset(3)]
        public byte ChannelSelect;
        [FieldOffset(4)]
        public ushort Address;
        [FieldOffset(6)]
        public byte Len;
        [FieldOffset(7)]
        public unsafe fixed byte data[192];
    };
}
