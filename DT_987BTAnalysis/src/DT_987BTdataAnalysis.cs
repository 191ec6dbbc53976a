using System;
using System.Collections.Generic;
using System.Linq;

namespace DT_987BTAnalysis
{
    /// <summary>
    ///  傳送命令列舉
    /// </summary>
    public enum Command
    {
        /// <summary>
        /// 初始化
        /// </summary>
        Initialization,
        /// <summary>
        /// Hold
        /// </summary>
        HOLD,
        /// <summary>
        /// Max/Min
        /// </summary>
        MAXMIN,

        /// <summary>
        /// 相對
        /// </summary>
        REL,

        /// <summary>
        /// 峰值
        /// </summary>
        PEAK,

        /// <summary>
        ///  檔位
        /// </summary>
        RANGE,

        /// <summary>
        /// 背光
        /// </summary>
        Backlight,

        /// <summary>
        /// 直流電壓/直流電流 與 交流電壓/交流電流 的 頻率/工作/負工作比/直流補償量 測量項轉回 直流或交流量測
        /// </summary>
        HZ,

        /// <summary>
        /// 電阻
        /// </summary>
        MODE,

        /// <summary>
        /// 高分辨率切換
        /// </summary>
        HIRES,

        /// <summary>
        /// AUTOHOLD
        /// </summary>
        AUTOHOLD,

        /// <summary>
        ///  獲取運作記錄(有自動關機)
        /// </summary>
        GetRecord_AutomaticShutdown,

        /// <summary>
        ///  獲取運作記錄(沒自動關機)
        /// </summary>
        GetRecord_NoAutomaticShutdown,

    }

    /// <summary>
    /// Splits the incoming byte stream into frames and raises DataChange once for each complete
    /// frame. A frame is 0xD5 0xF0, a 16-bit big-endian payload length, the payload, then 0x0D.
    /// </summary>
    public class DT_987BTdataAnalysis
    {
        /// <summary>
        /// Holds bytes that are not yet a complete frame, kept across calls to addByte.
        /// </summary>
        List<byte> buffer;

        public DT_987BTdataAnalysis()
        {
            buffer = new List<byte>();
        }

        /// <summary>
        /// 添加收集的資料
        /// </summary>
        /// <param name="bytes">byte[]</param>
        public void addByte(byte[] bytes)
        {
            // Bytes may arrive in fragments of any size, so they are appended before the frame is
            // parsed.
            buffer.AddRange(bytes);

            ProcessData();
        }

        /// <summary>
        ///  資料更新事件
        /// </summary>
        public event DataChangeDelegate DataChange;

        public void ProcessData()
        {
            // Drops leading bytes until the buffer starts with 0xD5 0xF0. Stops with two or fewer
            // bytes left so that a header split across reads is kept.
            while (buffer.Count > 2 && (buffer[0] != 0xd5 || buffer[1] != 0xf0))      //去掉錯誤的資料
                buffer.RemoveAt(0);

            // Needs the two header bytes and both length bytes before the length can be read.
            if (buffer.Count > 4)       //字串中至齊要有1 2 4 資料數個
            {
                // The length is sent high byte first. The bytes are swapped because BitConverter
                // reads little-endian on the usual platforms. Example: 0x00 0x0B gives 11.
                byte[] data = { buffer[3], buffer[2] };       //抓取buffer長度數值
                int Count = BitConverter.ToInt16(data, 0);

                // A length with the top bit set reads as negative and cannot be a real frame, so
                // its first byte is dropped and the next header is looked for.
                if (Count < 0)          //資料長度不正確
                {
                    buffer.RemoveAt(0);
                    ProcessData();
                    return;
                }


                // A whole frame is 4 header bytes plus Count payload bytes plus 1 terminator, so
                // Count + 5.
                if (buffer.Count >= Count + 5)      //已有足夠資料可讀取
                {
                    // The terminator sits at index Count + 4. If any other byte is there, the
                    // length or the sync was wrong.
                    if (buffer[Count + 3 + 1] == 0x0d)       //資料長度正確
                    {
                        byte[] payload = new byte[Count];
                        buffer.CopyTo(4, payload, 0, payload.Length);
                        // Only this frame is removed; the bytes after it are processed next.
                        buffer.RemoveRange(0, Count + 5);
                        DT_987Data reading = new DT_987Data(payload);
                        if (DataChange != null)
                            DataChange(reading);
                        ProcessData();
                    }
                    else
                    {
                        // On a bad terminator the first byte is dropped. The recursive call then
                        // looks for the next header.
                        buffer.RemoveAt(0);
                        ProcessData();          //嘗試再處理資料
                    }
                }
            }
        }

        /// <summary>
        /// 取得命令 byte[]
        /// </summary>
        /// <param name="command">命令</param>
        public byte[] getCommandBytes(Command command)
        {
            {
                List<byte> buffer = new List<byte>();

                // Every command is five bytes: 0xD5 0xFC, a command code, an argument, then 0xD5.
                // A Command value outside the switch gives just the three framing bytes.
                buffer.Add(0xd5);
                buffer.Add(0xfc);

                switch (command)
                {
                    // 初始化
                    case Command.Initialization:
                        buffer.Add(0xa0);
                        buffer.Add(0x00);
                        break;
                    case Command.HOLD:
                        buffer.Add(0x90);
                        buffer.Add(0x00);
                        break;

                    case Command.MAXMIN:
                        buffer.Add(0x91);
                        buffer.Add(0x00);
                        break;
                    case Command.REL:
                        buffer.Add(0x92);
                        buffer.Add(0x00);
                        break;
                    case Command.PEAK:
                        buffer.Add(0x93);
                        buffer.Add(0x00);
                        break;
                    case Command.RANGE:
                        buffer.Add(0x94);
                        buffer.Add(0x00);
                        break;
                    case Command.Backlight:
                        buffer.Add(0x95);
                        buffer.Add(0x00);
                        break;

                    case Command.HZ:
                        buffer.Add(0x96);
                        buffer.Add(0x00);
                        break;

                    case Command.MODE:
                        buffer.Add(0x97);
                        buffer.Add(0x00);
                        break;

                    case Command.HIRES:
                        buffer.Add(0x98);
                        buffer.Add(0x00);
                        break;

                    // AUTOHOLD
                    case Command.AUTOHOLD:
                        buffer.Add(0x99);
                        buffer.Add(0x00);
                        break;

                    // The record request shares code 0x9A with the next case. Only the argument
                    // byte, 1 here and 0 there, tells the two apart.
                    case Command.GetRecord_AutomaticShutdown:
                        buffer.Add(0x9a);
                        buffer.Add(0x01);
                        break;
                    case Command.GetRecord_NoAutomaticShutdown:
                        buffer.Add(0x9a);
                        buffer.Add(0x00);
                        break;
                }
                buffer.Add(0xd5);
                return buffer.ToArray();
            }
        }

        /// <summary>
        ///  資料返回委託
        /// </summary>
        /// <param name="data"></param>
        public delegate void DataChangeDelegate(DT_987Data data);
    }
}
