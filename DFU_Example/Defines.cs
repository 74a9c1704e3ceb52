using System;
using System.Collections.Generic;

namespace DFU_Example
{
    /// <summary>
    /// Nothing here ties Size to Data.Length; whoever fills a block keeps them matching.
    /// </summary>
    public class DnLoadData
    {
        public uint Address;
        public uint Size;
        public byte[] Data;
    }

    public class SECTORSGROUP
    {
        public string groupName;
        public string sectorCnt;
    }

    enum INDEX // SDO object indexes of the drive's parameters
    {
        ADC_D_BKGND = 0x2100,
        ADC_D_BKGND_Y = 0x2110,
        ZADC_K_OFFSET = 0x2120,
        GDARM_EPOCTRL_T = 0x2130,
        ADC_D_OPTION = 0x2140,
        ADC_K_POSZ = 0x2150,
        APP_VERSION = 0x2160,
    }

    class GlobalVar //전역변수 정의
    {
        /// <summary>
        /// Null until assigned; readers check before use.
        /// </summary>
        public static List<DnLoadData> List_DownlaodData = null; //다운로드 파일 데이터

        public static ushort USB_Mode; //Normal Mdoe or DFU Mode
        public static ushort Download_Mode; // Symbol Download or Flash Download

        public static IntPtr hDevice; // HID Device
        public static List<SECTORSGROUP> sectorGroup = null; //Falsh Sector Group

        public static string m_CtrlDFUDevices = null;

        public static string DFU_FilePath = "";
        public static string ImageName = "";
    }
}
