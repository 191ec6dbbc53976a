// Stand-in for the EN6 USB Bluetooth LE dongle (TI HCI over a serial port) and the link to one
// DT-987 meter. It is not the device: it serves a pseudo-terminal, reads the command frames that
// BlueToothCMD builds and answers with the events that BlueToothBaseObjcs reads, so that the
// libraries run without the hardware.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace EN6Dongle
{
    /// <summary>
    /// Serves the dongle's side of a pseudo-terminal whose device side a given path links to.
    /// </summary>
    public class Dongle : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);
        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);

        /// <summary>
        /// open flags O_RDWR | O_NOCTTY (the same on x86 and Arm Linux)
        /// </summary>
        const int OpenFlags = 0x0002 | 0x0100;
        /// <summary>
        /// The bytes that the dongle's 115200-baud line carries in about a millisecond
        /// </summary>
        const int LineBytes = 11;
        /// <summary>
        /// The meter's address as BlueTooth shows it, and the value handle of its notifications,
        /// whose configuration descriptor is the handle after it.
        /// </summary>
        public const string MeterAddress = "C4:BE:84:2A:51:07";
        const ushort NotifyHandle = 0x0014, ConfigHandle = 0x0015;
        /// <summary>
        /// Non-zero statuses: not connected, and an invalid parameter (an unknown address)
        /// </summary>
        const byte NotConnected = 0x14, InvalidParameter = 0x02;

        private readonly string path;
        private readonly ushort writeHandle;
        private readonly byte[] meterAddress;
        private readonly Meter meter;
        private readonly FileStream master;
        private readonly SafeFileHandle device;
        private readonly BlockingCollection<byte[]> events = new BlockingCollection<byte[]>();
        private readonly Timer notifier;
        private bool linked;
        private bool notify;
        private bool written;

        /// <summary>
        /// Opens a pseudo-terminal, links path to its device side and starts serving.
        /// </summary>
        /// <param name="path">The path a caller opens as the serial port</param>
        /// <param name="reading">The meter's reading, e.g. "12.345" (V DC, Auto)</param>
        /// <param name="writeHandle">The handle of the meter's 0xFFF1 write characteristic</param>
        public Dongle(string path, string reading = "12.345", ushort writeHandle = 0x0012)
        {
            this.path = path;
            this.writeHandle = writeHandle;
            meter = new Meter(reading);
            meterAddress = MeterAddress.Split(':').Reverse().Select(b => Convert.ToByte(b, 16)).ToArray();
            int fd = posix_openpt(OpenFlags);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 0);
            string deviceName = Marshal.PtrToStringAnsi(ptsname(fd));
            // The device side is held open so that the terminal outlives a caller's close.
            device = File.OpenHandle(deviceName, FileMode.Open, FileAccess.ReadWrite);
            if (new FileInfo(path).LinkTarget != null)
                File.Delete(path);
            File.CreateSymbolicLink(path, deviceName);
            new Thread(Read) { IsBackground = true }.Start();
            new Thread(Write) { IsBackground = true }.Start();
            notifier = new Timer(_ => Notify(), null, 500, 500);
        }

        /// <summary>
        /// Drops the link as a meter out of range would.
        /// </summary>
        public void Drop()
        {
            lock (events)
            {
                if (linked)
                    Unlink(0x08);
            }
        }

        /// <summary>
        /// Stops serving and removes the link at path.
        /// </summary>
        public void Dispose()
        {
            notifier.Dispose();
            lock (events)
            {
                events.CompleteAdding();
            }
            device.Dispose();
            File.Delete(path);
        }

        /// <summary>
        /// Splits what the caller writes into command frames: 01, opcode little-endian, length,
        /// parameters.
        /// </summary>
        private void Read()
        {
            List<byte> buffer = new List<byte>();
            byte[] bytes = new byte[512];
            try
            {
                int n;
                while ((n = master.Read(bytes, 0, bytes.Length)) > 0)
                {
                    buffer.AddRange(bytes.Take(n));
                    while (buffer.Count > 0 && buffer[0] != 0x01)
                        buffer.RemoveAt(0);
                    while (buffer.Count >= 4 && buffer.Count >= 4 + buffer[3])
                    {
                        byte[] parameters = buffer.Skip(4).Take(buffer[3]).ToArray();
                        ushort opcode = (ushort)(buffer[1] | buffer[2] << 8);
                        buffer.RemoveRange(0, 4 + buffer[3]);
                        lock (events)
                        {
                            Command(opcode, parameters);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Every device side is closed: nothing is left to serve.
            }
            master.Dispose();
        }

        /// <summary>
        /// Writes the events at the pace of the dongle's line, so that a read may hold part of an
        /// event, or the end of one and the start of the next.
        /// </summary>
        private void Write()
        {
            try
            {
                foreach (byte[] frame in events.GetConsumingEnumerable())
                {
                    for (int i = 0; i < frame.Length; i += LineBytes)
                    {
                        master.Write(frame, i, Math.Min(LineBytes, frame.Length - i));
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The terminal is gone.
            }
        }

        /// <summary>
        /// Answers one command frame.
        /// </summary>
        private void Command(ushort opcode, byte[] p)
        {
            switch (opcode)
            {
                case 0xFE00: // GAP_DeviceInit
                    Send(0x0600, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x1B, 0x00, 0x04);
                    break;
                case 0xFE04: // DeviceDiscovery: one scan response with the local name record
                    List<byte> info = new List<byte> { 0x04, 0x00 };
                    info.AddRange(meterAddress);
                    info.AddRange(new byte[] { 0xC5, 0x08, 0x07, 0x09 });
                    info.AddRange(System.Text.Encoding.ASCII.GetBytes("DT-987"));
                    Send(0x060D, 0x00, info.ToArray());
                    Send(0x0601, 0x00, 0x01);
                    break;
                case 0xFE05: // DisDeviceDiscovery
                    Send(0x0601, 0x00, 0x00);
                    break;
                case 0xFE09: // Connect: address type, white list, 6 address bytes
                    if (p.Length >= 9 && p.Skip(3).Take(6).SequenceEqual(meterAddress))
                    {
                        linked = true;
                        written = false;
                        Send(0x0605, 0x00, new byte[] { 0x00 }.Concat(meterAddress).Concat(new byte[] { 0x00, 0x00, 0x50, 0x00, 0x00, 0x00, 0xD0, 0x07, 0x00 }).ToArray());
                    }
                    else
                        Send(0x067F, InvalidParameter, 0x09, 0xFE, 0x00);
                    break;
                case 0xFE0A: // DisConnect
                    if (linked)
                        Unlink(0x16);
                    else
                        Send(0x067F, NotConnected, 0x0A, 0xFE, 0x00);
                    break;
                case 0xFD84: // the characteristic descriptors, handle with 16-bit UUID
                    if (!linked)
                    {
                        Send(0x067F, NotConnected, 0x84, 0xFD, 0x00);
                        break;
                    }
                    ushort[] table = { (ushort)(writeHandle - 1), 0x2803, writeHandle, 0xFFF1, 0x0013, 0x2803, NotifyHandle, 0xFFF4, ConfigHandle, 0x2902 };
                    List<byte> found = new List<byte> { 0x00, 0x00, (byte)(table.Length * 2 + 1), 0x01 };
                    foreach (ushort entry in table)
                        found.AddRange(new[] { (byte)entry, (byte)(entry >> 8) });
                    Send(0x0505, 0x00, found.ToArray());
                    break;
                case 0xFD92: // write: connection handle, attribute handle, value
                    ushort handle = (ushort)(p[2] | p[3] << 8);
                    byte[] value = p.Skip(4).ToArray();
                    if (!linked)
                        Send(0x067F, NotConnected, 0x92, 0xFD, 0x00);
                    else if (handle == ConfigHandle)
                    {
                        notify = value.Length > 0 && value[0] == 0x01;
                        Send(0x0513, 0x00, 0x00, 0x00, 0x00);
                        if (!written)
                            Send(0x0607, 0x00, 0x00, 0x00, 0x50, 0x00, 0x00, 0x00, 0xD0, 0x07);
                        written = true;
                    }
                    else if (handle == writeHandle)
                    {
                        meter.Command(value);
                        Send(0x0513, 0x00, 0x00, 0x00, 0x00);
                    }
                    else // an error response to a write request: invalid handle
                        Send(0x0501, 0x00, 0x00, 0x00, 0x04, 0x12, p[2], p[3], 0x01);
                    break;
            }
        }

        /// <summary>
        /// Ends the link with the given reason; the notifications stop with it.
        /// </summary>
        private void Unlink(byte reason)
        {
            linked = false;
            notify = false;
            Send(0x0606, 0x00, 0x00, 0x00, reason);
        }

        /// <summary>
        /// Sends the meter's frame as a HandleValueNotification while it is switched on.
        /// </summary>
        private void Notify()
        {
            lock (events)
            {
                // A meter whose notifications are still queued sends no more of them.
                if (!linked || !notify || events.Count > 0)
                    return;
                byte[] frame = meter.Frame();
                List<byte> data = new List<byte> { 0x00, 0x00, (byte)(frame.Length + 2), (byte)NotifyHandle, NotifyHandle >> 8 };
                data.AddRange(frame);
                Send(0x051B, 0x00, data.ToArray());
            }
        }

        /// <summary>
        /// Queues one event: 04 FF, length, event code little-endian, status, data.
        /// </summary>
        private void Send(ushort code, byte status, params byte[] data)
        {
            List<byte> frame = new List<byte> { 0x04, 0xFF, (byte)(data.Length + 3), (byte)code, (byte)(code >> 8), status };
            frame.AddRange(data);
            if (!events.IsAddingCompleted)
                events.Add(frame.ToArray());
        }
    }
}
