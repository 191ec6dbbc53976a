/*
 * Checks DT_987BTdataAnalysis by feeding it hand-built DT-987 frames through addByte and
 * collecting the readings that DataChange raises. Frame wraps a payload in the D5 F0 header, a
 * two-byte length and the 0D terminator, and Reading fills it with one fixed DCV reading whose
 * prefix and flag bytes vary. Each Feed uses a fresh analysis, so no bytes carry over between
 * cases. The cases cover frames split across calls, bytes before a header, bad lengths and
 * terminators, several frames in one call, value formatting, flag decoding and the command bytes.
 */
using System.Collections.Generic;
using System.Linq;
using DT_987BTAnalysis;
using Xunit;

// The BlueTooth tests share the trace listeners and serve pseudo-terminals: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// A DT-987 frame: D5 F0, payload length high byte first, payload, 0D.
        /// </summary>
        static byte[] Frame(params byte[] payload)
        {
            // The length's high byte is always 00, so a payload must stay under 256 bytes;
            // Reading's 11-byte payload gives 00 0B and a 16-byte frame.
            return new byte[] { 0xD5, 0xF0, 0x00, (byte)payload.Length }.Concat(payload).Concat(new byte[] { 0x0D }).ToArray();
        }

        /// <summary>
        /// DCV dial, digits 12340 (least significant first), point code 2, V, the given prefix and flags.
        /// </summary>
        static byte[] Reading(byte flag1 = 0x00, byte flag2 = 0x50, byte prefix = 0x00)
        {
            // Digits 00 04 03 02 01 read 12340; with point code 2 they come out as 12.34, or as
            // 12.340 when flag 1 has 0x08 set.
            return Frame(0x02, 0x00, 0x04, 0x03, 0x02, 0x01, 0x02, 0x01, prefix, flag1, flag2);
        }

        static List<DT_987Data> Feed(params byte[][] pieces)
        {
            List<DT_987Data> readings = new List<DT_987Data>();
            DT_987BTdataAnalysis analysis = new DT_987BTdataAnalysis();
            analysis.DataChange += readings.Add;
            foreach (byte[] piece in pieces)
                analysis.addByte(piece);
            return readings;
        }

        [Fact]
        public void AFrameInTwoPiecesGivesOneReading()
        {
            byte[] frame = Reading(flag1: 0x20, prefix: 0x05);
            // The cut after seven bytes falls inside the payload, after the header and three
            // payload bytes, so the reading has to wait for the second call; prefix 05 gives m and
            // flag 1 0x20 gives HOLD.
            DT_987Data data = Assert.Single(Feed(frame.Take(7).ToArray(), frame.Skip(7).ToArray()));
            Assert.Equal(Stalls.Rotary_DCV_F2, data.stall);
            Assert.Equal("12.34", data.DataValue);
            Assert.Equal("V", data.Unit);
            Assert.Equal("m", data.UnitSecond);
            Assert.Equal("DC", data.ACorDC);
            Assert.Equal("Auto", data.Auto);
            Assert.Equal("HOLD", data.Hold);
        }

        [Fact]
        public void BytesBeforeTheHeaderAreSkipped()
        {
            // The lone D5 followed by 11 must not start a frame.
            Assert.Equal("12.34", Assert.Single(Feed(new byte[] { 0x00, 0xD5, 0x11 }.Concat(Reading()).ToArray())).DataValue);
        }

        [Fact]
        public void ANegativeLengthOrAWrongTerminatorIsSkipped()
        {
            byte[] badEnd = Reading();
            badEnd[badEnd.Length - 1] = 0x0E;
            Assert.Empty(Feed(badEnd));
            // A length high byte of 80 is refused, and the frame after it is still found.
            Assert.Single(Feed(new byte[] { 0xD5, 0xF0, 0x80, 0x00, 0x01 }, Reading()));
            // After a wrong terminator, the next frame still gives its reading.
            Assert.Single(Feed(badEnd, Reading()));
        }

        [Fact]
        public void EveryFrameOfAnAddByteGivesAReading()
        {
            byte[] frame = Reading();
            Assert.Equal(2, Feed(frame.Concat(frame).ToArray()).Count);
            // Here the second frame starts in the first call and ends in the second.
            Assert.Equal(2, Feed(frame.Concat(frame.Take(3)).ToArray(), frame.Skip(3).ToArray()).Count);
        }

        [Fact]
        public void TheValueFollowsTheDigitAndFlagRules()
        {
            // Digit codes 0A and 0B give the text 0L rather than a number.
            Assert.Equal("0L", Feed(Frame(0x02, 0x0A, 0x0B, 0x0B, 0x0B, 0x0B, 0x00, 0x01, 0x00, 0x00, 0x50))[0].DataValue);
            DT_987Data hires = Feed(Reading(flag1: 0x08))[0];
            Assert.True(hires.Hires);
            Assert.Equal("12.340", hires.DataValue);
            Assert.Equal("-12.34", Feed(Reading(flag1: 0x80))[0].DataValue);
        }

        /// <summary>
        /// Each row pairs flag bytes with the modes decoded from them; 0x50, Reading's default flag
        /// 2, decodes as DC and Auto.
        /// </summary>
        [Theory]
        [InlineData(0x40, 0xA4, "AUTOHOLD", "AC", "Manual", false, "Max")]
        [InlineData(0x00, 0x78, "", "DC", "Manual", true, "Min")]
        [InlineData(0x00, 0x5C, "", "DC", "Auto", false, "Avg")]
        [InlineData(0x00, 0x53, "", "DC", "Auto", false, "PMaxPMin")]
        public void TheFlagBitsGiveTheModes(byte flag1, byte flag2, string hold, string acOrDc, string auto, bool rel, string maxMin)
        {
            DT_987Data data = Feed(Reading(flag1, flag2))[0];
            Assert.Equal(hold, data.Hold);
            Assert.Equal(acOrDc, data.ACorDC);
            Assert.Equal(auto, data.Auto);
            Assert.Equal(rel, data.IsREL);
            Assert.Equal(maxMin, data.MaxandMin);
        }

        [Fact]
        public void EachCommandHasItsFiveBytes()
        {
            DT_987BTdataAnalysis analysis = new DT_987BTdataAnalysis();
            Dictionary<Command, byte[]> expected = new Dictionary<Command, byte[]>
            {
                { Command.Initialization, new byte[] { 0xA0, 0x00 } },
                { Command.HOLD, new byte[] { 0x90, 0x00 } },
                { Command.MAXMIN, new byte[] { 0x91, 0x00 } },
                { Command.REL, new byte[] { 0x92, 0x00 } },
                { Command.PEAK, new byte[] { 0x93, 0x00 } },
                { Command.RANGE, new byte[] { 0x94, 0x00 } },
                { Command.Backlight, new byte[] { 0x95, 0x00 } },
                { Command.HZ, new byte[] { 0x96, 0x00 } },
                { Command.MODE, new byte[] { 0x97, 0x00 } },
                { Command.HIRES, new byte[] { 0x98, 0x00 } },
                { Command.AUTOHOLD, new byte[] { 0x99, 0x00 } },
                { Command.GetRecord_AutomaticShutdown, new byte[] { 0x9A, 0x01 } },
                { Command.GetRecord_NoAutomaticShutdown, new byte[] { 0x9A, 0x00 } },
            };
            // Every command is D5 FC, a code, an argument and D5; only the two GetRecord commands
            // differ by their argument, 01 and 00.
            foreach (KeyValuePair<Command, byte[]> command in expected)
                Assert.Equal(new byte[] { 0xD5, 0xFC, command.Value[0], command.Value[1], 0xD5 }, analysis.getCommandBytes(command.Key));
        }
    }
}
