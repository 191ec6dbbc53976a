/*
 * Drives BlueTooth against a Dongle that answers over a pseudo-terminal, covering discovery,
 * linking, writes, hold, drops, device init, event status, marshalling and closing. xUnit builds a
 * fresh instance for each test, which gives every test its own dongle on a new temporary path and
 * its own port, and disposes both afterwards. Events and readings land in blocking collections
 * that Wait and WaitReading drain under a time-out, discarding whatever was not asked for.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using DT_987BTAnalysis;
using EN6Dongle;
using Xunit;
using ZenneZa;

namespace Tests
{
    public class BlueToothTests : IDisposable
    {
        /// <summary>
        /// Five seconds bounds both a single take and the whole of one Wait or WaitReading.
        /// </summary>
        static readonly TimeSpan TimeOut = TimeSpan.FromSeconds(5);
        readonly Dongle dongle;
        readonly BlueTooth bt = new BlueTooth();
        readonly DT_987BTdataAnalysis analysis = new DT_987BTdataAnalysis();
        readonly BlockingCollection<Tuple<BlueCmdCode, byte>> events = new BlockingCollection<Tuple<BlueCmdCode, byte>>();
        readonly BlockingCollection<DT_987Data> readings = new BlockingCollection<DT_987Data>();

        /// <summary>
        /// A calling program's BlueTooth on the stand-in's path, opened through Port.
        /// </summary>
        public BlueToothTests() : this(0x0012)
        {
        }

        /// <summary>
        /// writeHandle sets the handle the dongle reports for its FFF1 characteristic, so a test
        /// can check which handle SendBleByte writes to.
        /// </summary>
        BlueToothTests(ushort writeHandle)
        {
            string path = Path.Combine(Path.GetTempPath(), "en6-" + Guid.NewGuid().ToString("N"));
            dongle = new Dongle(path, "12.345", writeHandle);
            bt.EventChanged += (sender, bleEvent, status) => events.Add(Tuple.Create(bleEvent, status));
            bt.DataChanged += (sender, data, handle) => analysis.addByte(data);
            analysis.DataChange += readings.Add;
            // InitPort runs first, then the port is pointed at the pseudo-terminal path and opened
            // by hand.
            bt.InitPort();
            bt.Port.PortName = path;
            bt.Port.Open();
        }

        public void Dispose()
        {
            bt.Dispose();
            dongle.Dispose();
        }

        /// <summary>
        /// Waits, for a time-out at the most, for the next event of the given ones and returns it.
        /// </summary>
        Tuple<BlueCmdCode, byte> Wait(params BlueCmdCode[] codes)
        {
            Tuple<BlueCmdCode, byte> next;
            Stopwatch watch = Stopwatch.StartNew();
            // Events with other codes are consumed and dropped, so a later Wait cannot see them;
            // the loop ends on the overall limit or when a take times out.
            while (watch.Elapsed < TimeOut && events.TryTake(out next, TimeOut))
            {
                if (Array.IndexOf(codes, next.Item1) >= 0)
                    return next;
            }
            throw new TimeoutException("No " + string.Join(" or ", codes));
        }

        DT_987Data WaitReading(string hold)
        {
            DT_987Data reading;
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeOut && readings.TryTake(out reading, TimeOut))
            {
                // Readings with another hold state are dropped the same way.
                if (reading.Hold == hold)
                    return reading;
            }
            throw new TimeoutException("No reading with hold '" + hold + "'");
        }

        void Connect()
        {
            bt.ConnectDev(Dongle.MeterAddress);
            // The dongle answers a connect to its own address with the link event that Connect
            // waits for.
            Wait(BlueCmdCode.EstablishLink);
        }

        [Fact]
        public void DiscoveryReportsTheMeter()
        {
            string found = null;
            bt.DiscoveryChanged += (sender, name, address) => found = name + " " + address;
            bt.Discovery();
            // isDiscoveryDev is true as soon as Discovery returns and false once
            // DeviceDiscoveryDone has arrived.
            Assert.True(bt.isDiscoveryDev);
            Wait(BlueCmdCode.DeviceDiscoveryDone);
            Assert.Equal("DT-987 " + Dongle.MeterAddress, found);
            Assert.False(bt.isDiscoveryDev);
        }

        [Fact]
        public void ConnectDevLinksAndTheReadingsArrive()
        {
            Connect();
            Assert.True(bt.IsConnect);
            DT_987Data reading = WaitReading("");
            // The dongle's 12.345 arrives here as 12.35.
            Assert.Equal("12.35 V DC Auto", reading.DataValue + " " + reading.Unit + " " + reading.ACorDC + " " + reading.Auto);
        }

        [Fact]
        public void SendBleByteWritesToTheHandleThatFindInfoGave()
        {
            // A second instance uses write handle 0x0025; waiting for FindInfoRsp lets bt learn
            // the handle first, and letting ErrorRsp end the wait makes a write to the wrong
            // handle fail at once instead of timing out.
            using (BlueToothTests other = new BlueToothTests(0x0025))
            {
                other.Connect();
                other.Wait(BlueCmdCode.FindInfoRsp);
                other.bt.SendBleByte(new byte[] { 0x01 });
                Assert.Equal(BlueCmdCode.WriteRsp, other.Wait(BlueCmdCode.WriteRsp, BlueCmdCode.ErrorRsp).Item1);
            }
        }

        [Fact]
        public void HoldMakesTheReadingsHeld()
        {
            Connect();
            // An unheld reading first shows that the link and notifications are up; HOLD then
            // flips the meter, and the frames after it carry HOLD.
            WaitReading("");
            bt.SendBleByte(analysis.getCommandBytes(Command.HOLD));
            Assert.Equal("12.35", WaitReading("HOLD").DataValue);
        }

        [Fact]
        public void ADropReconnectsButDisConnectDevDoesNot()
        {
            Connect();
            // After a drop, a new link follows without any call from the test, while after
            // DisConnectDev none comes.
            dongle.Drop();
            Wait(BlueCmdCode.TerminateLink);
            Wait(BlueCmdCode.EstablishLink);
            bt.DisConnectDev();
            Wait(BlueCmdCode.TerminateLink);
            Assert.False(bt.IsConnect);
            // A reconnect would be answered before the discovery that follows it.
            bt.Discovery();
            // Waiting for both codes makes a late EstablishLink end the wait and fail the
            // assertion instead of being skipped.
            Assert.Equal(BlueCmdCode.DeviceDiscoveryDone, Wait(BlueCmdCode.EstablishLink, BlueCmdCode.DeviceDiscoveryDone).Item1);
        }

        [Fact]
        public void DeviceInitDoneDisconnects()
        {
            Connect();
            // The dongle answers device init only with DeviceInitDone and ends a link only on a
            // drop or a disconnect command, so the TerminateLink here follows a disconnect that bt
            // sends on DeviceInitDone.
            byte[] init = BlueToothCMD.GAP_DeviceInit();
            bt.Port.Write(init, 0, init.Length);
            Wait(BlueCmdCode.DeviceInitDone);
            Wait(BlueCmdCode.TerminateLink);
            Assert.False(bt.IsConnect);
        }

        [Fact]
        public void EventChangedCarriesTheStatus()
        {
            bt.ConnectDev("00:11:22:33:44:55");
            // An unknown address is refused with a non-zero status.
            Assert.NotEqual(0, Wait(BlueCmdCode.ExtentionCommandStatus).Item2);
            Connect();
            // After linking, the answer to bt's own write carries status 0.
            Assert.Equal(0, Wait(BlueCmdCode.WriteRsp).Item2);
        }

        /// <summary>
        /// A target that needs marshalling, as a control on another thread does.
        /// </summary>
        class Marshaller : ISynchronizeInvoke
        {
            /// <summary>
            /// True only while BeginInvoke runs a delegate, so OnEvent records whether it was
            /// reached through BeginInvoke.
            /// </summary>
            bool marshalling;
            public readonly BlockingCollection<Tuple<BlueCmdCode, bool>> Calls = new BlockingCollection<Tuple<BlueCmdCode, bool>>();

            public bool InvokeRequired => true;

            /// <summary>
            /// The delegate runs at once on the calling thread; Invoke and EndInvoke throw, so only
            /// BeginInvoke can record a marshalled call.
            /// </summary>
            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                marshalling = true;
                method.DynamicInvoke(args);
                marshalling = false;
                return null;
            }

            public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();

            public object Invoke(Delegate method, object[] args) => throw new NotSupportedException();

            public void OnEvent(object sender, BlueCmdCode bleEvent, byte status) => Calls.Add(Tuple.Create(bleEvent, marshalling));
        }

        [Fact]
        public void AMarshallingTargetGetsTheEventThroughBeginInvoke()
        {
            Marshaller marshaller = new Marshaller();
            bt.EventChanged += marshaller.OnEvent;
            bt.Discovery();
            // A discovery yields these two events in this order, and each must arrive through
            // BeginInvoke.
            foreach (BlueCmdCode expected in new[] { BlueCmdCode.DeviceInformation, BlueCmdCode.DeviceDiscoveryDone })
            {
                Tuple<BlueCmdCode, bool> call;
                Assert.True(marshaller.Calls.TryTake(out call, TimeOut));
                Assert.Equal(Tuple.Create(expected, true), call);
            }
        }

        [Fact]
        public void ColseDevAndSafeDisconnectCloseThePort()
        {
            // ColseDev returns false here, and the port the constructor opened is opened again so
            // that SafeDisconnect has one to close.
            Assert.False(bt.ColseDev());
            bt.Port.Open();
            bt.SafeDisconnect();
            Assert.False(bt.SerialPortIsOpen);
            // Once SafeDisconnect has run, adding a USB watcher returns false.
            Assert.False(bt.USBmonitor.AddUSBEventWatcher((sender, e) => { }, (sender, e) => { }, TimeSpan.FromSeconds(1)));
        }
    }
}
