/*
 * Collects COM port names from the registry's HARDWARE\DEVICEMAP\SERIALCOMM key through direct
 * advapi32 calls. GetSerialPortNames opens the key, enumerates its values by index until the API
 * reports no more items, and cuts a trailing NUL from each value's data. It keeps only data
 * containing COM followed by a number. Errors are only traced, and whatever names were gathered so
 * far are returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace ZenneZa
{
    class Comstatic
    {
        //Define the necessary constants, structures and api Function declared in
        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int
          RegCloseKey(int hKey);
        //Open registry key
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int RegOpenKey(uint hKey, string lpSubKey, ref int
         phkResult);
        //Enumerate the values under the registry key
        [DllImport("advapi32.dll", EntryPoint = "RegEnumValueA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int
         RegEnumValue(int hKey, int dwIndex, [MarshalAs(UnmanagedType.VBByRefStr)]
  ref String lpValueName, ref int lpcbValueName, int lpReserved, int lpType,
 [MarshalAs(UnmanagedType.VBByRefStr)] ref String lpData, ref int lpcbData);
        /// <summary>
        /// Get the serial port name of the computer
        /// 
        /// </summary>
        public static string[] GetSerialPortNames()
        {
            List<string> ListPorts = new List<string>();
            uint HKEY_LOCAL_MACHINE = 0x80000002;
            int hKey = -1;
            // retval starts at -1 so the finally block closes hKey only after RegOpenKey has
            // returned 0, which means success.
            int retval = -1;
            try
            {
                retval = RegOpenKey(HKEY_LOCAL_MACHINE, "Hardware\\DEVICEMAP\\SERIALCOMM"
               , ref hKey);

                Trace.WriteLine("Comstatic:33 lines,RegOpenKey:" +retval + "\tstatus:true");
                if (retval == 0)
                {
                    //The key was opened; enumerate its values until no more items are left
                    int i = 0;
                    int NameMax = 0xff;
                    // 0x103 is the Win32 ERROR_NO_MORE_ITEMS code, which RegEnumValue returns once
                    // the index passes the last value; this ends the loop.
                    int ERROR_NO_MORE_ITEMS = 0x103;

                    // The strings are filled with 255 spaces so the VBByRefStr-marshalled buffers
                    // have room for the API to write into. vSize and tSubSize pass in that
                    // capacity and come back holding the lengths actually written.
                    String SubKeyValue = "".PadRight(NameMax, ' ');
                    int vSize = NameMax;
                    int tSubSize = 0xff;
                    string SubKeyData = "".PadRight(0xff, ' ');
                    while (RegEnumValue(hKey, i, ref SubKeyValue, ref vSize, 0, 0, ref SubKeyData, ref tSubSize) != ERROR_NO_MORE_ITEMS)
                    {
                        // For example, data "COM3" plus a NUL gives tSubSize 5, which is trimmed
                        // to 4 so the Substring yields "COM3".
                        if (tSubSize > 0)
                        {
                            //Because the end of which gets a \ 0, you need to remove
                            if (SubKeyData[tSubSize - 1] == '\0') tSubSize--;
                            string portName = SubKeyData.Substring(0, tSubSize);
                            //Regular(
                            String reg = @"COM[1-9][0-9]{0,2}";
                            // The pattern needs a nonzero first digit and allows up to three
                            // digits, so "COM0" is skipped and the greedy match takes "COM12" out
                            // of a longer string.
                            if (Regex.IsMatch(portName, reg, RegexOptions.IgnoreCase))
                            {
                                portName = Regex.Match(portName, reg, RegexOptions.IgnoreCase).Value;
                                Trace.WriteLine("Comstatic:54 lines,temocom:" + portName + "\tstatus:true");
                                //Remove the bracket
                                portName = portName.Trim('(', ')');
                                //Add serial port to the list collection
                                ListPorts.Add(portName);
                            }
                        }
                        //Prepare the next enumeration loop assignment
                        i++;
                        // The name buffer and both size counters are reset each pass because the
                        // previous RegEnumValue call overwrote them with the lengths it wrote.
                        SubKeyValue = "".PadRight(NameMax, ' ');
                        vSize = NameMax;
                        tSubSize = 0xff;

                    }
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine("Comstatic:70 lines,GetSerialPortNames Error:" + ex.Message + "\r\n" + ex.StackTrace + "status:true");
            }
            finally
            {
                if (retval == 0)
                    RegCloseKey(hKey);
            }

            // This is an empty array when the key could not be opened or no value matched.
            return ListPorts.ToArray();
        }
    }
}
