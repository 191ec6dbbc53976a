using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text.RegularExpressions;
using usbMonitor;
namespace ZenneZa
{
    /// <summary>
    /// Bluetooth EN6 Class Library
    /// </summary>
    public class BlueTooth : IDisposable
    {
        /// <summary>
        /// Starts as the registry matches for vid and pid; InitPort replaces it with only the names
        /// also present on the machine, so it is empty until InitPort runs.
        /// </summary>
        private List<string> comList = new List<string>();
        /// <summary>
        /// USBMonitor Class
        /// </summary>
        private USBMonitor myusb;
        /// <summary>
        /// Communication port object
        /// </summary>
        private SerialPort port;
        /// <summary>
        /// Bytes read that do not make a whole frame yet
        /// </summary>
        private List<byte> received = new List<byte>();
        /// <summary>
        /// Data change event
        /// </summary>
        public event BLEChangedEventHandler DataChanged;
        /// <summary>
        /// Device Discovery Event
        /// </summary>
        public event BLEDiscoveryEventHandler DiscoveryChanged;
        /// <summary>
        /// Equipment status modification event (connection initialization ...)
        /// </summary>
        public event BLEEventHandler EventChanged;
        #region delegate event
        /// <summary>
        /// Equipment data notification event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data">data</param>
        /// <param name="handle">Property Handle</param>
        public delegate void BLEChangedEventHandler(object sender, byte[] data, ushort handle);

        /// <summary>
        /// Device Discovery Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="devname">Device Name</param>
        /// <param name="address">Device Address</param>
        public delegate void BLEDiscoveryEventHandler(object sender, string devname, string address);
        /// <summary>
        /// Equipment status modification event (connection initialization ...)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="bleEvent">Event</param>
        /// <param name="status">state</param>
        public delegate void BLEEventHandler(object sender, BlueCmdCode bleEvent, Byte status);
        #endregion
        /// <summary>
        /// Bluetooth module product id
        /// </summary>
        /// <value></value>
        private ushort pid = 0x16AA;
        /// <summary>
        /// Bluetooth module vendor id
        /// </summary>
        /// <value></value>
        private ushort vid = 0x0451;
        /// <summary>
        /// The module connection
        /// </summary>
        /// <value></value>
        private bool isConnect = false;
        /// <summary>
        /// Device Discovery Status
        /// </summary>
        /// <value></value>
        private bool isDiscovery = false;

        /// <summary>
        /// Handles are used as ushort values in the write-command frames; a zero writeHandle makes
        /// the next notification ask the module for it again.
        /// </summary>
        private ushort writeHandle = 0x0012;
        private ushort notificationHandle = 0x0015;
        /// <summary>
        /// Sets the logo configured notification write Handle Handle
        /// </summary>
        private bool notificationflag = false;

        #region Save bluetooth devices connected to relevant information
        /// <summary>
        /// Remembered by ConnectDev so a link dropped without DisConnectDev is reconnected to the
        /// same address.
        /// </summary>
        private string connectAddress;
        /// <summary>
        /// User Disconnect
        /// </summary>
        private bool userdis = false;
        #endregion
        #region Bluetooth Initialization Function
        /// <summary>
        ///constructor
        /// </summary>
        public BlueTooth()
        {
            // The serial port object is created here but not opened; InitPort or OpenDev picks the
            // port name and opens it.
            myusb = new USBMonitor();
            initSerial();
            Trace.WriteLine("=====================================================================");
            Trace.WriteLine("BlueTooth：38 lines,Bluetooth library instantiation\tStatus:true");
        }
        #endregion

        #region Parameter corresponds to the method

        /// <summary>
        /// The default module object
        /// </summary>
        public ushort Pid
        {
            get { return pid; }
            set { pid = value; }
        }

        public ushort Vid
        {
            get { return vid; }
            set { vid = value; }
        }
     
