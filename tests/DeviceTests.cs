/*
 * Runs IDTech_device calls against scripted reader replies and a local RKI service stub. Each test
 * checks the commands the reader gets, the requests the service gets and the return code.
 */
using Augusta_KB_device;
using IDTechSDK;
using RkiService;
using Xunit;
using static Tests.Reader;

namespace Tests
{
    public class DeviceTests
    {
        // the key-injection service's reader commands, framed: 78 46 01 / 02 / 03
        const string Command = "0203007846013FBF03", Command4 = "0203007846023CC003", Command5 = "0203007846033DC103";

        /// <summary>
        /// Each rule maps a hex command prefix to its reply bytes, 06 first for an ACK. The serial
        /// and firmware replies are what the RKI run forwards to the service.
        /// </summary>
        const string ReaderScript = @"
            524E => 06 31323334      # serial number 1234
            5222 => 06 56312E30      # firmware V1.0
            784601 => 06 AABB
            784602 => 06 CC
            784603 => 06 DD";

        [Fact]
        public void RkiRunsTheServiceCommandsThroughTheReader()
        {
            script(ReaderScript);
            using (RkiServiceStub service = new RkiServiceStub(Command, Command4, Command5))
            {
                // rkiServiceURL is static, so each test points it at its own stub.
                IDTech_device.rkiServiceURL = service.baseUrl;

                Assert.Equal(RETURN_CODE.SUCCESS, IDTech_device.device_startRKI());

                // The reader gets serial number and firmware version first, then the three service
                // commands unframed, in the order the service gave them.
                Assert.Equal(new[] { "524E", "5222", "784601", "784602", "784603" }, received());
                // Each step posts the reader's previous reply back framed, and from step2 on the
                // serial number reply is sent as well.
                Assert.Equal(new[]
                {
                    "authorize/0631323334/0656312e30",
                    // 06 AA BB framed: LRC 17, checksum 6B
                    "step1/02030006aabb176b03",
                    "step2/0631323334/02020006cccad203",
                    "step3/0631323334/02020006dddbe303",
                }, service.requests);
                Assert.False(IDTechComm.inRKI);
            }
        }

        [Fact]
        public void RkiRefusalReturnsTheServicesErrorCode()
        {
            script(ReaderScript);
            using (RkiServiceStub service = new RkiServiceStub(Command, Command4, Command5, "step1", "6A82"))
            {
                IDTech_device.rkiServiceURL = service.baseUrl;

                // The service's refusal at step1 comes back as the return code and stops the run,
                // so 784602 and 784603 are never sent.
                Assert.Equal((RETURN_CODE)0x6A82, IDTech_device.device_startRKI());
                Assert.Equal(new[] { "524E", "5222", "784601" }, received());
            }
        }

        [Fact]
        public void RkiShortNakReturnsItsCodeAndLeavesRkiMode()
        {
            script(ReaderScript + "\n 7846 => 15 31");
            // an unframed command gets the reader's unframed two-byte NAK
            using (RkiServiceStub service = new RkiServiceStub("784699", Command4, Command5))
            {
                IDTech_device.rkiServiceURL = service.baseUrl;

                // The two-byte NAK 15 31 maps to NO_BUFFER_ERROR_EMV plus its second byte, and
                // inRKI is cleared on this failure path too.
                Assert.Equal(RETURN_CODE.NO_BUFFER_ERROR_EMV + 0x31, IDTech_device.device_startRKI());
                Assert.False(IDTechComm.inRKI);
            }
        }

        [Fact]
        public void FirmwareVersionIsTheAsciiAfterTheAck()
        {
            script("5222 => 06 56312E30");
            string version = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_device.device_getFirmwareVersion(ref version));
            Assert.Equal("V1.0", version);
            Assert.Equal(new[] { "5222" }, received());
        }

        [Fact]
        public void MacKsnIsTheTenBytesFromOffsetThree()
        {
            script("463E => 06 000A FFFF9876543210E00001");
            byte[] ksn = null;
            // Offset three skips the ACK 06 and the two bytes 00 0A, leaving the ten KSN bytes.
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_device.device_getMAC_KSN(2, 0, ref ksn));
            Assert.Equal(hex("FFFF9876543210E00001"), ksn);
            Assert.Equal(new[] { "463E0300020000" }, received());
        }

        [Fact]
        public void SendDataCommandFramesTheCommandAndReturnsTheReplyPayload()
        {
            script("7246 => 06 4B33");
            byte[] response = null;
            Assert.Equal(RETURN_CODE.SUCCESS, IDTech_device.device_sendDataCommand("72460802", true, ref response));
            // The reply comes back whole, ACK byte included.
            Assert.Equal(hex("064B33"), response);
            Assert.Equal(new[] { "72460802" }, received());
        }
    }
}
