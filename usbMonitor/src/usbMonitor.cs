/*
 * Watches for USB devices being added and removed by subscribing to WMI creation and deletion
 * events for Win32_USBControllerDevice, and turns each event into a record with controller ID,
 * device ID, vendor ID and product ID. AddUSBEventWatcher starts the watchers and stores them in
 * shared fields, and RemoveUSBEventWatcher stops them through those same fields. Handlers receive
 * EventArrivedEventArgs and can pass them to WhoUSBControllerDevice, which calls getVIDPID to
 * parse the IDs. SafeDisconnect closes a SerialPort after ShutdownEventLoopHandler uses reflection
 * to end the serial stream's internal event loop.
 */
using System;
using System.Management;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Reflection;
using System.Diagnostics;

namespace usbMonitor {
    /// <summary>
    /// USBデバイス挿抜監視クラス
    /// https://atmarkit.itmedia.co.jp/fdotnet/dotnettips/444usbdevice/usbdevice.html
    /// </summary>
    public class USBMonitor {
        // USB挿入監視のイベントウオッチャ
        private ManagementEventWatcher insertWatcher = null;
        // USB取外し監視のイベントウオッチャ
        private ManagementEventWatcher removeWatcher = null;

        /// <summary>
        /// USBデバイス挿入・取外しイベント監視を開始する
        /// </summary>
        /// <param name="usbInsertHandler">USBデバイス挿入時のハンドラ</param>
        /// <param name="usbRemoveHandler">USBデバイス取外し時のハンドラ</param>
        /// <param name="withinInterval">イベント監視間隔</param>
        /// <returns>true:成功 false:失敗</returns>
        public bool AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval) {

            try {
                // ローカルマシンのCIMを対象としたManagementScope
                ManagementScope scope = new ManagementScope("root\\CIMV2");
                // Turns on privileges for calls made through this local root\CIMV2 scope; both
                // watchers share this scope.
                scope.Options.EnablePrivileges = true;

                // USB挿入監視
                if (usbInsertHandler != null) {
                    // 監視のスコープ、間隔、条件 Win32_USBControllerDeviceの追加を監視
                    WqlEventQuery insertQuery = new WqlEventQuery("__InstanceCreationEvent", withinInterval,
                        "TargetInstance isa 'Win32_USBControllerDevice'");

                    // イベントウオッチャを作成、ハンドラを設定して開始
                    insertWatcher = new ManagementEventWatcher(scope, insertQuery);
                    // The handler is attached before Start so that no event arriving right after
                    // the watcher starts is missed.
                    insertWatcher.EventArrived += usbInsertHandler;
                    insertWatcher.Start();
                }

                // USB取外し監視
                if (usbRemoveHandler != null) {
                    // 監視のスコープ、間隔、条件 Win32_USBControllerDevice削除を監視
                    WqlEventQuery removeQuery = new WqlEventQuery("__InstanceDeletionEvent", withinInterval,
                        "TargetInstance isa 'Win32_USBControllerDevice'");
                    // イベントウオッチャを作成、ハンドラを設定して開始
                    removeWatcher = new ManagementEventWatcher(scope, removeQuery);
                    removeWatcher.EventArrived += usbRemoveHandler;
                    removeWatcher.Start();
                }

                // Also returns true when both handlers are null, even though no watcher was
                // started.
                return true;

            }
            catch (Exception) {
                // Stops whichever watcher had already started before the exception, so a failed
                // call leaves no half-running watch behind.
                RemoveUSBEventWatcher();
                return false;
            }
        }

        /// <summary>
        /// USBデバイス挿入・取外しイベント監視を終了する
        /// </summary>
        public void RemoveUSBEventWatcher() {
            if (insertWatcher != null) {
                // 監視を終了
                insertWatcher.Stop();
                // Setting the field to null makes a second call skip this watcher instead of
                // calling Stop again.
                insertWatcher = null;
            }
            if (removeWatcher != null) {
                // 監視を終了
                removeWatcher.Stop();
                removeWatcher = null;
            }
        }

        /// <summary>
        /// Win32_USBControllerDeviceイベントデータからAntecedent(USBコントローラのデバイス名)を取得、
        /// Dependent(USBデバイスのデバイス名)を解析しベンダーIDとプロダクトIDを取得
        /// </summary>
        /// <param name="e">Win32_USBControllerDeviceイベントデータ</param>
        /// <returns>USBデバイス情報配列</returns>
        public static USBControllerDevice[] WhoUSBControllerDevice(EventArrivedEventArgs e) {
            // USBデバイスの挿入・取外し時に送信されるWMIイベント(Win32_USBControllerDevice)から、デバイス情報を取得する
            ManagementBaseObject instance = e.NewEvent["TargetInstance"] as ManagementBaseObject;

            // Returns null when TargetInstance is missing, is not a ManagementBaseObject, or
            // belongs to another class.
            if (instance?.ClassPath.ClassName == "Win32_USBControllerDevice") {

                // Antecedentの解析
                string antecedent = (instance["Antecedent"] as string).Replace("\"", string.Empty);
                // Once quotes are removed, a WMI object path reads like Class.DeviceID=value.
                // Element [1] is the text after the first '=' and before any second one.
                string antecedentDeviceId = antecedent.Split('=')[1];

                // Dependentの解析
                string dependent = (instance["Dependent"] as string).Replace("\"", string.Empty);
                string dependentDeviceId = dependent.Split('=')[1];

                // The Dependent device ID holds the USB hardware ID that the vendor and product
                // numbers are parsed from.
                int[] ids = getVIDPID(dependentDeviceId);

                // Each event yields exactly one record, wrapped in a one-element array.
                return new USBControllerDevice[] { new USBControllerDevice { Antecedent = antecedentDeviceId, Dependent = dependentDeviceId, VID = ids[0], PID = ids[1] } };
            }

            return null;
        }