        public SerialPort Port
        {
            get { return port; }
        }
        /// <summary>
        /// USBMonitor Class
        /// </summary>
        public USBMonitor USBmonitor
        {
            get { return myusb; }
        }

        /// <summary>
        /// Attempt to close equipment whether succesful
        /// </summary>
        public void SafeDisconnect()
        {
            myusb.SafeDisconnect(port);
        }

    
        /// <summary>
        /// Release Bluetooth Library
        /// </summary>
        public void Dispose()
        {
            if (port != null && port.IsOpen)
                port.Close();
        }
        /// <summary>
        /// Get the serial port bluetooth version of EN6 Get the serial port corresponding to the module
        /// </summary>
        public void InitPort()
        {
            //Get the serial port bluetooth version of EN6 Get the serial port corresponding to the module
            comList = Tools.ComPortNames(vid.ToString("X4"), pid.ToString("X4"));
            // Only traces the matches; the list is filtered further below.
            for (var i = 0; i < comList.Count; i++)
            {
                Trace.WriteLine("BlueTooth：74 lines,comList:" + comList[i] + "\tStatus:true");
            }
            //Get all the serial port
            var strs = Comstatic.GetSerialPortNames();
            for (var i = 0; i < strs.Length; i++)
            {
                Trace.WriteLine("BlueTooth：81 lines,comlist:" + strs[i] + "\tStatus:true");
            }
            bool havecom = false;
            //Get serial port and bluetooth version EN6 corresponding to the same object port
            List<string> havecomlist = new List<string>();
            //All serial port is greater than 0
            if (strs != null && strs.Length > 0)
            {
                //Circular serial port
                foreach (var com in strs)
                {
                    //In the methods of the serial port bluetooth version of EN6 Get the serial port
                    if (comList.Contains(com))
                    {
                        havecomlist.Add(com);
                        havecom = true;
                        Trace.WriteLine("BlueTooth：94 lines,havecom:\tStatus:" + havecom);
                    }
                }
            }
            // havecomlist is never null here, so this branch runs whenever the registry
            // enumeration matched nothing.
            if (havecomlist == null || havecomlist.Count == 0)
            {
                //Fall back to the port names reported by SerialPort
                strs = System.IO.Ports.SerialPort.GetPortNames();
                //Regular (
                String reg = @"(COM[1-9][0-9]?)";
                //Using regular to reformat
                for (int i = 0; i < strs.Length; i++)
                {
                    // The pattern takes COM1 to COM99 only; a longer name such as COM100 keeps
                    // just its first two digits.
                    if (Regex.IsMatch(strs[i], reg, RegexOptions.IgnoreCase))
                    {
                        string portName = Regex.Match(strs[i], reg, RegexOptions.IgnoreCase).Value;
                        // The Trim result is discarded, but the pattern cannot capture brackets,
                        // so the stored name is unaffected.
                        portName.Trim('(', ')');
                        strs[i] = portName;
                    }
                }
                for (var i = 0; i < strs.Length; i++)
                {
                    Trace.WriteLine("BlueTooth：118 lines,comlist:" + strs[i] + "\tStatus:true");
                }
                //Circular serial port
                if (strs != null && strs.Length > 0)
                {
                    foreach (var com in strs)
                    {
                        //In the methods of the serial port bluetooth version of EN6 Get the serial port
                        if (comList.Contains(com))
                        {
                            havecomlist.Add(com);
                            havecom = true;
                            Trace.WriteLine("BlueTooth：129 lines,havecom:\tStatus:" + havecom);
                        }
                    }
                }
            }
            // Clearing before reassignment empties the old registry list, not the filtered one
            // that takes its place.
            comList.Clear();
            comList = havecomlist;
            Trace.WriteLine("BlueTooth：138 lines,comList.Count:" + comList.Count + "\tStatus:true");
            if (!havecom)
                comList.Clear();
            // Opens the last matching port; with no match, comList is empty and OpenDev leaves the
            // port closed.
            OpenDev();
        }

