/*
 * Checks the conversion helpers that need no sensor node. It covers type lookup and register
 * access on the static CANArray tables, DataToChar, which the cases show turning a value into four
 * little-endian data bytes or an error string, and CharToData, which turns an SDO answer back into
 * a value of the requested kind.
 */
using System.Linq;
using CANLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CANLibrary.Tests
{
    public class ConversionTests
    {
        [Theory]
        [InlineData("6401", "03", "S16")]
        [InlineData("23FF", "00", "U32")]
        [InlineData("1010", "02", "String")]
        [InlineData("300F", "00", "U8")]
        [InlineData("6401", "0A", "Register not found in index\nRegister: 6401.0A")]
        public void GetTypeAndLengthAnswersTheTableTypeOrNotFound(string Index, string SubIndex, string Expected)
        {
            // A register missing from the table gives this message string, with index and subindex
            // after a newline, in place of a type.
            Assert.Equal(Expected, CANArray.CAN360Array.GetTypeAndLength(Index, SubIndex));
        }

        [Fact]
        public void WriteRegisterSetsTheValueThatReadRegisterFinds()
        {
            // The clone keeps the write out of the shared static CAN360Array, which other tests
            // read.
            string[,] Table = (string[,])CANArray.CAN360Array.Clone();
            Table.WriteRegister("3012", "00", "250");
            Assert.Equal("250", Table.ReadRegister("3012", "00"));
            // 3014.00 was never written and is expected to read as an empty string.
            Assert.Equal("", Table.ReadRegister("3014", "00"));
        }

        [Fact]
        public void AccelerationTableFindsTheRangeLimitOfEachAxis()
        {
            Assert.Equal("U16", CANArray.CANAccelArray.GetTypeAndLength("3013", "00"));
        }

        [Theory]
        [InlineData((byte)0xAB, "AB000000")]
        [InlineData((sbyte)-5, "FB000000")]
        [InlineData((ushort)0xFE0C, "0CFE0000")]
        [InlineData((short)-500, "0CFE0000")]
        [InlineData(0x01020304u, "04030201")]
        [InlineData(-2, "FEFFFFFF")]
        [InlineData("0x1a-2b", "2B1A0000")]
        [InlineData("AB", "41420000")]
        [InlineData("0", "00000000")]
        [InlineData("0x12G4", "Error Check Hex value")]
        [InlineData("0x123456789", "Error Check length")]
        [InlineData("ABCDE", "Error Check Data Length")]
        public void DataToCharGivesLittleEndianBytesOrAnError(object Data, string Expected)
        {
            object[] Bytes = CANCommunication.DataToChar(Data);
            // Element 0 holds the error string on failure; otherwise the four bytes are joined as
            // hex in send order, e.g. (short)-500 is 0xFE0C, giving 0C FE 00 00, and "AB" gives
            // the ASCII codes 41 42.
            string Actual = Bytes[0] is string ? (string)Bytes[0] : string.Concat(Bytes.Select(Byte => ((byte)Byte).ToString("X2")));
            Assert.Equal(Expected, Actual);
        }

        [Theory]
        [InlineData(0x43, 'U', 4294967294u)]
        [InlineData(0x43, 'S', -2)]
        [InlineData(0x43, 'H', "FFFFFFFE")]
        [InlineData(0x47, 'U', 0xFFFFFEu)]
        [InlineData(0x47, 'S', 0xFFFFFE)]
        [InlineData(0x47, 'H', "FFFFFE")]
        [InlineData(0x4B, 'U', (ushort)0xFFFE)]
        [InlineData(0x4B, 'S', (short)-2)]
        [InlineData(0x4B, 'H', "FFFE")]
        [InlineData(0x4F, 'U', (byte)0xFE)]
        [InlineData(0x4F, 'S', (sbyte)-2)]
        [InlineData(0x4F, 'H', "FE")]
        public void CharToDataDecodesTheLengthOfTheAnswer(byte Command, char FeedbackType, object Expected)
        {
            byte[] Request = { 0x40, 0x01, 0x64, 0x03, 0, 0, 0, 0 };
            byte[] Answer = { Command, 0x01, 0x64, 0x03, 0xFE, 0xFF, 0xFF, 0xFF };
            // The answer command is 0x43 | (4 - size) << 2, so 0x4B keeps two of the bytes FE FF
            // FF FF: 0xFFFE, read as U 65534, S -2 or H FFFE.
            Assert.Equal(Expected, CANCommunication.CharToData(Answer, Request, FeedbackType));
        }

        [Fact]
        public void CharToDataRejectsAnAnswerForAnotherRegister()
        {
            byte[] Request = { 0x40, 0x01, 0x64, 0x03, 0, 0, 0, 0 };
            // Bytes 1 and 2 of the answer carry the index, low byte first, and byte 3 the
            // subindex; either one differing from the request gives an error string instead of a
            // value.
            Assert.Equal("Error Wrong index", CANCommunication.CharToData(new byte[] { 0x4B, 0x02, 0x64, 0x03, 0, 0, 0, 0 }, Request, 'U'));
            Assert.Equal("Error Wrong subindex", CANCommunication.CharToData(new byte[] { 0x4B, 0x01, 0x64, 0x04, 0, 0, 0, 0 }, Request, 'U'));
        }
    }
}
