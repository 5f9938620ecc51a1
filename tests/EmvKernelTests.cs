/*
 * Checks how IDTech_emv builds each kernel command from its arguments and cuts results out of the
 * reader's replies. The scripted replies are keyed by hex prefixes of the command. Two-byte counts
 * and lengths go low byte first, replies start with ACK 06, and most list replies carry a two-byte
 * header that is dropped. A NAK 15 gives the reader's code, silence gives a timeout, and bad
 * arguments are refused before anything is sent.
 */
using System.Collections.Generic;
using Augusta_emv;
using IDTechSDK;
using Xunit;
using static Tests.Reader;

namespace Tests
{
    public class EmvKernelTests
    {
        const string AID = "A0000000031010";

        [Fact]
        public void KernelVersionIsTheAsciiAfterTheAck()
        {
            script("72460802 => 06 4B 33 2E 30 2E 31 31");
            string version = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_getEMVKernelVersion(ref version));
            // The bytes after the ACK are read as ASCII text, giving K3.0.11.
            Assert.Equal("K3.0.11", version);
            Assert.Equal(new[] { "72460802" }, received());
        }

        [Fact]
        public void KernelCheckValueIsTheHexAfterTheAck()
        {
            script("72460901 => 06 A1 B2 C3 D4");
            string value = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_getEMVKernelCheckValue(ref value));
            // Check values come back as lowercase hex text of the bytes after the ACK.
            Assert.Equal("a1b2c3d4", value);
            Assert.Equal(new[] { "72460901" }, received());
        }

        [Fact]
        public void ConfigurationCheckValueIsTheHexAfterTheAck()
        {
            script("72460902 => 06 01 02 03 04");
            string value = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_getEMVConfigurationCheckValue(ref value));
            Assert.Equal("01020304", value);
            Assert.Equal(new[] { "72460902" }, received());
        }

        [Fact]
        public void SetTerminalDataSendsTheTagCountAndTheTlv()
        {
            // The rule 724602 answers the 72460203 actually sent, since rules match by prefix.
            script("724602 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_setTerminalData(hex("9F1A020840 5F2A020840 9F3501 22")));
            // Three tags (9F1A, 5F2A, 9F35) give the count 03 00, low byte first, ahead of the TLV
            // with its spaces removed.
            Assert.Equal(new[] { "72460203" + "0300" + "9F1A0208405F2A0208409F350122" }, received());
        }

        [Fact]
        public void RetrieveTerminalDataSkipsTheReplyHeader()
        {
            script("72460201 => 06 02 00 9F1A020840 9F3501 22");
            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_retrieveTerminalData(ref tlv));
            // The 02 00 header is dropped, leaving the two tags.
            Assert.Equal(hex("9F1A0208409F350122"), tlv);
            Assert.Equal(new[] { "72460201" }, received());
        }

        [Fact]
        public void RemoveTerminalData()
        {
            script("72460202 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_removeTerminalData());
            Assert.Equal(new[] { "72460202" }, received());
        }

        [Fact]
        public void MajorConfigurationOneToFiveIsSentAsAnAsciiDigitAndOthersAreRefused()
        {
            script("72530128 => 06");
            // 0 and 6 are refused with EMV_PARAMATER_ERROR and never reach the reader, which is
            // why only two commands are received.
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_setTerminalMajorConfiguration(0));
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_setTerminalMajorConfiguration(6));
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_setTerminalMajorConfiguration(1));
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_setTerminalMajorConfiguration(5));
            // Digit 1 is sent as 01 31 and digit 5 as 01 35: the ASCII code after a 01 byte.
            Assert.Equal(new[] { "725301280131", "725301280135" }, received());
        }

        [Fact]
        public void SetApplicationDataSendsNameAndTagCount()
        {
            script("72460103 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_setApplicationData(hex(AID), hex("9F0902008C 5F5701 00")));
            // After the command come the AID length 07 00, the AID, the tag count 02 00 for 9F09
            // and 5F57, and then the TLV.
            Assert.Equal(new[] { "72460103" + "0700" + AID + "0200" + "9F0902008C5F570100" }, received());
        }

        [Fact]
        public void RetrieveApplicationDataSendsTheAidAndSkipsTheReplyHeader()
        {
            script("72460101 => 06 0A 00 9F0902008C 5F5701 00");
            byte[] tlv = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_retrieveApplicationData(hex(AID), ref tlv));
            // The two bytes 0A 00 after the ACK are dropped, and the rest is returned as the TLV.
            Assert.Equal(hex("9F0902008C5F570100"), tlv);
            Assert.Equal(new[] { "72460101" + "0700" + AID }, received());
        }

        [Fact]
        public void RetrieveAidListSplitsTheEntries()
        {
            script("72460301 => 06 02 00 0700 " + AID + " 0500 A000000025");
            byte[][] list = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_retrieveAIDList(ref list));
            // After the 02 00 entry count, each AID is preceded by its two-byte length, 07 00 and
            // 05 00.
            Assert.Equal(new[] { hex(AID), hex("A000000025") }, list);
            Assert.Equal(new[] { "72460301" }, received());
        }

        [Fact]
        public void RemoveOneAidAndAll()
        {
            script("724601 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_removeApplicationData(hex(AID)));
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_removeAllApplicationData());
            // A single removal carries the AID with its length, while removing all sends the bare
            // command.
            Assert.Equal(new[] { "72460102" + "0700" + AID, "72460104" }, received());
        }

        [Fact]
        public void SetCapkAddsAnEmptySignatureLength()
        {
            script("72460403 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_setCAPK(hex("A00000000399 01 01 0100 03")));
            // The key data is sent as given, followed by 00 00.
            Assert.Equal(new[] { "72460403" + "A000000003990101010003" + "0000" }, received());
        }

        [Fact]
        public void RetrieveCapkReturnsTheKeyAfterTheAck()
        {
            script("72460401 => 06 A00000000399 01 01 C0FFEE");
            byte[] key = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_retrieveCAPK(hex("A00000000399"), ref key));
            // Only the ACK is stripped here, so the returned key starts with the same six bytes
            // that were sent.
            Assert.Equal(hex("A000000003990101C0FFEE"), key);
            Assert.Equal(new[] { "72460401A00000000399" }, received());
        }

        [Fact]
        public void RetrieveCapkListSkipsTheReplyHeader()
        {
            script("72460405 => 06 0C 00 A00000000399 A00000000492");
            byte[] keys = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_retrieveCAPKList(ref keys));
            // The 0C 00 header is dropped, leaving two six-byte entries back to back.
            Assert.Equal(hex("A00000000399A00000000492"), keys);
            Assert.Equal(new[] { "72460405" }, received());
        }

        [Fact]
        public void RemoveOneCapkAndAll()
        {
            script("724604 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_removeCAPK(hex("A00000000399")));
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_removeAllCAPK());
            Assert.Equal(new[] { "72460402A00000000399", "72460404" }, received());
        }

        [Fact]
        public void SetCrlSendsTheLengthLowByteFirst()
        {
            script("72468503 => 06");
            byte[] list = new byte[300];
            list[0] = 0xA0;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_setCRL(list));
            // 300 bytes is 0x012C, sent as 2C 01, followed by the list and a closing 00 00.
            Assert.Equal(new[] { "72468503" + "2C01" + Common.getHexStringFromBytes(list).ToUpper() + "0000" }, received());
        }

        [Fact]
        public void RetrieveCrlListSkipsTheReplyHeader()
        {
            script("72468501 => 06 09 00 A00000000399 123456");
            byte[] list = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_retrieveCRLList(ref list));
            Assert.Equal(hex("A00000000399123456"), list);
            Assert.Equal(new[] { "72468501" }, received());
        }

        [Fact]
        public void RemoveOneCrlAndAll()
        {
            script("724685 => 06");
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_removeCRL(hex("A00000000399123456")));
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_emv.emv_removeAllCRL());
            // Removing one CRL entry sends its length 09 00 before the nine bytes.
            Assert.Equal(new[] { "72468502" + "0900" + "A00000000399123456", "72468504" }, received());
        }

        [Fact]
        public void NakReplyGivesTheReadersCode()
        {
            script("72460202 => 15 61 02");
            // The two bytes after NAK 15 become the return code, so 61 02 gives 0x6102.
            Assert.Equal((RETURN_CODE)0x6102, IDTech_emv.emv_removeTerminalData());
        }

        [Fact]
        public void NoReplyIsATimeout()
        {
            // An empty script leaves every command unanswered.
            script("");
            string version = null;
            Assert.Equal(RETURN_CODE.TIMEOUT_ERROR, IDTech_emv.emv_getEMVKernelVersion(ref version));
        }

        [Fact]
        public void NullOrEmptyArgumentsAreRefusedBeforeSending()
        {
            script("72 => 06");
            byte[] tlv = null;
            IDTTransactionData data = null;
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_setTerminalData(null));
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_setTerminalData(new byte[0]));
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_setApplicationData(hex(AID), null));
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_retrieveApplicationData(new byte[0], ref tlv));
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_removeCAPK(null));
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_setCRL(new byte[0]));
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_retrieveTransactionResult(null, ref data));
            // Null and empty arguments are all refused locally, even though the rule 72 would
            // answer any command; the reader receives nothing.
            Assert.Empty(received());
        }

        [Fact]
        public void TlvThatDoesNotParseIsRefused()
        {
            script("72 => 06");
            // 9F1A claims five value bytes but only two follow, so the TLV fails to parse and
            // nothing is sent.
            Assert.Equal(RETURN_CODE.EMV_PARAMATER_ERROR, IDTech_emv.emv_setTerminalData(hex("9F1A05 0840")));
            Assert.Empty(received());
        }
    }
}