        public List<string> ComList
        {
            get
            {
                return comList;
            }
        }
        /// <summary>
        /// Serial Object Initialization
        /// </summary>
        private void initSerial()
        {
            try
            {
                port = new SerialPort();
                port.BaudRate = 115200;
                // DataReceived runs on a thread-pool thread, so everything in port_DataReceived
                // and the events it raises runs off the caller's thread.
                port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            }
            catch (Exception ex)
            {
                 Trace.WriteLine("BlueTooth：159 lines,initSerial Error:" + ex.Message + "\tstatus:true");
                throw;
            }
        }
        /// <summary>
        /// Splits what is read into frames (type, event code, DataLength, then DataLength bytes)
        /// and parses each one; the start of a frame waits in received for the rest of it.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs
            e)
        {
            byte[] buf;
            try
            {
                int n = port.BytesToRead; //Number of bytes waiting on the serial port
                buf = new byte[n];//new an empty array of bytes 
                port.Read(buf, 0, n);
            }
            catch (Exception ex)
            {
                // The port was closed before or during this read: nothing is left to parse.
                Trace.WriteLine("BlueTooth:port_DataReceived Error:" + ex.Message + "\tstatus:true");
                return;
            }
            received.AddRange(buf);
            while (received.Count >= 3 && received.Count >= 3 + received[2])
            {
                buf = received.GetRange(0, 3 + received[2]).ToArray();
                received.RemoveRange(0, buf.Length);
                BlueToothBaseObjcs bt = new BlueToothBaseObjcs(buf);

                if (isdebug)
                    Console.WriteLine(bt.Data.Length + "当前事件：" + bt.Event);
                Trace.WriteLine("BlueTooth：177 lines,Current event: " + bt.Event + "\tstatus:true");

                switch (bt.Event)
                {
                    //Initialization Complete
                    case BlueCmdCode.DeviceInitDone:
                        {
                            // Once the module reports init done, any link it holds is dropped;
                            // this also sets userdis, so no automatic reconnect follows until
                            // ConnectDev is called.
                            DisConnectDev();
                        }
                        break;
                    //Device Discovery
                    case BlueCmdCode.DeviceInformation:
                        {
                            if (DiscoveryChanged != null)
                            {
                                object[] args = { this, bt.DevName, bt.DevAddress };
                                if (!DelegateInvoke(DiscoveryChanged, args))
                                    DiscoveryChanged(this, bt.DevName, bt.DevAddress);
                            }
                        }
                        break;

                    //Notification Data 
                    case BlueCmdCode.HandleValueNotification:
                        {
                            // Any notification counts as proof of a link, even without
                            // EstablishLink.
                            isConnect = true;
                            if (writeHandle == 0)
                                WriteHandle();
                            if (DataChanged != null)
                            {
                                object[] args = { this, bt.DataValue, bt.Handle };
                                // DelegateInvoke returns false when no marshalling is needed; only
                                // then is the handler called directly, so it is never called
                                // twice.
                                if (!DelegateInvoke(DataChanged, args))
                                {
                                    DataChanged(this, bt.DataValue, bt.Handle);
                                }
                                if (isdebug)
                                    Console.WriteLine("收到蓝牙数据：" + Tools.ByteToHex
                                (bt.DataValue));
                                Trace.WriteLine("BlueTooth：207 lines,Received Bluetooth data: " + Tools.ByteToHex(bt.DataValue) + "\tstatus:true");
                            }
                        }
                        break;

                    //Connect
                    case BlueCmdCode.EstablishLink:
                        {
                            isConnect = true;
                            // After a link is established, the two bytes 01 00 are written to the
                            // notification handle.
                            SendBleByte(BlueToothCMD.SendConnet(),
                                notificationHandle);
                        }
                        break;
                    case BlueCmdCode.LinkParamUpdate:
                        {
                            // Set before the write so the WriteRsp that answers it triggers the
                            // write-handle lookup.
                            notificationflag = true;
                            SendBleByte(BlueToothCMD.SendConnet(),
                                notificationHandle);
                        }
                        break;
                    //Disconnect
                    case BlueCmdCode.TerminateLink:
                        {
                            isConnect = false;
                            // Reconnects only after a drop the user did not ask for; DisConnectDev
                            // sets userdis, and ConnectDev clears it.
                            if (connectAddress != null && connectAddress != "" &&
                                !userdis) //If the disconnection device is not connected to the user
                            {
                                if (isdebug)
                                    Console.WriteLine("设备重连");
                                ConnectDev(connectAddress);
                            }
                        }
                        break;
                    //Write Handle Response
                    case BlueCmdCode.FindInfoRsp:
                        {
                            //Success returns Status = 0x00 together with the WriteHandle
                            if (bt.Status == 0x00 && bt.writeHandle != 0x00)
                            {
                                // A failed response or a missing 0xFFF1 entry leaves the current
                                // writeHandle unchanged.
                                writeHandle = bt.writeHandle;
                            }
                        }
                        break;
                    case BlueCmdCode.WriteRsp:
                        {
                            //If set to configure the notification sent to the device connection
                            if (notificationflag)
                            {
                                notificationflag = false;
                                // The flag is cleared first so only the first WriteRsp after a
                                // parameter update starts a lookup.
                                WriteHandle();
                            }
                        }
                        break;
                    //Device Discovery End
                    case BlueCmdCode.DeviceDiscoveryDone:
                        {
                            isDiscovery = false;
                        }
                        break;
                }
                // Raised for every parsed frame, including the cases already handled above and
                // events with no case.
                if (EventChanged != null)
                {
                    object[] args = { this, bt.Event, bt.Status };
                    if (!DelegateInvoke(EventChanged, args))
                        EventChanged(this, bt.Event, bt.Status);
                }
            }
        }
        #endregion
        #region property returns
        /// <summary>
        /// Gets whether open the serial port
        /// </summary>
        public bool SerialPortIsOpen
        {
            get { return port.IsOpen; }
        }
        /// <summary>
        /// Whether connected to the device
        /// </summary>

