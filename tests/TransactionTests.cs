/*
 * Drives contact EMV transactions end to end. Each test scripts the reader's replies, calls the
 * IDTech_emv or IDTech_device API, and then checks both the commands the reader received and the
 * callbacks queued by the constructor's handler. Because the callback and the device flags are
 * static, every test gets a fresh instance: its constructor registers a handler, and its Dispose
 * waits, unregisters it and clears the flags. Tests take callbacks one at a time through next, in
 * the order they were raised, and sent picks a single received command by its prefix.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using Augusta_emv;
using Augusta_KB_device;
using Augusta_parse;
using IDTechSDK;
using Xunit;
using static Tests.Reader;

namespace Tests
{
    /// <summary>
    /// Contact EMV transactions: the reader stand-in's frames reach the parser through the listener,
    /// and the parser's results reach the callback the test registered.
    /// </summary>
    public class TransactionTests : IDisposable
    {
        /// <summary>
        /// Keeps only the state, data and result of a callback; the raw bytes and the EMV argument
        /// are dropped.
        /// </summary>
        class Event
        {
            public DeviceState state;
            public IDTTransactionData data;
            public RETURN_CODE result;
        }

        /// <summary>
        /// A blocking queue lets the test wait for callbacks that arrive after the API call has
        /// already returned.
        /// </summary>
        readonly BlockingCollection<Event> events = new BlockingCollection<Event>();

        public TransactionTests()
        {
            // Registered before any test step, so callbacks raised by the very first command are
            // already queued.
            IDT_Device.setCallback((state, raw, data, emv, result) => events.Add(new Event { state = state, data = data, result = result }));
        }

        public void Dispose()
        {
            // lets the card-removal watch of a finished transaction end before the next test
            Thread.Sleep(700);
            // The callback and these flags are static and would otherwise carry over into the next
            // test's instance.
            IDT_Device.setCallback(null);
            IDT_Device.emvEvent = IDT_Device.cardSwiped = IDT_Device._autoAuthenticate = false;
            IDT_Device._autoAuthenticateTags = null;
            IDT_Device._ledStatus = 0;
        }

        Event next()
        {
            Event e;
            // Waits at most 5 seconds, so a missing callback fails the test instead of hanging it.
            Assert.True(events.TryTake(out e, 5000), "no callback");
            return e;
        }

        static string sent(string prefix)
        {
            // Single throws unless exactly one received command starts with the prefix, so a
            // command sent twice also fails the test.
            return received().Single(command => command.StartsWith(prefix));
        }

        // a transaction result as the reader sends it: ACK, result code, attribute byte, TLV
        static string result(string flagsAndCode, string tlv = "")
        {
            // The first byte of flagsAndCode carries the advise and reversal flags and the second
            // the result code. As the tests show, 0010 gives start success, 0004 go online, 0002
            // approved, 0000 approved offline and 0003 declined.
            return "06 " + flagsAndCode + " 00 " + tlv;
        }

        [Fact]
        public void WholeTransactionRunsFromStartToTheFinalResult()
        {
            // Each command prefix maps to its immediate 06 reply and, after the bar, the result
            // frame whose contents later reach the callback.
            script(@"
                72460501 => 06 | " + result("0010", "9F0206000000001250") + @"
                72460502 => 06 | " + result("0004", "9F270180 9F26081122334455667788") + @"
                72460503 => 06 | " + result("0002", "9F270140"));

            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_startTransaction(12.50, 0, 2, 0, 30, null, false));
            // The timeout 30 goes out as 1E, and the amount 12.50 as the six-byte 9F02 value
            // 000000001250, that is, 1250 minor units.
            Assert.StartsWith("72460501001E1E", sent("72460501"));
            Assert.Contains("9F0206000000001250", sent("72460501"));

            // Start success arrives with the idle state rather than as the end of the transaction.
            Event started = next();
            Assert.Equal(DeviceState.kDeviceStateIdle, started.state);
            Assert.Equal(EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT, started.data.Event);
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_START_TRANS_SUCCESS, started.data.emv_resultCode);

            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_authenticateTransaction(null));
            // Authenticate with no tags sends only 00 and the timeout byte 1E.
            Assert.Equal("72460502001E", sent("72460502"));
            Event online = next();
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE, online.data.emv_resultCode);
            // The online result's tags are handed over as raw TLV bytes and are decoded here to
            // read 9F26.
            Assert.Equal("1122334455667788", Common.processTLVUnencrypted(online.data.emv_unencryptedTags)["9F26"]);

            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_completeTransaction(false, hex("3030"), null, null, null));
            // The response code bytes 3030 go out as tag 8A with length 02.
            Assert.Equal("72460503018A023030", sent("72460503"));
            Event done = next();
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED, done.data.emv_resultCode);
            Assert.Equal(RETURN_CODE.SUCCESS, done.result);
        }

        [Fact]
        public void AutoAuthenticateRunsTheAuthenticateStepByItself()
        {
            // With auto-authenticate on, the start-success result never reaches the callback. The
            // authenticate command is sent without a test call, with these tags appended after 00
            // 1E, so the first callback is already go online.
            IDT_Device._autoAuthenticate = true;
            IDT_Device._autoAuthenticateTags = hex("9F3501 22");
            script(@"
                72460501 => 06 | " + result("0010") + @"
                72460502 => 06 | " + result("0004", "9F270180"));

            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_startTransaction(12.50, 0, 2, 0, 30, null, false));

            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE, next().data.emv_resultCode);
            Assert.Equal("72460502001E9F350122", sent("72460502"));
        }

        [Fact]
        public void CancelRaisesTransactionCancelled()
        {
            script("724606 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_cancelTransaction());
            Assert.Equal(DeviceState.TransactionCancelled, next().state);
            // Cancel is a bare 724606 with no data, and its success shows up as a
            // TransactionCancelled state rather than as a transaction result.
            Assert.Equal(new[] { "724606" }, received());
        }

        [Fact]
        public void RefusedCancelLeavesTheNextTransactionsResultToTheCallback()
        {
            script(@"
                724606 => 15 00 12
                72460501 => 06 | " + result("0000", "9F270140"));

            // A 15 reply is a refusal, and its trailing byte 12 comes back as the return code; the
            // next start must still deliver its result to the callback.
            Assert.Equal((RETURN_CODE)0x12, IDTech_emv.emv_cancelTransaction());
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_startTransaction(5, 0, 2, 0, 30, null, false));
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED_OFFLINE, next().data.emv_resultCode);
        }

        [Fact]
        public void ContactlessCancelLeavesTheNextTransactionsResultToTheCallback()
        {
            script("72460501 => 06 | " + result("0000", "9F270140"));

            // No contactless reply is scripted, so this call fails with UNKNOWN_TX_ERROR, and that
            // failure must not hold back the contact transaction that follows.
            Assert.Equal(RETURN_CODE.UNKNOWN_TX_ERROR, IDTech_device.ctls_cancelTransaction());
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_startTransaction(5, 0, 2, 0, 30, null, false));
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED_OFFLINE, next().data.emv_resultCode);
        }

        [Fact]
        public void AmountsUnderADecimalCommaCultureKeepTheirFraction()
        {
            script("72460501 => 06");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 12.5 as 12,5; the assertions show the amounts are still encoded as 1250
            // and 25 minor units, not cut off at the comma.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_startTransaction(12.5, 0.25, 2, 0, 30, null, false));
            }
            finally
            {
                // Restored in finally, so a failing call cannot leave later tests running under
                // the German culture.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Contains("9F0206000000001250", sent("72460501"));
            Assert.Contains("9F0306000000000025", sent("72460501"));
        }

        [Fact]
        public void RetrieveTransactionResultSendsTheTagListAndReadsTheTags()
        {
            script("72460701 => 06 9F0206000000001250 9F2701 80");
            IDTTransactionData data = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_retrieveTransactionResult(hex("9F029F27"), ref data));
            // The tag list goes out behind its length 4 as 0400, low byte first; everything after
            // the reply's 06 becomes the unencrypted tags.
            Assert.Equal(new[] { "72460701" + "0400" + "9F029F27" }, received());
            Assert.Equal(hex("9F0206000000001250 9F270180"), data.emv_unencryptedTags);
        }

        [Fact]
        public void LcdResponseCarriesModeAndSelection()
        {
            script("724901 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE.MENU, 2));
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE.NO_DISPLAY, 0));
            // MENU with selection 2 sends length 4, then mode 01, selection length 0100 and
            // selection 02; NO_DISPLAY sends only length 1 and mode 00.
            Assert.Equal(new[] { "72490106" + "0400" + "01" + "0100" + "02", "72490106" + "0100" + "00" }, received());
        }

        [Fact]
        public void PinResponseCarriesModeAndPin()
        {
            script("724902 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_callbackResponsePIN(EMV_PIN_MODE.ZERO_LENGTH, null, null));
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_callbackResponsePIN(EMV_PIN_MODE.PLAINTEXT_DOL, null, hex("31323334")));
            // ZERO_LENGTH sends length 1 and mode 00. PLAINTEXT_DOL sends length 9: mode 01, an
            // empty 0000 block for the null second argument, then 0400 and the four PIN bytes.
            Assert.Equal(new[] { "72490206" + "010000", "72490206" + "0900" + "01" + "0000" + "0400" + "31323334" }, received());
        }

        [Fact]
        public void MsrResponseCarriesTheSwipe()
        {
            script("724903 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_callbackResponseMSR(hex("3B34313131")));
            // The swipe bytes go out behind their length 5, low byte first.
            Assert.Equal(new[] { "72490306" + "0500" + "3B34313131" }, received());
        }

        [Fact]
        public void CardSwipedDuringTheTransactionIsAnMsrSuccess()
        {
            // The track is twelve characters long, so its length in the swipe header is 0C, the
            // second of the three length bytes.
            string track2 = Common.getHexStringFromBytes(Common.EncodeStringToBytes(";4111=25122?"));
            // status 00 11, then 06 and the plaintext NGA swipe: track lengths at bytes 3-5, tracks from byte 9
            script("72460501 => 06 | 06 0011 06 000000 000C00 000000 " + track2);

            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_startTransaction(1, 0, 2, 0, 30, null, false));

            Event swiped = next();
            Assert.Equal(EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT, swiped.data.Event);
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_MSR_SUCCESS, swiped.data.emv_resultCode);
            // The swipe is reported as an MSR success inside an EMV card-data event, with track 2
            // turned back into text.
            Assert.Equal(";4111=25122?", swiped.data.msr_track2);
        }

        [Fact]
        public void FallbackKeepsTheFrameTagsAndTheRetrievedOnes()
        {
            // This fallback reply carries 0007 and then tags with no attribute byte in between,
            // unlike the frames built by result.
            script(@"
                72460501 => 06 | 06 0007 5F340101
                72460701 => 06 9F3901 05");

            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_startTransaction(1, 0, 2, 0, 30, null, false));

            Event fallback = next();
            Assert.Equal(EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT, fallback.data.Event);
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_FALLBACK, fallback.data.emv_resultCode);
            Assert.Equal(hex("5F340101 9F390105"), fallback.data.emv_unencryptedTags);
            // On fallback a fixed list of nine tags is retrieved: 16 bytes, sent as 1000 low byte
            // first. The reply's 9F39 is appended after the frame's own 5F34.
            Assert.Equal("72460701" + "1000" + "9F399F029F039F359F1E9A9C9F339F15", sent("72460701"));
        }

        [Fact]
        public void AdviseAndReversalFlagsComeFromTheFlagsByte()
        {
            script(@"
                72460501 => 06 | " + result("0010") + @"
                72460502 => 06 | " + result("0204") + @"
                72460503 => 06 | " + result("0103"));

            IDTech_emv.emv_startTransaction(1, 0, 2, 0, 30, null, false);
            next();
            IDTech_emv.emv_authenticateTransaction(null);
            IDTTransactionData online = next().data;
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE, online.emv_resultCode);
            // Flags byte 02 sets the reversal flag and 01 the advise flag, and each result carries
            // only the flag of its own byte.
            Assert.True(online.emv_hasReversal);
            Assert.False(online.emv_hasAdvise);

            IDTech_emv.emv_completeTransaction(false, null, null, null, null);
            IDTTransactionData declined = next().data;
            Assert.Equal(EMV_RESULT_CODE.EMV_RESULT_CODE_DECLINED, declined.emv_resultCode);
            Assert.True(declined.emv_hasAdvise);
            Assert.False(declined.emv_hasReversal);
        }

        [Fact]
        public void ReaderNakToTheTransactionIsAnInvalidCommand()
        {
            script(@"
                72460501 => 06 | 15 6102
                724606 => 06");

            IDTech_emv.emv_startTransaction(1, 0, 2, 0, 30, null, false);

            Event nak = next();
            // A 15 reply to the start gives an invalid-command state with the two following bytes,
            // 6102, as the result; the cancel command then goes out and TransactionCancelled
            // follows.
            Assert.Equal(DeviceState.kDeviceStateInvalidCommand, nak.state);
            Assert.Equal((RETURN_CODE)0x6102, nak.result);
            Assert.Equal(DeviceState.TransactionCancelled, next().state);
        }

        [Fact]
        public void FrameThatFailsTheCheckIsAnInvalidCommand()
        {
            // No command precedes this frame, so emvEvent is set here by hand; Dispose clears it
            // for later tests.
            IDT_Device.emvEvent = true;
            // The LRC matches, since 06 ^ 02 = 04, but the sum 06 + 02 = 08 differs from the
            // frame's 09, so only the checksum fails.
            IDTech_parse.processReceivedData(IDT_Device._deviceType, hex("02 0500 0600020000 04 09 03"));

            Event invalid = next();
            Assert.Equal(DeviceState.kDeviceStateInvalidCommand, invalid.state);
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERR_INVALID_DATA, invalid.result);
        }

        [Fact]
        public void CancelReplyWhileTheLedIsOnEndsWithTheCancel()
        {
            script(@"
                72460501 => 06 | 15 00 03
                724606 => 06");

            IDTech_emv.emv_startTransaction(1, 0, 2, 0, 30, null, false);

            // A refusal with code 03 to the start ends in the EMV-cancelled state, followed by the
            // TransactionCancelled that the cancel command raises.
            Assert.Equal(DeviceState.kDeviceStateEMVCancelled, next().state);
            Assert.Equal(DeviceState.TransactionCancelled, next().state);
            Event further;
            // Half a second with no further callback shows the cancel is reported once and not
            // also as a failed result.
            Assert.False(events.TryTake(out further, 500), "a further callback: " + further?.state);
        }
    }
}
