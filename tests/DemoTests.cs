/*
 * Checks, without WPF, how log lines become frame summaries and typed parts, and how the command
 * and tag tables answer look-ups. It also checks how terminal messages are found and which
 * transaction state each EMV result code gives.
 */
using System.Linq;
using contact_emv_demo;
using IDTechSDK;
using KioskIIIDemo;
using Xunit;
using T = contact_emv_demo.DataStreamModel.DATA_TYPE;

namespace Tests
{
    /// <summary>
    /// The demo's log and result logic that needs no WPF.
    /// </summary>
    public class DemoTests
    {
        /// <summary>
        /// Makes a fresh parser and interpreter for each call, so tests share no instances.
        /// </summary>
        static LogModel interpret(string line)
        {
            return new LogInterpreter().interpret(new LogParser().parse(line));
        }

        [Fact]
        public void AckFrameIsSummarisedAsAck()
        {
            // Split as 02, length 01 00, response 06, LRC 06, checksum 06 and end 03; the single
            // payload byte 06 goes with the summary ACK.
            LogModel log = interpret("12:34:56.789 IN: 02010006060603");
            Assert.Equal("12:34:56.789 IN:", log.timestamp);
            Assert.Equal("ACK", log.summary);
            Assert.Equal(new[] { T.STX, T.DATA_LENGTH, T.RESPONSE, T.LRC, T.CHECKSUM, T.ETX }, log.dataStream.Select(d => d.type));
        }

        [Fact]
        public void CommandFrameSplitsCommandAndData()
        {
            // Length 07 00 means seven payload bytes. The first four, 72 46 05 01, match the Start
            // Transaction key and name the summary, and the other three, 00 1E 1E, are data.
            LogModel log = interpret("12:34:56.789 OUT: 02070072460501001e1e30fa03");
            Assert.Equal("12:34:56.789 OUT:", log.timestamp);
            Assert.Equal("Start Transaction", log.summary);
            Assert.Equal(new[] { "02", "07 00", "72 46 05 01", "00 1E 1E", "30", "FA", "03" }, log.dataStream.Select(d => d.value));
            Assert.Equal(new[] { T.STX, T.DATA_LENGTH, T.COMMAND, T.DATA, T.LRC, T.CHECKSUM, T.ETX }, log.dataStream.Select(d => d.type));
        }

        [Fact]
        public void LcdDisplayControlFrameNamesThePredefinedMessage()
        {
            // mode DATA, no key input, language "EN", predefined message 0B
            LogModel log = interpret("12:34:56.789 IN: 0210004972010B000300000200454E0000810BB1EB03");
            // The summary names the predefined message, while the command part keeps the table
            // name LCD Display Control and the part after it is typed as a response.
            Assert.Equal("EMV_CALLBACK_TYPE_LCD (\"INSERT CARD\")", log.summary);
            Assert.Equal(T.COMMAND, log.dataStream[2].type);
            Assert.Equal("49 72 01", log.dataStream[2].value);
            Assert.Equal("LCD Display Control", log.dataStream[2].context);
            Assert.Equal(T.RESPONSE, log.dataStream[3].type);
        }

        [Fact]
        public void NonNgaLineHasNoDataStream()
        {
            // The frame stops after 06 06, short of the checksum and 03 that the ACK frame
            // carries, so no data stream is built.
            Assert.Null(interpret("12:34:56.789 IN: 0201000606").dataStream);
        }

        [Fact]
        public void CommandDatabaseMatchesPrefixesAndWholeCommands()
        {
            Assert.True(CommandDatabaseModel.isPartOfCommandInDatabase("7246"));
            Assert.False(CommandDatabaseModel.isPartOfCommandInDatabase("7299"));
            Assert.Equal("Start Transaction", CommandDatabaseModel.getCommandFromDatabase("72460501").commandDescription);
            // Look-up needs a whole key, so a valid prefix alone finds nothing.
            Assert.Null(CommandDatabaseModel.getCommandFromDatabase("7246"));
            Assert.Null(CommandDatabaseModel.getCommandFromDatabase(null));
        }

        [Fact]
        public void TagDatabaseLoadsTheShippedCsv()
        {
            TLVDatabaseModel.processCSVFile();
            // Multi-byte tags are looked up with a space between bytes, as in "9F 02", while "95"
            // is a single byte.
            Assert.Equal("Amount, Authorised (Numeric)", TLVDatabaseModel.getTLVDataFromDatabase("9F 02").name);
            Assert.True(TLVDatabaseModel.isInTLVDatabase("95"));
            Assert.All(TLVDatabaseModel.TLVDatabase, row => Assert.NotEqual("", row.maxLength));
        }

        [Fact]
        public void TerminalMessagesByIdAndNeverNull()
        {
            byte[] english = { (byte)'E', (byte)'N' };
            Assert.Equal("Approved", DeviceTerminalInfo.getDisplayMessage(english, 0x03));
            Assert.Equal("Remove Card", DeviceTerminalInfo.getDisplayMessage(english, 0x10));
            // An unknown message id gives an empty string rather than null.
            Assert.Equal("", DeviceTerminalInfo.getDisplayMessage(english, 0x7F));
        }

        [Theory]
        [InlineData(EMV_RESULT_CODE.EMV_RESULT_CODE_START_TRANS_SUCCESS, "AUTHENTICATE_WAITING")]
        [InlineData(EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE, "COMPLETE_WAITING")]
        [InlineData(EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED, "COMPLETED")]
        [InlineData(EMV_RESULT_CODE.EMV_RESULT_CODE_DECLINED_OFFLINE, "COMPLETED")]
        [InlineData(EMV_RESULT_CODE.EMV_RESULT_CODE_MSR_SUCCESS, "UNKNOWN")]
        public void TransactionStateFollowsTheResultCode(EMV_RESULT_CODE code, string state)
        {
            Assert.Equal(state, Utils.getTransactionStateFromEMVResultCode(code).ToString());
        }
    }
}
