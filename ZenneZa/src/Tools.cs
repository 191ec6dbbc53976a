using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;


namespace ZenneZa
{
    /// <summary>
    /// General methods
    /// </summary>
    public class Tools
    {
        /// <summary>
        ///  Gets the current running computer VID & PID serial port object ComList
        /// </summary>
       ///<param name="VID">VID Hexadecimal String</param>
       ///<param name="PID">Pid Hexadecimal String</param>
       ///<returns>Comresultant list containing a collection of serial device name</returns>  
        public static List<string> ComPortNames(string VID, string PID)
        {
            List<string> ComList = new List<string>();
            //Circular block
            try
            {
                // The '.' matches any character between the ids; e.g. 0451 and 16AA give
                // "^VID_0451.PID_16AA".
                String pattern = string.Format("^VID_{0}.PID_{1}", VID, PID);
                Trace.WriteLine("Tools:18 lines, Get VID_PID:" + pattern + "\tStatus:true");
                Regex _rx = new Regex(pattern, RegexOptions.IgnoreCase); //Regular Express

                RegistryKey localMachine = Registry.LocalMachine;
                Trace.WriteLine("Tools:24 lines,RegistryKey_rk1:" + localMachine.Name + "\tStatus:true");
                RegistryKey enumKey = localMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");//open a command key Enum，get command under the sub key

                Trace.WriteLine("Tools:26 lines,RegistryKey_rk2:" + enumKey.Name + "\tStatus:true");
                foreach (string sSubKeyName in enumKey.GetSubKeyNames()) //Each check Enum command sub-key name
                {
                    RegistryKey busKey = enumKey.OpenSubKey(sSubKeyName); //open the Enum key a sub-command, X=USB, ACPI...

                    if (sSubKeyName == "USB")
                        Trace.WriteLine("Tools:31 lines, Find USB:" + sSubKeyName + "\tStatus:true");
                    foreach (string sSubName2 in busKey.GetSubKeyNames())
                    {
                        if (_rx.Match(sSubName2).Success)//vid & pid in the name of the key, shows the corresponding device
                        {

                            Trace.WriteLine("Tools:36 lines,_rx.Match:" + sSubName2 + "\tStatus:true");
                            RegistryKey deviceKey = busKey.OpenSubKey(sSubName2);
                            foreach (string sSubName3 in deviceKey.GetSubKeyNames()) //an actual device following the sub key
                            {
                                Trace.WriteLine("Tools:40 lines,Device Parameters:" + sSubName3 + "\tStatus:true");
                                //Open device parameter commands
                                RegistryKey instanceKey = deviceKey.OpenSubKey(sSubName3);
                                //Get the device parameter command under the key object
                                RegistryKey parametersKey = instanceKey.OpenSubKey("Device Parameters");
                                if (parametersKey != null)
                                {
                                    Trace.WriteLine("Tools:42 lines,Device Parameters:" + parametersKey.Name + "\tStatus:true");
                                    //Add to the result queue
                                    ComList.Add((string)parametersKey.GetValue("PortName"));
                                    Trace.WriteLine("Tools:44 lines,PortName:" + parametersKey.GetValue("PortName") + "\tStatus:true");
                                    parametersKey.Close();
                                }

                                instanceKey.Close();
                            }
                            deviceKey.Close();
                        }
                    }
                    busKey.Close();
                }
                enumKey.Close();
            }
            catch (Exception ex)
            {
                // Any registry failure, including a key that cannot be opened, ends the search and
                // returns the ports found so far.
                Trace.WriteLine("Tools:52 lines,ComPortNames Error:" + ex.Message + "\r\n" + ex.StackTrace + "\r\nStatus:true");
            }
            return ComList;
        }
        /// <summary>
        ///In structural data bytes form (C#, Delphi, VB common use)
        /// </summary>
        /// <param name="bytes">Structure data tostructthe type of transform</param>
        /// <param name="strcutType"></param>
        /// <param name="startnum">Start position of data conversions</param>
        /// <returns></returns>
        public static object BytesToStruct(byte[] bytes, Type strcutType, int startnum)
        {
            //Gets an integer structure in the length
            int size = Marshal.SizeOf(strcutType);
            // bytes must hold at least startnum plus the struct size, otherwise Marshal.Copy
            // throws; the buffer is freed either way.
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                //Copy the bytes into the unmanaged buffer
                Marshal.Copy(bytes, startnum, buffer, size);

                //bufferfrom a pointer to passed in as a parameter pointing to an instance of the object required requirements
                return Marshal.PtrToStructure(buffer, strcutType);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

        }
        /// <summary>
        ///Convert bytes to string hex data
        /// </summary>
        /// <param name="bytes">Waiting conversion bytes</param>
        /// <param name="str">Segmentation</param>
        /// <returns></returns>
        public static string ByteToHex(byte[] bytes, string str)
        {
            string result = "";
            foreach (byte b in bytes)
            {
                // The separator is also appended after the last byte, so callers trim it when
                // needed.
                result += b.ToString("X2") + str;
            }
            return result;
        }
        /// <summary>
        ///Convert bytes to space separated hex data
        /// </summary>
        /// <param name="bytes">Waiting conversion bytes</param>
        /// <returns></returns>
        public static string ByteToHex(byte[] bytes)
        {
            return ByteToHex(bytes, " ");
        }
    }
}
