using System;
using System.Collections.Generic;
namespace ZenneZa
{
    /// <summary>
    ///  BlueTooth CMD List（EN6）
    /// </summary>
    public class BlueToothCMD
    {
        #region Eug function (en6)
        /// <summary>
        /// *EG110 initialization (en6)
        /// </summary>
        /// <returns></returns>
        public static byte[] GAP_DeviceInit()
        {
            string msg = "01 00 FE 26 08 05 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 00 00 00 ";
            return hexTobyte(msg);
        }
        /// <summary>
        ///issuebleEquipment search instructions
        /// </summary>
        /// <returns></returns>
        public static byte[] DeviceDiscovery()
        {
            string msg = "01 04 FE 03 03 01 00";
            return hexTobyte(msg);
        }
        /// <summary>
        /// Get the Handle write values returned 08  
        /// </summary>
        /// <returns></returns>
        public static byte[] WriteHandle()
        {
            string msg = "01 84 FD 06 00 00 01 00 FF FF ";
            return hexTobyte(msg);
        }
        /// <summary>
        /// *sentBLEconnection
        /// </summary>
        /// <returns></returns>
        public static byte[] SendConnet()
        {
            string msg = "01 00";
            return hexTobyte(msg);
        }
        
        /// <summary>
        /// * EUG stop device discovery
        /// </summary>
        /// <returns></returns>
        public static byte[] DisDeviceDiscovery()
        {
            string msg = "01 05 FE 00 ";
            return hexTobyte(msg);
        }
        /// <summary>
        ///*Sent BLE Data
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] SendBytes(byte[] bytes, ushort writeHandle)
        {
            // The length byte counts the payload plus four header bytes; e.g. 3 data bytes give
            // 07.
            string msg = "01 92 FD " + (bytes.Length + 2 + 2).ToString("X2") + " 00 " + writeHandle.ToString("X4") + " 00" + Tools.ByteToHex(bytes);
            return hexTobyte(msg);
        }
        /// <summary>
        ///*SentBLEconnect
        /// </summary>
        /// <param name="address">Device Address</param>
        /// <returns></returns>
        public static byte[] Connect(string address)
        {
            string reversedAddress = "";
            if (address != null && address != "")
            {
                string[] strs = address.Split(':');

                // Address parts are reversed so "AA:BB:CC:DD:EE:FF" is sent as FFEEDDCCBBAA,
                // matching the parser's reversal.
                for (var i = strs.Length - 1; i >= 0; i--)
                {
                    reversedAddress += strs[i];
                }
                string msg = "01 09 FE 09 00 00 00 " + reversedAddress;
                return hexTobyte(msg);
            }
            return null;
        }
        /// <summary>
        /// Sent BLE  Disconnection Command
        /// </summary>
        /// <returns></returns>
        public static byte[] DisConnect()
        {
            string msg = "01 0A FE 03 00 00 13";
            return hexTobyte(msg);
        }

        #endregion
        #region Common methods
        /// <summary>
        /// A string of characters into a hexadecimal format bytes
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static byte[] hexTobyte(String msg)
        {
            msg = msg.Replace(" ", "");
            byte[] bytes = new byte[msg.Length / 2];
            // Expects an even count of hex digits once spaces are removed; an odd count throws in
            // Substring.
            for (int i = 0; i < msg.Length; i += 2) bytes[(i / 2)] = Convert.ToByte(msg.Substring(i, 2), 16);
            return bytes;
        }
        #endregion
    }
}
