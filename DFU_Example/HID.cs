/*
 * Wraps a USB HID connection to read and write drive parameters, each addressed by SDO index and
 * subindex. Read and Write each build a request frame with the protocol helper and send it through
 * one request/response call. They then check the reply's function code: the upload-SDO code marks
 * a normal reply, and 0xAB marks an error reply whose control byte ErrorCheck turns into an
 * exception. The HID handle is a single field that ConnectHID replaces and DisconnectHID clears,
 * so a caller must connect before Write, while Read reconnects by itself.
 */
using System;
using System.Linq;
using SelsaVan;
using System.Threading;

namespace DFU_Example
{
    class HID
    {
        /// <summary>
        /// Created without opening, so IsConnected reports false until ConnectHID opens a
        /// connection.
        /// </summary>
        private LSHid usb = new LSHid();
        private LSProtocol baseProtocol = new LSProtocol();
        /// <summary>
        /// Only IsConnected takes this lock; Read, Write, ConnectHID and DisconnectHID use or
        /// replace the handle without it.
        /// </summary>
        public object lockObj = new object();

        //UI 시스템 Log 기록하기
        public event SystemLogWriteDel SystemLogWriteEvent;
        public delegate void SystemLogWriteDel(string message);

        //HID Connect,Disconnect
        public void ConnectHID() //HID 연결부분
        {
            // Both branches end with a fresh handle that has been asked to open; when a handle
            // already exists, its connection is closed before the new one is created.
            if (usb != null)
            {
                usb.CloseConnection();
                usb = new LSHid();
                usb.OpenConnection();
            }
            else
            {
                usb = new LSHid();
                usb.OpenConnection();
            }
        }
        public void DisconnectHID()//HID 연결해제
        {
            // Setting the field to null makes IsConnected report false and lets the finalizer skip
            // a second close.
            if (usb != null)
            {
                usb.CloseConnection();
                usb = null;
            }
        }
        //destructor
        ~HID()
        {
            if (usb != null)
            {
                usb.CloseConnection();
            }
        }
        //HID Read,Write
        public object Read(INDEX pIdx, byte SubIdx)
        {
            try
            {
                object value = null;
                // Reconnects up to 10 times, 100 ms apart; if the device stays away, Read throws
                // the same error as Write.
                int retry = 0;
                while (!IsConnected() && retry++ < 10)
                {
                    DisconnectHID();
                    ConnectHID();
                    Thread.Sleep(100);
                }
                if (usb != null && usb.isOpenConnection())
                {
                    // The request is sent and its reply returned by this single call; the reply's
                    // function code decides which branch runs below.
                    FRAMEUSB frm = usb.ReadAndWriteToDevice(baseProtocol.ReadSdoDWord((ushort)pIdx, SubIdx));
                    if (frm.tcData.FunCode == (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO)
                    {//Read Response
                        // The switch below matches on the index carried in the reply after SWAP16,
                        // not on pIdx, so the device's echoed index decides whether the value is
                        // decoded.
                        ushort index = baseProtocol.SWAP16(frm.sd.Index);
                        ushort szData = baseProtocol.SWAP16(frm.sd.NumberofBytes);
                        if (frm.sd.ProtocolCtrl == 0) //정상
                        {
                            // Only the listed indexes are decoded. For example, ZADC_K_OFFSET + 1
                            // is 0x2121 and is read, while 0x2122 matches no case and throws. This
                            // set differs from the one Write accepts.
                            switch ((INDEX)index)
                            {
                                case INDEX.ADC_D_BKGND:
                                case INDEX.ADC_D_BKGND + 2:
                                case INDEX.ADC_D_BKGND + 4:
                                case INDEX.ADC_D_BKGND_Y:
                                case INDEX.ADC_D_BKGND_Y + 1:

                                case INDEX.ZADC_K_OFFSET:
                                case INDEX.ZADC_K_OFFSET + 1:

                                case INDEX.GDARM_EPOCTRL_T:
                                case INDEX.GDARM_EPOCTRL_T + 1:
                                    {
                                        value = baseProtocol.GetNameFromSdo(frm, szData);
                                    }
                                    break;
                                default:
                                    {
                                        throw new Exception("정의되지 않은 Parameter Read");
                                    }
                            }
                        }
                    }
                    else if (frm.tcData.FunCode == 0xAB)
                    {//Error Response
                        // Error codes 0x01 to 0x06 throw here; any other code returns, and Read
                        // then returns null.
                        ErrorCheck(frm.tcData.Control);
                    }
                }
                else
                {
                    throw new Exception("USB 통신 에러(연결안됨)");
                }
                // Null is also returned when the reply has any other function code or a nonzero
                // ProtocolCtrl.
                return value;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public bool Write(INDEX pIdx, byte SubIdx, Object Data)
        {
            try
            {
                // Unlike Read, Write does not try to reconnect; with no open connection it throws
                // at once.
                if (usb != null && usb.isOpenConnection())
                {
                    FRAMEUSB frm = new FRAMEUSB();
                    switch (pIdx)
                    {
                        case INDEX.ADC_D_BKGND:
                        case INDEX.ADC_D_BKGND + 1:
                        case INDEX.APP_VERSION:
                            {
                                // These indexes take the value as text: Data goes through
                                // Convert.ToString and is sent as its characters.
                                frm = usb.ReadAndWriteToDevice(baseProtocol.WriteSdoArrByte((ushort)pIdx, SubIdx, Convert.ToString(Data).ToCharArray()));
                            }
                            break;
                        case INDEX.ADC_D_BKGND_Y:
                        case INDEX.ADC_D_BKGND_Y + 1:
                        case INDEX.ADC_D_OPTION:
                        case INDEX.ADC_K_POSZ:
                            {
                                // Convert.ToUInt16 throws for values outside 0 to 65535, so a
                                // value of 70000 fails here before anything is sent.
                                frm = usb.ReadAndWriteToDevice(baseProtocol.WriteSdoWord((ushort)pIdx, SubIdx, Convert.ToUInt16(Data)));
                            }
                            break;
                        default:
                            {
                                throw new Exception("정의되지 않은 Parameter Write");
                            }
                    }
                    // Success needs both the upload-SDO function code and a ProtocolCtrl of 0.
                    if (frm.tcData.FunCode == (byte)CO.E_SDO_FUNCODE.E_SDO_FUNCODE_UPSDO)
                    {//Write Response
                        if (frm.sd.ProtocolCtrl == 0)
                        {
                            return true;
                        }
                    }
                    else if (frm.tcData.FunCode == 0xAB)
                    {//Error Response
                        ErrorCheck(frm.tcData.Control);
                    }
                }
                else
                {
                    throw new Exception("USB 통신 에러(연결안됨)");
                }
                // Reached when the reply is neither a success nor an error code that ErrorCheck
                // throws on.
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        //Connected State
        public bool IsConnected()
        {
            lock (lockObj)
            {
                if (usb == null)
                    return false;

                return usb.isOpenConnection();
            }
        }
        /// <summary>
        /// Maps a device error code to an exception message; codes outside 0x01 to 0x06 are
        /// ignored, so the caller falls through to its own return value.
        /// </summary>
        private void ErrorCheck(Byte pErrCode)
        {
            switch (pErrCode)
            {
                case 0x01: { throw new Exception("USB HID Illigal function code"); }
                case 0x02: { throw new Exception("USB HID Illigal data address"); }
                case 0x03: { throw new Exception("USB HID Illigal data values"); }
                case 0x04: { throw new Exception("USB HID Server failure"); }
                case 0x05: { throw new Exception("USB HID Acknowledge"); }
                case 0x06: { throw new Exception("USB HID Server busy"); }
                default: { } break;
            }
        }
    }
}