        public bool IsConnect
        {
            get { return isConnect; }
        }
        #endregion
        /// <summary>
        /// Agency incident
        /// </summary>
        /// <param name="deg">entrust</param>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool DelegateInvoke(Delegate deg, Object[] args)
        {
            // Only targets that implement ISynchronizeInvoke, such as controls, are marshalled;
            // BeginInvoke does not wait, so handlers may run after this method returns.
            if (deg.Target is ISynchronizeInvoke s)
            {
                if (s.InvokeRequired)
                {
                    s.BeginInvoke(deg, args);
                    return true;
                }
            }
            return false;
        }

        #region Incoming order
        /// <summary>
        /// Connection specified device
        /// </summary>
        /// <param name="address"></param>
        public void ConnectDev(string address)
        {
            userdis = false;
            connectAddress = address;
            // Discovery is stopped first and given 100 ms before the connect frame is sent.
            if (isDiscovery)//Whether in the search for equipment
            {
                DisDiscovery();
                Thread.Sleep(100);
            }
            // A null or empty address gives a null frame, which SendBytes drops without sending.
            SendBytes(BlueToothCMD.Connect(address));
        }
        /// <summary>
        /// Disconnect the specified device
        /// </summary>
        public void DisConnectDev()
        {
            userdis = true;
            SendBytes(BlueToothCMD.DisConnect());
        }
        /// <summary>
        /// Open the device connected
        /// </summary>
        /// <returns></returns>
        public bool OpenDev()
        {
            if (comList.Count > 0)
            {
                if (!port.IsOpen)
                {
                    try
                    {
                        // A bad name is only traced; Open then fails or reuses the previous name.
                        port.PortName = comList[comList.Count - 1];
                        Trace.WriteLine("BlueTooth：322 lines,port.PortName:" + port.PortName + "\tStatus:true");
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("BlueTooth：326 lines,port.PortName Error:" + ex.Message + "\r\n" + ex.StackTrace + "Status:true");

                    }
                    try
                    {
                        port.Open();
                        Trace.WriteLine("BlueTooth：332 lines,port.Open:"+port.PortName + "\tStatus:true");
                        //For device initialization
                        initDev();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("BlueTooth：339 lines,Open port error:" + ex.Message + "\r\n" + ex.StackTrace + "Status:true");
                        Console.WriteLine("打开端口错误：" + ex.Message);
                        // On a failed open the list is emptied, so later OpenDev calls do nothing
                        // until InitPort runs again.
                        comList.Clear();
                    }
                }
            }
            Trace.WriteLine("BlueTooth:347 lines,port.IsOpen:\tStatus:" + port.IsOpen);
            return port.IsOpen;
        }
        /// <summary>
        /// End of equipment Discovery
        /// </summary>
        public void DisDiscovery()
        {
            // If OpenDev cannot open the port, SendBytes skips the frame and the flag is still
            // cleared.
            if (!port.IsOpen)
                OpenDev();
            isDiscovery = false;
            SendBytes(BlueToothCMD.DisDeviceDiscovery());
        }
        /// <summary>
        /// Equipment Discovery
        /// </summary>
        public void Discovery()
        {
            // Set before the port check, so it stays true even when the frame is never sent.
            isDiscovery = true;
            if (!port.IsOpen)
                OpenDev();
            SendBytes(BlueToothCMD.DeviceDiscovery());
            Trace.WriteLine("BlueTooth:363 lines,Send Discovery Command:\tStatus:true");
        }
        /// <summary>
        /// Whether a device search is running
        /// </summary>
        public bool isDiscoveryDev
        {
            get { return isDiscovery; }
        }
        /// <summary>
        /// Written Handle obtained (0x08)
        /// </summary>
        public void WriteHandle()
        {
            if(isdebug) Console.WriteLine("发送获取写入句柄");
            SendBytes(BlueToothCMD.WriteHandle());
        }
        /// <summary>
        /// Send specified 0x08 of the Ble-bytes handle
        /// </summary>
        /// <param name="bytes"></param>
        public void SendBleByte(byte[] bytes)
        {
            SendBleByte(bytes, writeHandle);
        }
        /// <summary>
        /// Send specified 0x08 of the Ble-bytes handle
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="writeHandle">Specifies writeHandle</param>
        public void SendBleByte(byte[] bytes, int writeHandle)
        {
            if (isdebug) Console.WriteLine("发送Ble数据" + Tools.ByteToHex(bytes));
            // The handle is cast to ushort, so a value above 0xFFFF wraps.
            SendBytes(BlueToothCMD.SendBytes(bytes, (ushort)writeHandle));
        }
        private bool isdebug = false;
        /// <summary>
        /// Gets or sets whether debug stand model
        /// </summary>
        public bool isDebug
        {
            get
            {
                return isdebug;
            }
            set
            {
                isdebug = value;
            }
        }
        /// <summary>
        /// Close the device connected
        /// </summary>
        /// <returns></returns>
        public bool ColseDev()
        {
            if (port.IsOpen)
            {
                port.Close();
            }
            return port.IsOpen;
        }
        /// <summary>
        /// Device Initialization
        /// </summary>
        private void initDev()
        {
            if (port.IsOpen)
            {
                SendBytes(BlueToothCMD.GAP_DeviceInit());
            }
        }
        private void SendBytes(byte[] bytes)
        {
            // Frames are dropped silently while the port is closed; write errors are only traced.
            if (bytes != null && port.IsOpen)
            {
                try
                {
                    port.Write(bytes, 0, bytes.Length);
                    if (isdebug) Console.WriteLine("Ble发送数据：" + Tools.ByteToHex(bytes));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("BlueTooth:420 lines,SendBytes Error:" + ex.Message + "\tstatus:ture");
                }
            }
        }
        #endregion
    }
}
