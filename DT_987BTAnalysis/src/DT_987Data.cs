/*
 * Turns one reading payload (the bytes between a frame's length field and its 0x0d terminator, as
 * passed in by DT_987BTdataAnalysis.ProcessData) into display-ready properties. The constructor
 * reads the payload by fixed position: the rotary selector, five digit codes, a decimal-point
 * code, a unit, a multiplier, and two flag bytes. Each flag byte is expanded into an
 * eight-character bit string and read bit by bit. The value text is built from the digit codes,
 * given its decimal point, and formatted to a digit count that depends on Hires. The sign is added
 * last, so the flags must be decoded before the value is formatted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DT_987BTAnalysis
{
    /// <summary>
    ///  旋鈕檔位列舉
    /// </summary>
    public enum Stalls
    {
        /// <summary>
        /// 交流電壓測量
        /// </summary>
        Rotary_ACV_F1 = 1,
        /// <summary>
        /// 直流電壓測量
        /// </summary>
        Rotary_DCV_F2 = 2,
        /// <summary>
        /// 毫伏直流電壓
        /// </summary>
        Rotary_mV_F3_DC = 0x03,
        /// <summary>
        /// 電阻蜂鳴通斷測試 二極體
        /// </summary>
        Rotary_RSD_F4 = 4,
        /// <summary>
        /// 電容 溫度測量
        /// </summary>
        Rotary_CAP_F5 = 5,
        /// <summary>
        /// 頻率 工作週期比 負工作週期比 直流信號/交流信號的直流補償量
        /// </summary>
        Rotary_CF_F6 = 6,
        /// <summary>
        /// F8 0uA>   直流微安電流測量
        /// </summary>
        Rotary_I6000uA_F8_DC = 7,
        /// <summary>
        /// F8 600mA>     直流毫安電流測量
        /// </summary>
        Rotary_I600mA_F8_DC = 8,
        /// <summary>
        /// F8 10A>       直流安培電 
        /// </summary>
        Rotary_I10A_F8_DC = 9,
        /// <summary>
        /// 4-20mA轉化(%)
        /// </summary>
        Rotary_imapercentum_F10 = 10,
        /// <summary>
        /// 交流毫伏電壓測量
        /// </summary>
        Rotary_mV_F3_AC = 11,// F3  交流電壓
        /// <summary>
        /// Dio /四線式Diode PN結正向壓降測量
        /// </summary>
        Rotary_RSD_F4_Dio = 0x0f,
        /// <summary>
        /// 來回切換F1和F11直流電壓和交流電壓測量
        /// </summary>
        Rotary_VAC_F1_HZ = 0x10,
        /// <summary>
        /// 來回切換F1和F11直流電壓和交流電壓測量  低通濾波
        /// </summary>
        Rotary_VAC_F1_LO = 0x11,
        /// <summary>
        /// 來回切換F8微安電流及直流電流和微安電流及交流電流測量
        /// </summary>
        Rotary_I6000uA_F8_AC = 0x12,
        /// <summary>
        /// 來回切換F8毫安電流及直流電流和毫安電流及交流電流測量
        /// </summary>
        Rotary_I600mA_F8_AC = 0x13,
        /// <summary>
        /// 來回切換F8安培電流及直流電流和安培電流及交流電流測量
        /// </summary>
        Rotary_I10A_F8_AC = 0x14,
        /// <summary>
        /// 來回切換VF7直流電壓和交流電壓與LOZ直流電壓和交流電壓測量
        /// </summary>
        Rotary_VACLOZ_F7_DC = 0x15,
        /// <summary>
        /// 來回切換VF7交流電壓與LOZ交流電壓測量
        /// </summary>
        Rotary_VACLOZ_F7_AC = 0x16,
        /// <summary>
        /// Rotary_RSD_F4_CON
        /// </summary>
        Rotary_RSD_F4_CON = 0x20,

    }

    /// <summary>
    /// Each instance is immutable from outside except for SetTime, and it decodes everything in its
    /// constructor.
    /// </summary>
    public class DT_987Data
    {
        #region // 屬性

        /// <summary>
        ///  當前返回資料接收時間
        /// </summary>
        public DateTime GetTime { get; private set; }

        /// <summary>
        /// 旋鈕檔位
        /// </summary>
        public Stalls stall { get; private set; }

        /// <summary>
        /// 低通濾波
        /// </summary>
        public bool LowPass { get; private set; }

        /// <summary>
        ///  是或否蜂鳴
        /// </summary>
        public bool IsBeep { get; private set; }

        /// <summary>
        /// 是否相對模式
        /// </summary>
        public bool IsREL { get; private set; }

        /// <summary>
        ///  Hold
        /// </summary>
        public string Hold { get; private set; }

        /// <summary>
        /// Auto或Manual檔位
        /// </summary>
        public string Auto { get; private set; }

        /// <summary>
        /// AC或DC工作模式
        /// </summary>
        public string ACorDC { get; private set; }

        /// <summary>
        /// 中間資料是否Max或Min
        /// </summary>
        public string MaxandMin { get; private set; }

        /// <summary>
        /// 主要資料
        /// </summary>
        public string Unit { get; private set; }

        /// <summary>
        /// 次要單位
        /// </summary>
        public string UnitSecond { get; private set; }

        /// <summary>
        /// 數值資料
        /// </summary>
        public string DataValue { get; private set; }

        /// <summary>
        /// 是否高分辨率
        /// </summary>
        public bool Hires { get; private set; }
        #endregion

        /// <summary>
        /// Working copy of the payload that the constructor consumes from the front, so later
        /// indexes are relative to what remains.
        /// </summary>
        List<byte> buffer;
        /// <summary>
        /// Set by Flag1 from bit 7 of the first flag byte and read later by boolNegative.
        /// </summary>
        bool Negative;
        /// <summary>
        /// The current culture's decimal separator, so the text handed to float.Parse (which also
        /// uses the current culture) parses correctly; under a comma culture the value becomes
        /// "12,346".
        /// </summary>
        string point;
        /// <summary>
        /// 儲存傳回資料並分析
        /// </summary>
        /// <param name="bytes">回傳資料</param>
        public DT_987Data(byte[] bytes)
        {
            // Read once per reading, so a culture change between readings affects later readings
            // only.
            point = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;

            this.buffer = new List<byte>();
            buffer.AddRange(bytes);
            // The first byte is cast without a range check; a byte with no named member still
            // produces a Stalls value.
            stall = (Stalls)buffer[0];
            buffer.RemoveAt(0);
            // digits[0] is the least significant position because getValue walks the array from
            // the end.
            byte[] digits = new byte[5];
            buffer.CopyTo(0, digits, 0, 5);
            buffer.RemoveRange(0, 5);

            // After the two removals, buffer[0] is the decimal-point code, [1] the unit, [2] the
            // multiplier, [3] flag 1 and [4] flag 2, so a payload shorter than 11 bytes throws
            // here or earlier.
            Unit = getUnit(buffer[1]);                          //單位
            UnitSecond = getUnitSecond(buffer[2]);              //單位倍數

            // Writes the first flag byte in decimal to the console for every reading constructed.
            Console.WriteLine(buffer[3].ToString());

            #region //旗標1 2
            // Must run before getReturnData, which reads Hires, and before boolNegative, which
            // reads Negative.
            Flag1(bytetoSB(buffer[3]));
            Flag2(bytetoSB(buffer[4]));
            #endregion

            #region // 數值資料
            // Formatting may clear Hires for the CF and CAP selectors, so Hires reflects the
            // format actually used.
            DataValue = getReturnData(getValue(digits), buffer[0]);

            // Runs after formatting so the minus is prefixed to the final text, including an
            // overload text such as "0L".
            boolNegative();

            #endregion
        }

        /// <summary>
        /// 是否Negative
        /// </summary>
        void boolNegative()
        {
            // The sign comes only from the flag bit; a "-" produced by digit code 12 is separate.
            if (Negative)
            {
                DataValue = "-" + DataValue;
            }
        }


        /// <summary>
        /// 格式化回傳資料
        /// </summary>
        /// <param name="value"></param>
        /// <param name="PointPosition"></param>
        /// <returns></returns>
        string getReturnData(string value, byte PointPosition)
        {
            // Capacitance/temperature and frequency selectors always use the shorter format,
            // whatever the flag bit said.
            if (stall == Stalls.Rotary_CF_F6 || Stalls.Rotary_CAP_F5 == stall)
            {
                Hires = false;
            }
            // "0L" is the overload text from getValue and cannot be parsed as a number, so it
            // takes the other branch.
            if (value != "0L")
            {
                int pos = 0;
                // Codes 1–3 and 4–6 give the same digit count; any other code leaves pos at 0.
                switch (PointPosition)
                {
                    case 3:
                    case 6:
                        pos = 3;
                        break;
                    case 2:
                    case 5:
                        pos = 2;
                        break;
                    case 1:
                    case 4:
                        pos = 1;
                        break;
                }
                // The separator goes pos+1 digits from the end, and the non-Hires format then
                // rounds off one digit: "12346" with code 2 becomes "12.346", printed as "12.35",
                // or as "12.346" when Hires is set.
                if (!Hires)
                    value = float.Parse(value.Insert(value.Length - (pos + 1), point)).ToString("F" + pos);
                else
                    value = float.Parse(value.Insert(value.Length - (pos + 1), point)).ToString("F" + (pos + 1));
            }
            else
            {
                // Frequency-selector overloads are returned as "0L" with no point.
                if (stall != Stalls.Rotary_CF_F6)
                {
                    // The byte cast wraps, so code 4 gives 255 and mainData leaves the text alone;
                    // code 2 gives 1, producing "0.L".
                    value = mainData(value, (byte)(4 - (PointPosition + 1)));
                }
            }
            


            return value;
        }

        /// <summary>
        /// listbyte[] ToString
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        string getValue(byte[] list)
        {
            // Digit codes 0–9 append that digit, 12 appends "-", and 11 and 13–15 add nothing;
            // values outside 0–15 are also skipped because the switch has no default.
            string value = "";
            // Iterates from the last byte so the most significant digit is written first.
            for (int i = list.Length - 1; i >= 0; i--)
            {
                switch (list[i])
                {
                    case 11:
                        break;
                    case 12:
                        value += "-";
                        break;
                    case 1:
                        value += "1";
                        break;
                    case 2:
                        value += "2";
                        break;
                    case 3:
                        value += "3";
                        break;
                    case 4:
                        value += "4";
                        break;
                    case 5:
                        value += "5";
                        break;
                    case 6:
                        value += "6";
                        break;
                    case 7:
                        value += "7";
                        break;
                    case 8:
                        value += "8";
                        break;
                    case 9:
                        value += "9";
                        break;
                    case 10:
                        // Code 10 discards everything built so far, and digits met afterwards are
                        // appended after "0L".
                        value = "0L";
                        break;
                    case 13:
                        break;
                    case 14:
                        break;
                    case 15:
                        break;
                    case 0:
                        value += "0";
                        break;
                }
            }
            return value;
        }

        /// <summary>
        ///  旗標1解擇
        /// </summary>
        void Flag1(StringBuilder sb)
        {
            // sb[0] is bit 7 because bytetoSB writes the byte most significant bit first.
            if (sb[0] == '1')
                Negative = true;
            else
                Negative = false;

            // Bit 4 is LowPass and bit 3 is Hires; bits 2–0 are not read.
            if (sb[3] == '1')
                LowPass = true;
            else
                LowPass = false;

            if (sb[4] == '1')
                Hires = true;
            else
                Hires = false;

            // Bits 6–5 select the hold text; the pattern 11 matches no branch, so Hold stays null.
            if (sb[1].ToString() + sb[2].ToString() == "00")        //Hold模式 = 0
            {
                Hold = "";
            }
            else if (sb[1].ToString() + sb[2].ToString() == "01")//Hold模式 = 1
            {
                Hold = "HOLD";
            }
            else if (sb[1].ToString() + sb[2].ToString() == "10")//Hold模式 = 2
            {
                Hold = "AUTOHOLD";
            }

        }

        /// <summary>
        /// 旗標2解擇
        /// </summary>
        void Flag2(StringBuilder sb)
        {
            // Bits 7–6 of flag 2 give the coupling; 11 leaves ACorDC null.
            if (sb[0].ToString() + sb[1].ToString() == "00")
            {
                ACorDC = "";
            }
            else if (sb[0].ToString() + sb[1].ToString() == "01")
            {
                ACorDC = "DC";
            }
            else if (sb[0].ToString() + sb[1].ToString() == "10")
            {
                ACorDC = "AC";
            }

            // Bits 5–4: 11 means Manual with relative mode, and 00 leaves IsREL at its default
            // false.
            if (sb[2].ToString() + sb[3].ToString() == "00")
            {
                Auto = "";
            }
            else if (sb[2].ToString() + sb[3].ToString() == "01")
            {
                Auto = "Auto";
                IsREL = false;
            }
            else if (sb[2].ToString() + sb[3].ToString() == "10")
            {
                Auto = "Manual";
                IsREL = false;
            }
            else if (sb[2].ToString() + sb[3].ToString() == "11")
            {
                Auto = "Manual";
                IsREL = true;
            }

            // Bits 3–2 pick the recording statistic shown.
            if (sb[4].ToString() + sb[5].ToString() == "00")
            {
                MaxandMin = "";
            }
            else if (sb[4].ToString() + sb[5].ToString() == "01")
            {
                MaxandMin = "Max";
            }
            else if (sb[4].ToString() + sb[5].ToString() == "10")
            {
                MaxandMin = "Min";
            }
            else if (sb[4].ToString() + sb[5].ToString() == "11")
            {
                MaxandMin = "Avg";
            }

            // The peak bits 1–0 are consulted only when no Max/Min/Avg is active; flag 2 = 0x43
            // (01000011) gives "DC", Auto "", and "PMaxPMin".
            if (MaxandMin == "")
                if (sb[6].ToString() + sb[7].ToString() == "00")
                {
                    MaxandMin = "";
                }
                else if (sb[6].ToString() + sb[7].ToString() == "01")
                {
                    MaxandMin = "PMax";
                }
                else if (sb[6].ToString() + sb[7].ToString() == "10")
                {
                    MaxandMin = "PMin";
                }
                else if (sb[6].ToString() + sb[7].ToString() == "11")
                {
                    MaxandMin = "PMaxPMin";
                }
        }

        /// <summary>
        /// 主單位定義
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        string getUnit(byte b)
        {
            string ReturnValue = "";

            // Also sets IsBeep, which is true only for code 6 (continuity Ω); codes 1 and 7 both
            // give "V", and unknown codes return "" and leave IsBeep false.
            switch (b)
            {
                case 0x00:
                    IsBeep = false;
                    break;
                case 0x01:
                    IsBeep = false;
                    ReturnValue = "V";
                    break;
                case 0x02:
                    IsBeep = false;
                    ReturnValue = "A";
                    break;
                case 0x03:  //主單位電阻
                    IsBeep = false;
                    ReturnValue = "Ω";
                    break;
                case 0x04:  //主頻率
                    IsBeep = false;
                    ReturnValue = "HZ";
                    break;
                case 0x05:
                    IsBeep = false;
                    ReturnValue = "F";
                    break;
                case 0x06:
                    IsBeep = true;
                    ReturnValue = "Ω";
                    break;
                case 0x07:
                    IsBeep = false;
                    ReturnValue = "V";
                    break;
                case 0x08:
                    IsBeep = false;
                    ReturnValue = "°C";//主溫度
                    break;
                case 0x09:
                    IsBeep = false;
                    ReturnValue = "°F";//主溫度
                    break;
                case 0x0A:
                    IsBeep = false;
                    ReturnValue = "%";
                    break;
            }
            return ReturnValue;
        }
        /// <summary>
        /// 次單位定義
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        string getUnitSecond(byte b)
        {
            string ReturnValue = "";
            // Codes 1 and 7 both give "K", and 4 and 6 both give "µ"; 0 and unknown codes mean no
            // prefix.
            switch (b)
            {
                case 0x01:
                    ReturnValue = "K";
                    break;
                case 0x02:
                    ReturnValue = "M";
                    break;
                case 0x03:
                    ReturnValue = "n";
                    break;
                case 0x04:
                    ReturnValue = "µ";
                    break;
                case 0x05:
                    ReturnValue = "m";
                    break;
                case 0x06:
                    ReturnValue = "µ";
                    break;
                case 0x07:
                    ReturnValue = "K";
                    break;
            }
            return ReturnValue;
        }

        /// <summary>
        /// 轉換傳回資料為StringBuilder
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        StringBuilder bytetoSB(byte b)
        {
            StringBuilder sb = new StringBuilder();
            // Convert.ToString with base 2 drops leading zeros, e.g. 5 gives "101".
            string strReceive = Convert.ToString(b, 2);    //二進制
            // Left-pads to exactly eight characters so fixed indexes map to bits: 5 becomes
            // "00000101".
            strReceive = strReceive.Insert(0, new string('0', 8 - strReceive.Length));// 轉換8位數資料
            return sb.Append(strReceive);
        }

        /// <summary>
        /// 將數值轉換為有小數點的字串
        /// </summary>
        /// <param name="data"></param>
        /// <param name="decimalPointPosition"></param>
        /// <returns></returns>
        string mainData(string data, byte decimalPointPosition)
        {
            // Inserts a literal "." rather than the culture separator, and only when the index is
            // within the text; for "0L", positions 0–2 are valid and larger ones return the text
            // unchanged.
            if (data.Length > 0 && decimalPointPosition <= data.Length)
            {
                data = data.Insert(decimalPointPosition, ".");
            }
            return data;
        }
        /// <summary>
        /// 設置紀錄當前獲取時間
        /// </summary>
        /// <param name="date"></param>
        public void SetTime(DateTime date)
        {
            // The constructor never sets GetTime, so it stays default(DateTime) until this is
            // called.
            GetTime = date;
        }
    }
}
