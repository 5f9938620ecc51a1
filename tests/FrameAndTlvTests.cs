/*
 * Checks the framing and TLV helpers against fixed bytes. Scripted replies answer the commands
 * sent through device_sendDataCommand, and the tests compare three things: the framed reply, the
 * frames the monitor event saw and the payloads the reader received. The TLV tests hand byte
 * arrays or dictionaries straight to the decoder and encoder. No device state is involved there
 * beyond the static monitor event, which is unsubscribed right after use.
 */
using System.Collections.Generic;
using System.Linq;
using Augusta_KB_device;
using IDTechSDK;
using Xunit;
using static Tests.Reader;

namespace Tests
{
    public class FrameAndTlvTests
    {
        [Fact]
        public void ReplyFrameCarriesLengthLrcAndChecksum()
        {
            // The key 7246 is only a prefix of the command actually sent, 72460802, and still
            // answers it; received() shows that payload without STX, length, LRC, checksum or ETX.
            script("7246 => 06 4B 33");
            byte[] response = null;
            // 72 ^ 46 ^ 08 ^ 02 = 3E, 72 + 46 + 08 + 02 = C2
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_device.device_sendDataCommand("02040072460802" + "3EC2" + "03", false, ref response));
            // 06 ^ 4B ^ 33 = 7E, 06 + 4B + 33 = 84
            Assert.Equal(hex("02 0300 064B33 7E 84 03"), response);
            Assert.Equal(new[] { "72460802" }, received());
        }

        [Fact]
        public void LengthPast255TakesTheHighByte()
        {
            // 06 plus 598 hex zeros is 300 data bytes, 0x012C, so the length field goes out low
            // byte first as 2C 01.
            script("7246 => 06" + new string('0', 598));
            byte[] response = null;
            IDTech_device.device_sendDataCommand("02040072460802" + "3EC2" + "03", false, ref response);
            Assert.Equal(hex("022C0106"), response.Take(4).ToArray());
            // The frame is 1 + 2 + 300 + 3 bytes long, so skipping 303 leaves LRC, checksum and
            // ETX; both the XOR and the sum of 06 with zeros are 06.
            Assert.Equal(hex("060603"), response.Skip(303).ToArray());
        }

        [Fact]
        public void MonitorReportsTheFramesWrittenAndReceived()
        {
            script("72460802 => 06 4B33");
            List<string> frames = new List<string>();
            System.Action<byte[], bool> watch = (frame, sent) => frames.Add((sent ? "OUT " : "IN ") + Common.getHexStringFromBytes(frame));
            // The monitor is a static event, so the handler is removed right after the call to
            // keep other tests' frames out of this list.
            IDTechComm.monitor += watch;
            string version = null;
            Augusta_emv.IDTech_emv.emv_getEMVKernelVersion(ref version);
            IDTechComm.monitor -= watch;
            // Frames are logged as lowercase hex, outgoing first, and are the same request and
            // reply frames as in the first test.
            Assert.Equal(new[] { "OUT 020400724608023ec203", "IN 020300064b337e8403" }, frames);
        }

        /// <summary>
        /// Only the first frame is intact; the others change, one at a time, the LRC, the checksum,
        /// the length field (4 declared, 3 present) or the final ETX byte.
        /// </summary>
        [Theory]
        [InlineData("02 0300 064B33 7E 84 03", true)]
        [InlineData("02 0300 064B33 7F 84 03", false)]
        [InlineData("02 0300 064B33 7E 85 03", false)]
        [InlineData("02 0400 064B33 7E 84 03", false)]
        [InlineData("02 0300 064B33 7E 84 04", false)]
        public void OnlyAnIntactFrameIsEligible(string frame, bool eligible)
        {
            Assert.Equal(eligible, IDT_Device.IsEligible(hex(frame)));
        }

        [Fact]
        public void DecodesMultiByteTagsLongLengthsAndConstructedTags()
        {
            // 256 hex digits are 128 bytes, written with the length 81 80; 512 digits are 256
            // bytes, written 82 01 00.
            string long128 = new string('1', 256), long256 = new string('2', 512);
            Dictionary<string, string> tags = Common.processTLVUnencrypted(hex(
                "9F02 06 000000001250" + "DFEE25 02 0004" + "FFEE01 04 DF300100" + "9F10 8180" + long128 + "df01 820100" + long256 + "5A 00"));
            // Keys come back uppercase whatever their input case and values lowercase. The
            // constructed FFEE01 keeps its value as raw hex instead of being split into DF30, and
            // a zero length gives an empty string.
            Assert.Equal(new Dictionary<string, string>
            {
                ["9F02"] = "000000001250",
                ["DFEE25"] = "0004",
                ["FFEE01"] = "df300100",
                ["9F10"] = long128,
                ["DF01"] = long256,
                ["5A"] = "",
            }, tags);
        }

        [Fact]
        public void EmptyInputIsEmptyAndMalformedInputIsNull()
        {
            // Empty input gives an empty dictionary, while a value shorter than its length, a
            // cut-off tag or a cut-off long length gives null rather than partial results.
            Assert.Empty(Common.processTLVUnencrypted(new byte[0]));
            Assert.Null(Common.processTLVUnencrypted(hex("9F0206000000")));
            Assert.Null(Common.processTLVUnencrypted(hex("9F")));
            Assert.Null(Common.processTLVUnencrypted(hex("9F108201")));
        }

        [Fact]
        public void EncodeSortsByTagAndEncodesLengths()
        {
            // 260 hex digits are 130 bytes, over 127, so the length takes the two-byte 81 82 form.
            string long130 = new string('a', 260);
            Dictionary<string, string> tags = new Dictionary<string, string> { ["9F02"] = "000000001250", ["82"] = "", ["5A"] = long130 };
            // encodeTags orders keys as strings, 5A before 82 before 9F02, while encodeTagsNoSort
            // keeps the dictionary's insertion order; an empty value encodes as length 00.
            Assert.Equal(hex("5A 8182" + long130 + "8200" + "9F0206000000001250"), Common.encodeTags(tags));
            Assert.Equal(hex("9F0206000000001250" + "8200" + "5A8182" + long130), Common.encodeTagsNoSort(tags));
            Assert.Empty(Common.encodeTags(null));
        }

        [Fact]
        public void StreamPutsTheReadersTagsAmongTheUnencrypted()
        {
            byte[] tlv = hex("DFEE23 02 1234" + "DFEE25 02 0004" + "DFEE26 01 02" + "FFEE01 04 DF300100");
            IDTTransactionData data = new IDTTransactionData();
            Common.processTLVStream(tlv, ref data);
            // The reader's DFEE23, DFEE25 and DFEE26 and the constructed FFEE01 all stay with the
            // unencrypted tags, byte for byte and in order, leaving the encrypted and masked sets
            // null.
            Assert.Equal(tlv, data.emv_unencryptedTags);
            Assert.Null(data.emv_encryptedTags);
            Assert.Null(data.emv_maskedTags);
        }
    }
}
