// The example: a calling program that joins the three libraries to read a DT-987 meter.
// dotnet run --project example -- [port path, used when InitPort finds no dongle]
using System;
using System.Management;
using System.Threading;
using DT_987BTAnalysis;
using usbMonitor;
using ZenneZa;

namespace Example
{
    class Program
    {
        /// <summary>
        /// Bounds each wait for readings: the first three after linking and the two that must
        /// follow HOLD.
        /// </summary>
        static readonly TimeSpan TimeOut = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Finds the DT-987, prints its readings, holds the display after three and disconnects
        /// after two more.
        /// </summary>
        static int Main(string[] args)
        {
            BlueTooth bt = new BlueTooth();
            DT_987BTdataAnalysis analysis = new DT_987BTdataAnalysis();
            // Set by the discovery handler and read by ConnectDev once found is signalled; count
            // is raised only through Interlocked, so two handler calls at once cannot lose a step.
            string meter = null;
            int count = 0;
            ManualResetEvent found = new ManualResetEvent(false), three = new ManualResetEvent(false), five = new ManualResetEvent(false), ended = new ManualResetEvent(false);

            bt.DiscoveryChanged += (sender, devname, address) =>
            {
                Console.WriteLine("Discovered " + devname + " " + address);
                // Every device is printed, but only one named exactly DT-987 is kept; a later one
                // overwrites meter, while found stays set from the first.
                if (devname == "DT-987")
                {
                    meter = address;
                    found.Set();
                }
            };
            bt.EventChanged += (sender, bleEvent, status) =>
            {
                // Notifications carry the readings, so they are left out of the log.
                if (bleEvent != BlueCmdCode.HandleValueNotification)
                    Console.WriteLine("Event " + bleEvent + ", status " + status);
                if (bleEvent == BlueCmdCode.TerminateLink)
                    ended.Set();
            };
            // Raw notification bytes go to the analysis, which raises DataChange once per complete
            // frame, even when a frame spans several calls.
            bt.DataChanged += (sender, data, handle) => analysis.addByte(data);
            analysis.DataChange += data =>
            {
                Console.WriteLine("Reading: {0} {1} {2}{3} {4} {5} {6}", data.stall, data.DataValue, data.UnitSecond, data.Unit, data.ACorDC, data.Auto, data.Hold);
                int n = Interlocked.Increment(ref count);
                // Each threshold is met only once, since the counter only rises: three starts the
                // HOLD, five ends the run.
                if (n == 3)
                    three.Set();
                if (n == 5)
                    five.Set();
            };

            // Each callback passes whether the device came or went; the watcher is given a
            // one-second interval.
            bool watching = bt.USBmonitor.AddUSBEventWatcher((sender, e) => OnUsb(bt, e, true), (sender, e) => OnUsb(bt, e, false), TimeSpan.FromSeconds(1));
            Console.WriteLine("USB watch started: " + watching);

            bt.InitPort();
            // The command-line path is tried only when InitPort left the port closed; a failure to
            // open or write lands in the catch and is then caught by the check below.
            if (!bt.SerialPortIsOpen && args.Length > 0)
            {
                try
                {
                    bt.Port.PortName = args[0];
                    bt.Port.Open();
                    byte[] init = BlueToothCMD.GAP_DeviceInit();
                    bt.Port.Write(init, 0, init.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cannot open " + args[0] + ": " + ex.Message);
                }
            }
            if (!bt.SerialPortIsOpen)
            {
                Console.WriteLine("No port is open: no EN6 dongle found, and no port path given or opened.");
                return 1;
            }

            // Discovery gets five seconds to report a DT-987, or the run ends with code 2.
            bt.Discovery();
            if (!found.WaitOne(TimeSpan.FromSeconds(5)))
            {
                Console.WriteLine("No DT-987 found.");
                bt.Dispose();
                return 2;
            }
            bt.ConnectDev(meter);
            if (!three.WaitOne(TimeOut))
            {
                Console.WriteLine("No readings from the DT-987.");
                bt.Dispose();
                return 3;
            }
            // HOLD goes out as D5 FC 90 00 D5; the run counts as held once two more readings
            // arrive, whatever their hold flag.
            bt.SendBleByte(analysis.getCommandBytes(Command.HOLD));
            bool held = five.WaitOne(TimeOut);
            bt.DisConnectDev();
            // TerminateLink is awaited for up to two seconds, and the run goes on without it
            // before SafeDisconnect closes the port.
            ended.WaitOne(TimeSpan.FromSeconds(2));
            bt.SafeDisconnect();
            bt.Dispose();
            return held ? 0 : 3;
        }

        /// <summary>
        /// Names the USB device; for the dongle's Vid and Pid, finds its port on insertion and
        /// closes it on removal.
        /// </summary>
        static void OnUsb(BlueTooth bt, EventArrivedEventArgs e, bool inserted)
        {
            USBControllerDevice[] devices = USBMonitor.WhoUSBControllerDevice(e);
            if (devices == null)
                return;
            foreach (USBControllerDevice device in devices)
            {
                Console.WriteLine((inserted ? "USB inserted: " : "USB removed: ") + device.Dependent);
                // Only a device whose VID and PID match bt's reopens the port on insertion or
                // disconnects it on removal; every other device is just printed.
                if (device.VID == bt.Vid && device.PID == bt.Pid)
                {
                    if (inserted)
                        bt.InitPort();
                    else
                        bt.SafeDisconnect();
                }
            }
        }
    }
}
