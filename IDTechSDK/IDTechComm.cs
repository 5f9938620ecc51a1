using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Augusta_parse;

namespace IDTechSDK
{
    /// <summary>
    /// The transport to the reader: commands go out and replies come back through sendCommand, and a
    /// listener hands every other frame the reader sends to the parser. The reader is the stand-in
    /// in stubs/, as these machines have no USB reader.
    /// </summary>
    public class IDTechComm
    {
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;

        public static readonly CardReaderStub reader = new CardReaderStub();

        public static byte[] _lastResponse;
        public static bool inRKI;

        // Set by the parts when the next command may get no reply: its exchange then ends a listener hold.
        static bool noReplyExpected;

        static readonly object exchange = new object();
        static readonly BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
        static volatile bool listenHeld, emvListenHeld;

        /// <summary>
        /// Reports each frame written to the reader (sent: true) and each frame the reader sent (false).
        /// </summary>
        public static event Action<byte[], bool> monitor;

        public bool processingEMV;
        public bool isAlternate;
        public bool burstMode;
        public bool autoPoll;

        static IDTechComm()
        {
            reader.frameSent += frame => received.Add(frame);
            new Thread(listen) { IsBackground = true, Name = "reader listener" }.Start();
        }

        // Hands each frame that is not a command's reply to the parser, unless the listener is held.
        static void listen()
        {
            foreach (byte[] frame in received.GetConsumingEnumerable())
            {
                while (listenHeld || emvListenHeld)
                    Thread.Sleep(10);
                try
                {
                    report(frame, false);
                    IDTech_parse.processReceivedData(IDT_Device._deviceType, frame);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("listener: " + ex);
                }
            }
        }

        static void report(byte[] frame, bool sent)
        {
            Action<byte[], bool> watcher = monitor;
            if (watcher != null)
                watcher(frame, sent);
        }

        // NGA frame: 02, payload length (low, high), payload, LRC (XOR), checksum (sum), 03
        internal static byte[] frame(byte[] payload)
        {
            byte[] framed = new byte[payload.Length + 6];
            framed[0] = 0x02;
            framed[1] = (byte)payload.Length;
            framed[2] = (byte)(payload.Length >> 8);
            Array.Copy(payload, 0, framed, 3, payload.Length);
            foreach (byte b in payload)
            {
                framed[framed.Length - 3] ^= b;
                framed[framed.Length - 2] += b;
            }
            framed[framed.Length - 1] = 0x03;
            return framed;
        }

        // The payload of an intact NGA frame, or null.
        internal static byte[] payload(byte[] framed)
        {
            return IDT_Device.IsEligible(framed) ? Common.subBytes(framed, 3, framed.Length - 6) : null;
        }

        /// <summary>
        /// With calcLRC the payload is framed and the reply's payload comes back; without, both go
        /// as they are. No reply gives {0x00} and TIMEOUT_ERROR.
        /// </summary>
        public static RETURN_CODE sendCommand(byte[] cmd, ref byte[] response, bool calcLRC, int timeoutMs = 3000)
        {
            byte[] reply;
            lock (exchange)
            {
                byte[] written = calcLRC ? frame(cmd) : cmd;
                report(written, true);
                reply = reader.exchange(written);
                if (reply != null)
                    report(reply, false);
            }
            // a reply, or none where none was expected, ends a hold from pauseEMVListen
            if (reply != null || noReplyExpected)
                emvListenHeld = false;
            noReplyExpected = false;

            RETURN_CODE status = RETURN_CODE.SUCCESS;
            if (reply == null)
            {
                reply = new byte[] { 0x00 };
                status = RETURN_CODE.TIMEOUT_ERROR;
            }
            else if (calcLRC)
            {
                reply = payload(reply);
                if (reply == null)
                {
                    reply = new byte[] { 0x00 };
                    status = RETURN_CODE.BAD_RESPONSE;
                }
            }
            response = reply;
            _lastResponse = reply;
            return status;
        }

        // The stand-in reader answers at once, so the transport waits on no timeout and no additional data.
        public static void setListenTimeout(int milliseconds)
        {
        }

        // Drops what the reader sent for the transaction that is being cancelled.
        public static void transactionCancel()
        {
            byte[] frame;
            while (received.TryTake(out frame)) { }
        }

        public static void waitForAdditionalData(bool wait)
        {
        }

        public static void cancelWaitForAdditionalData()
        {
        }

        public static void noResponse()
        {
            noReplyExpected = true;
        }

        public static void emvCallbackContinueWhenNoResponse()
        {
            noReplyExpected = true;
        }

        internal static void holdListener(bool hold)
        {
            listenHeld = hold;
            if (!hold)
                emvListenHeld = false;
        }

        public bool isListeningForEMV()
        {
            return processingEMV && !emvListenHeld;
        }

        public RETURN_CODE insertCommand(byte[] cmd, ref byte[] response, bool calcLRC)
        {
            return sendCommand(cmd, ref response, calcLRC);
        }

        // Holds the listener until the next command's reply is in (or, where none is expected, its
        // exchange is over).
        public void pauseEMVListen()
        {
            emvListenHeld = true;
        }

        public void resumeEMVListen()
        {
            emvListenHeld = false;
        }

        // An EMV callback frame goes to the application as it is.
        public void parserEMVCallback(byte[] frame)
        {
            IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, frame, null, null, RETURN_CODE.SUCCESS);
        }
    }
}
