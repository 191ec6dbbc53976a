// Stand-in for the DT-987 multimeter: not the meter, only its state (one fixed reading and the
// hold switch) encoded into the frames that the meter sends over Bluetooth LE.
using System;
using System.Collections.Generic;

namespace EN6Dongle
{
    /// <summary>
    /// The state of the stand-in meter and the DT-987 frames it gives.
    /// </summary>
    public class Meter
    {
        /// <summary>
        /// Dial position Rotary_DCV_F2, unit V without prefix, and flag 2 as DC (01) and Auto (01).
        /// </summary>
        const byte DialDCV = 0x02, UnitV = 0x01, NoPrefix = 0x00, FlagsDCAuto = 0x50;
        /// <summary>
        /// Flag 1: bit 7 is the sign, bits 6..5 the hold state (01 = HOLD).
        /// </summary>
        const byte FlagNegative = 0x80, FlagHold = 0x20;
        private readonly byte[] digits = new byte[5];
        private readonly byte pointCode;
        private readonly bool negative;
        /// <summary>
        /// Whether the display is held (switched by the HOLD command)
        /// </summary>
        private bool hold;

        /// <summary>
        /// Takes a reading such as "12.345" or "-0.5": at most five digits with one to four decimals.
        /// </summary>
        public Meter(string reading)
        {
            negative = reading.StartsWith("-");
            string text = reading.TrimStart('-');
            int point = text.IndexOf('.');
            int decimals = point < 0 ? 0 : text.Length - point - 1;
            string number = text.Replace(".", "");
            if (decimals < 1 || decimals > 4 || number.Length > 5 || !ulong.TryParse(number, out _))
                throw new ArgumentException("A reading has at most five digits and one to four decimals: " + reading);
            number = number.PadLeft(5, '0');
            // The digits go least significant first; the point code puts the point code + 1
            // digits from the right.
            for (int i = 0; i < 5; i++)
                digits[i] = (byte)(number[4 - i] - '0');
            pointCode = (byte)(decimals - 1);
        }

        /// <summary>
        /// One frame: D5 F0, the payload length high byte first, the 11-byte payload, 0D.
        /// </summary>
        public byte[] Frame()
        {
            List<byte> frame = new List<byte> { 0xD5, 0xF0, 0x00, 0x0B, DialDCV };
            frame.AddRange(digits);
            frame.Add(pointCode);
            frame.Add(UnitV);
            frame.Add(NoPrefix);
            frame.Add((byte)((negative ? FlagNegative : 0) | (hold ? FlagHold : 0)));
            frame.Add(FlagsDCAuto);
            frame.Add(0x0D);
            return frame.ToArray();
        }

        /// <summary>
        /// Takes a command as getCommandBytes builds it (D5 FC, code, argument, D5); HOLD (0x90)
        /// switches the hold state; other bytes change nothing.
        /// </summary>
        public void Command(byte[] bytes)
        {
            if (bytes.Length == 5 && bytes[0] == 0xD5 && bytes[1] == 0xFC && bytes[2] == 0x90 && bytes[4] == 0xD5)
                hold = !hold;
        }
    }
}