        /// <summary>
        /// 文字列からVID/PIDを取得する
        /// </summary>
        private static int[] getVIDPID(string s) {
            // Any ID not found stays 0, so a device ID with no VID segment gives VID 0 and PID 0.
            int[] ids = new int[2];

            string[] splitStrs = s.Split('\\');

            for (int i = 0; i < splitStrs.Length; i++) {
                // For example, USB\\VID_0403&PID_6001\\A1 has the segment VID_0403&PID_6001.
                // Splitting it on '&' gives VID_0403 and PID_6001.
                if (splitStrs[i].Contains("VID")) {
                    splitStrs = splitStrs[i].Split('&');
                    for (int j = 0; j < splitStrs.Length && j < ids.Length; j++) {
                        // Drops the four-character prefix (VID_ or PID_), leaving 0403 and 6001.
                        // Bounding j by ids.Length means any third part after '&' is ignored.
                        splitStrs[j] = splitStrs[j].Remove(0, 4);
                        // The remaining text is read as hex, so 0403 becomes 1027 and 6001 becomes
                        // 24577.
                        ids[j] = Int32.Parse(splitStrs[j], System.Globalization.NumberStyles.HexNumber);
                    }
                }
            }

            return ids;
        }


        /// <summary>
        /// シリアルポートと実際のデバイスとの接続を切断する
        /// </summary>
        public void SafeDisconnect(SerialPort port) {
            // The stream is captured while the port is still open, because SerialPort.BaseStream
            // throws once the port is closed.
            Stream internalSerialStream = port.BaseStream;
            // Stops the garbage collector from running finalizers on the port and its stream
            // later, after they have been closed here.
            GC.SuppressFinalize(port);
            GC.SuppressFinalize(internalSerialStream);

            // The stream's event loop must be stopped before the stream is closed, or Close could
            // wait on a loop that never ends.
            ShutdownEventLoopHandler(internalSerialStream);
            try {
                // Stream and port are closed in separate try blocks, so an error closing one still
                // lets the other close. Errors are only traced.
                internalSerialStream.Close();
            }
            catch (Exception err) {
                Trace.WriteLine("SafeDisconnect：166 lines\t" + err.Message + "\r\n" + err.StackTrace + "\tStatus:true");
            }

            try {
                port.Close();
                Trace.WriteLine("SafeDisconnect：175 lines\tStatus:true");
            }
            catch (Exception err) {
                Trace.WriteLine("SafeDisconnect：179 lines\t" + err.Message + "\r\n" + err.StackTrace + "\tStatus:true");
            }
        }

        /// <summary>
        /// UsbSerialの強制ディスコネクトをするためにイベントハンドラを無効にする。
        /// </summary>
        private static void ShutdownEventLoopHandler(Stream internalSerialStream) {
            // Counts how many times the wait handle has been signalled.
            int i = 0;
            try {
                // Reads a non-public field of the stream's runtime type. If that field is absent,
                // the method returns without changing anything.
                FieldInfo eventRunnerField = internalSerialStream.GetType().GetField("eventRunner", BindingFlags.NonPublic
                                                                                                    | BindingFlags.Instance);
                if (eventRunnerField == null)
                    return;

                object eventRunner = eventRunnerField.GetValue(internalSerialStream);
                Type type = eventRunner.GetType();
                FieldInfo endEventLoopField = type.GetField("endEventLoop", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo eventLoopEndedSignalField = type.GetField("eventLoopEndedSignal", BindingFlags.NonPublic
                                                                                            | BindingFlags.Instance);
                FieldInfo waitCommEventWaitHandleField = type.GetField("waitCommEventWaitHandle", BindingFlags.NonPublic
                                                                                                  | BindingFlags.Instance);
                // All three internal fields must exist. Otherwise the loop is left alone and the
                // caller simply closes the stream.
                if (endEventLoopField == null || eventLoopEndedSignalField == null || waitCommEventWaitHandleField == null)
                    return;

                WaitHandle eventLoopEndedSignal = (WaitHandle)eventLoopEndedSignalField.GetValue(eventRunner);
                ManualResetEvent waitCommEventWaitHandle = (ManualResetEvent)waitCommEventWaitHandleField.GetValue(eventRunner);

                // シグナルを発行した時、ShutdownEventLoopが呼ばれる事を防ぐ。
                endEventLoopField.SetValue(eventRunner, true);

                // シグナルを最大3回発行する。
                // シグナルを発行して2秒以内に通知が来なかった場合は、通知が来るかシグナルを3回発行するまでループ。
                do {
                    // Each pass wakes the event loop's wait and then waits up to 2000 ms for it to
                    // report that it ended. Since i is checked with <= 2, there are at most three
                    // signals and about six seconds in total.
                    waitCommEventWaitHandle.Set();
                    i++;
                } while (!eventLoopEndedSignal.WaitOne(2000) && i <= 2);
            }
            catch (Exception) {
                // Any reflection or cast failure is swallowed, so SafeDisconnect still goes on to
                // close the stream and port.
                return;
            }
        }

    }

    /// <summary>
    /// 挿入されたUSBデバイスのタイプ
    /// </summary>
    public struct USBControllerDevice {
        /// <summary>
        /// Device ID of the USB controller, taken from the Antecedent reference.
        /// </summary>
        public String Antecedent;
        /// <summary>
        /// Device ID of the attached device, taken from the Dependent reference; VID and PID are
        /// parsed from it.
        /// </summary>
        public String Dependent;
        /// <summary>
        /// Vendor ID parsed from hex, or 0 if the device ID has no VID segment.
        /// </summary>
        public int VID;
        public int PID;
    }
}
