/*
 * Turns raw byte frames pushed up by the card reader layer into IDTTransactionData records and
 * reports each one through IDT_Device.sendCallback. processReceivedData is the single entry point.
 * It first drops known noise, notifications and protocol-specific frames, then uses the static
 * flags on IDT_Device (emvEvent, cardSwiped, pinpadEvent, _ledStatus, _bypassCompletion) to choose
 * a layout: PIN data, fallback, EMV result, swiped MSR, contactless, or the ViVO-style response.
 * It hands the bytes to the private MSR parsers or to Common helpers. Most paths end with
 * resetSDKStatus and one callback. When the alternate comm profile is active, checkTTK re-reads
 * tags from the device and rebuilds the tag set, so it must run after the frame's own tags have
 * been parsed.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.IO.Compression;
using Microsoft;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using IDTechSDK;


namespace Augusta_parse
{
    /// <summary>
    /// Every member is static, so callers use the class without an instance. The only state kept
    /// here is attributeByte; all other shared state is read from and written to IDT_Device.
    /// </summary>
    public class IDTech_parse
    {
        /// <summary>
        /// Reads the executing assembly's file metadata and returns "ProductName, Version
        /// FileVersion" followed by CR LF. string.Format renders a null ProductName or FileVersion
        /// as an empty string, so the call still returns text when the metadata is missing.
        /// </summary>
        public static string DLL_Version()
        {
            string productName = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductName;
            string versionName = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            return string.Format("{0}, Version {1}\r\n", productName, versionName);

        }

        /// <summary>
        /// Holds the attribute byte handed to IDTTransactionData.setTransactionAttributes. It is
        /// static, so its value carries over between calls. Paths that reach
        /// setTransactionAttributes(attributeByte) without assigning it in the same call reuse
        /// whatever an earlier frame left, or 0 after the reset in the EMV sender block.
        /// </summary>
        static byte attributeByte = 0;

        //  true when data holds length bytes starting at offset
        private static bool fitsIn(byte[] data, int offset, int length)
        {
            // The test is written as offset <= Length - length rather than offset + length <=
            // Length, so a large length can't wrap around. With a 10-byte array: offset 9 and
            // length 1 passes (9 <= 9), offset 9 and length 2 fails (9 <= 8 is false), and offset
            // 10 with length 0 passes.
            return data != null && offset >= 0 && length >= 0 && offset <= data.Length - length;
        }

        //	NGA & TT4 formatted MSR, with added capture type support
        private static void parserPlaintextNGAMSRFormat(IDTTransactionData cData, byte[] resData)
        {
            // Expected layout: bytes 3, 4 and 5 hold the three track lengths, and track text
            // starts at offset 9. Each track may be followed by one 0x0D byte. A track is taken
            // only when its length is nonzero and it fits. Otherwise it is skipped without moving
            // index, so the next track is read from the same position.
            cData.captureEncryptType = IDTechSDK.CAPTURE_ENCRYPT_TYPE.Plaintext;

            //  to differentiate Plain clear text from other device specific plain clear pacing format
            //  we will set CAPTURE_CARD_TYPE to cct_NGA for this kind of formatted data
            cData.captureCardType = IDTechSDK.CAPTURE_CARD_TYPE.NGA;
            // isCTLS is 0 when unset, and this file sets it to 1 or 2. Plaintext NGA data is
            // always marked 2 here, whatever its other content.
            cData.isCTLS = 2;
            // Each length is a single byte, so a track in this format holds at most 255
            // characters.
            cData.msr_track1Length = resData[3];
            cData.msr_track2Length = resData[4];
            cData.msr_track3Length = resData[5];

            // Bytes 6 to 8 are stepped over without being read; track text always begins at offset
            // 9.
            int index = 9;

            //  track 1
            if (cData.msr_track1Length > 0 && fitsIn(resData, index, cData.msr_track1Length))
            {
                // Common.byteToString turns exactly msr_track1Length bytes from index into text;
                // fitsIn above has already proved those bytes exist.
                cData.msr_track1 = Common.byteToString(resData, index, cData.msr_track1Length);
                index += cData.msr_track1Length;

                //	jump over the 0d terminator
                if (index < resData.Length && resData[index] == 0x0d)
                    index++;
            }

            //  track 2
            if (cData.msr_track2Length > 0 && fitsIn(resData, index, cData.msr_track2Length))
            {
                cData.msr_track2 = Common.byteToString(resData, index, cData.msr_track2Length);
                // The character at index 4 after the first '=' decides iccPresent. For example, if
                // the part after '=' is "49122010", character 4 is '2', so iccPresent becomes 1.
                // If it is "49121010", character 4 is '1', so iccPresent becomes 2. When there is
                // no '=' or fewer than five characters follow it, iccPresent keeps its previous
                // value.
                string[] trackData = cData.msr_track2.Split(new Char[] { '=' });
                if (trackData != null)
                {
                    if (trackData.Length > 1)
                    {
                        string track2Card = trackData[1];
                        if (track2Card.Length >= 5)
                        {
                            char service = track2Card[4];
                            if (service == '2' || service == '6')
                                cData.iccPresent = 1;

                            //	Chip card was not detected
                            if (cData.iccPresent == 0)
                                cData.iccPresent = 2;
                        }
                    }
                }
                // The index moves past the declared track length even though only the text was
                // stored. That keeps track 3 aligned with the bytes that follow track 2.
                index += cData.msr_track2Length;

                //	jump over the 0d terminator
                if (index < resData.Length && resData[index] == 0x0d)
                    index++;
            }

            //  track 3
            if (cData.msr_track3Length > 0 && fitsIn(resData, index, cData.msr_track3Length))
            {
                cData.msr_track3 = Common.byteToString(resData, index, cData.msr_track3Length);
                index += cData.msr_track3Length;

                //	jump over the 0d terminator
                if (index < resData.Length && resData[index] == 0x0d)
                    index++;
            }


            // The event is MSR_DATA even when no track fitted, so callers get an MSR event with
            // empty tracks for a short frame.
            cData.Event = IDTechSDK.EVENT_TRANSACTION_DATA_Types.MSR_DATA;
        }


        //	UniPay formatted Encryption MSR, with added capture type support
        private static void parserUniPayEncryptionMSRFormat(IDTechSDK.IDTTransactionData cData, byte[] resData)
        {
            // The whole frame is kept as raw data before parsing, so msr_rawData is set even when
            // parsing stops early below.
            cData.msr_rawData = resData;

            // Bit 1 of byte 0 selects the cipher. The two tests are complementary, so exactly one
            // assignment runs: 0x02 set gives AES, clear gives TripleDES.
            if ((resData[0] & 0x02) == 0x02)
                cData.captureEncryptType = IDTechSDK.CAPTURE_ENCRYPT_TYPE.AES;

            if ((resData[0] & 0x02) == 0x00)
                cData.captureEncryptType = IDTechSDK.CAPTURE_ENCRYPT_TYPE.TripleDES;

            //  first byte set the bit masks for attributes
            IDTTransactionData.setTransactionAttributes(resData[0], ref cData);

            //	msrCapture  structure status result
            //	    Bit definition:
            //	    Bit [0] Track 1 decoded (0 = Failed, 1 = Success)
            //	    Bit [1] Track 2 decoded (0 = Failed, 1 = Success)
            //	    Bit [2] Track 3 decoded (0 = Failed, 1 = Success)
            //	    Bit [7..3] RFU – Always 0.
            cData.msr_captureEncodeStatus = resData[5];


            //	track data lengths
            int track1Length = resData[6];
            // Layout from here: byte 5 is the decode status, bytes 6 to 8 the three track lengths,
            // byte 9 the card property mask, byte 10 the contents mask, and variable data from
            // offset 11.
            int track2Length = resData[7];
            int track3Length = resData[8];

            // cardProperty bits 0 to 2 say which clear tracks follow, and bit 5 flags a chip card.
            // The contents bits say which encrypted tracks (0 to 2), hashes (3 to 5), session ID
            // (6) and KSN (7) are present.
            char cardProperty = (char)resData[9];
            char contents = (char)resData[10];
            // The block size sets how encrypted track lengths are rounded up below: 8 bytes for
            // TripleDES, 16 for AES.
            int blockSize = 8;
            if (cData.captureEncryptType == IDTechSDK.CAPTURE_ENCRYPT_TYPE.AES) //  AES
            {
                blockSize = 16;
            }

            // Bit 5 of the card property marks a chip card. If it is clear, iccPresent falls
            // through to 2 below unless it was already set.
            if ((cardProperty & 0x20) == 0x20)
                cData.iccPresent = 1;

            //	Chip card was not detected
            if (cData.iccPresent == 0)
                cData.iccPresent = 2;

            // Fields are read in a fixed order: clear tracks 1 to 3, encrypted tracks 1 to 3,
            // session ID, hashes 1 to 3, RSN, then KSN. The read order is fixed by the position of
            // data, not by the bit order of the masks. If any block fails fitsIn, the method
            // returns with the fields parsed so far kept.
            int index = 11;

            //  parsing
            if ((cardProperty & 0x01) == 0x01)
            {
                // Clear track bytes are widened one byte per char, with no text decoding.
                if (!fitsIn(resData, index, track1Length)) return;
                char[] track1Unencrypted = new char[track1Length];
                for (int i = 0; i < track1Unencrypted.Length; i++)
                    track1Unencrypted[i] = (char)resData[index + i];
                index += track1Length;
                cData.msr_track1 = new string(track1Unencrypted);
                cData.msr_track1Length = track1Length;
            }

            if ((cardProperty & 0x02) == 0x02)
            {
                if (!fitsIn(resData, index, track2Length)) return;
                char[] track2Unencrypted = new char[track2Length];
                for (int i = 0; i < track2Unencrypted.Length; i++)
                    track2Unencrypted[i] = (char)resData[index + i];
                index += track2Length;
                cData.msr_track2 = new string(track2Unencrypted);
                cData.msr_track2Length = track2Length;
            }

            if ((cardProperty & 0x04) == 0x04)
            {
                if (!fitsIn(resData, index, track3Length)) return;
                char[] track3Unencrypted = new char[track3Length];
                for (int i = 0; i < track3Unencrypted.Length; i++)
                    track3Unencrypted[i] = (char)resData[index + i];
                index += track3Length;
                cData.msr_track3 = new string(track3Unencrypted);
                cData.msr_track3Length = track3Length;
            }

            //  padding scheme AES or 3DES
            if ((contents & 0x01) == 0x01)
            {
                // The encrypted length is the clear length rounded up to a whole number of cipher
                // blocks. For track1Length 37 with blockSize 8: 37 % 8 = 5, padding 3, so 40 bytes
                // are read. With AES (16): 37 % 16 = 5, padding 11, so 48 bytes. For 32 with
                // blockSize 8 the remainder is 0, padding would be a full 8, which the next line
                // turns into 0, so exactly 32 bytes are read.
                int paddingLength = blockSize - track1Length % blockSize;
                if (paddingLength == blockSize) paddingLength = 0;
                paddingLength = track1Length + paddingLength;
                if (!fitsIn(resData, index, paddingLength)) return;
                byte[] encT1 = new byte[paddingLength];
                for (int i = 0; i < encT1.Length; i++)
                    encT1[i] = resData[index + i];
                index += paddingLength;
                cData.msr_encTrack1 = encT1;
            }

            if ((contents & 0x02) == 0x02)
            {
                // Same rounding as track 1, applied to the track 2 length. For example, 19 bytes
                // under TripleDES gives 8 - 3 = 5 padding and 24 bytes read.
                int paddingLength = blockSize - track2Length % blockSize;
                if (paddingLength == blockSize) paddingLength = 0;
                paddingLength += track2Length;
                if (!fitsIn(resData, index, paddingLength)) return;
                byte[] encT2 = new byte[paddingLength];
                for (int i = 0; i < encT2.Length; i++)
                    encT2[i] = resData[index + i];
                index += paddingLength;
                cData.msr_encTrack2 = encT2;
            }

            if ((contents & 0x04) == 0x04)
            {
                // Same rounding again for track 3. A zero-length track 3 gives remainder 0,
                // padding cut to 0, and an empty array when the contents bit is set.
                int paddingLength = blockSize - track3Length % blockSize;
                if (paddingLength == blockSize) paddingLength = 0;
                paddingLength += track3Length;
                if (!fitsIn(resData, index, paddingLength)) return;
                byte[] encT3 = new byte[paddingLength];
                for (int i = 0; i < encT3.Length; i++)
                    encT3[i] = resData[index + i];
                index += paddingLength;
                cData.msr_encTrack3 = encT3;
            }

            // The session ID is a fixed 8 bytes and is read before the hashes, even though its
            // flag is bit 6.
            if ((contents & 0x40) == 0x40)
            {
                if (!fitsIn(resData, index, 8)) return;
                byte[] sessionID = new byte[8];
                for (int i = 0; i < sessionID.Length; i++)
                    sessionID[i] = resData[index + i];
                index += 8;
                cData.msr_sessionID = sessionID;
            }

            // Each track hash is a fixed 20 bytes, present when its contents bit (3, 4 or 5) is
            // set.
            if ((contents & 0x08) == 0x08)
            {
                if (!fitsIn(resData, index, 20)) return;
                byte[] hashT1 = new byte[20];
                for (int i = 0; i < hashT1.Length; i++)
                    hashT1[i] = resData[index + i];
                index += hashT1.Length;
                cData.msr_hashTrack1 = hashT1;
            }

            if ((contents & 0x10) == 0x10)
            {
                if (!fitsIn(resData, index, 20)) return;
                byte[] hashT2 = new byte[20];
                for (int i = 0; i < hashT2.Length; i++)
                    hashT2[i] = resData[index + i];
                index += hashT2.Length;
                cData.msr_hashTrack2 = hashT2;
            }

            if ((contents & 0x20) == 0x20)
            {
                if (!fitsIn(resData, index, 20)) return;
                byte[] hashT3 = new byte[20];
                for (int i = 0; i < hashT3.Length; i++)
                    hashT3[i] = resData[index + i];
                index += hashT3.Length;
                cData.msr_hashTrack3 = hashT3;
            }

            // The 10-byte RSN is read whenever more than 10 bytes remain, no matter which contents
            // flags are set. When exactly 10 bytes remain, the test fails and the RSN stays unset.
            if ((resData.Length - index) > 10)
            {
                char[] rsn = new char[10];
                for (int i = 0; i < rsn.Length; i++)
                    rsn[i] = (char)resData[index + i];
                index += 10;
                cData.device_RSN = new string(rsn);
            }

            // The KSN needs both contents bit 7 and strictly more than 10 remaining bytes after
            // the RSN. A frame that ends exactly at the KSN's last byte leaves msr_KSN unset.
            if (((contents & 0x80) == 0x80) && ((resData.Length - index) > 10))
            {
                byte[] ksn = new byte[10];
                for (int i = 0; i < ksn.Length; i++)
                    ksn[i] = resData[index + i];
                index += ksn.Length;
                cData.msr_KSN = ksn;
            }
        }


        //	UniPay formatted Plaintext MSR, with added capture type support
        private static void parserUniPayPlaintextMSRFormat(IDTechSDK.IDTTransactionData cData, byte[] resData)
        {
            // Every byte after the first is widened to a char, so aCard is the frame text without
            // its leading attribute byte. The only caller reaches this method after checking
            // resData[0], so the frame has at least one byte.
            char[] aCard = new char[resData.Length - 1];
            for (int i = 0; i < aCard.Length; i++)
                aCard[i] = (char)resData[i + 1];


            // Bit 1 of byte 0 is shifted down and 1 is added, giving enum value 1 or 2. For byte 0
            // = 0x02: (0x02 >> 1) + 1 = 2. For byte 0 = 0x00: 0 + 1 = 1.
            cData.captureEncryptType = (CAPTURE_ENCRYPT_TYPE)(((resData[0] & 0x02) >> 1) + 1);

            //  first byte set the bit masks for attributes
            IDTTransactionData.setTransactionAttributes(resData[0], ref cData);

            // Tracks are split out only when the first text character is '%'. Otherwise just the
            // encrypt type and attributes are set and all track fields stay empty.
            if (resData[1] == '%')
            {
                string line = new string(aCard);
                // Splitting on '?' removes each end marker, and it is added back to every stored
                // track. For text "%A1?;2=3?" the pieces are "%A1", ";2=3" and "". Track 1 becomes
                // "%A1?", track 2 becomes ";2=3?", and the empty third piece is skipped.
                string[] tracks = line.Split(new char[] { '?' });

                // The card type starts as all three tracks and is narrowed to track3Only only when
                // a third piece exists and itself begins with '%'.
                cData.msr_cardType = CAPTURE_ENCODE_TYPE.track1and2and3;

                if (tracks.Count() > 0)
                {
                    string track1Only = tracks[0];
                    // A piece must be longer than one character to be stored, so a lone start
                    // character with nothing after it is dropped.
                    if (track1Only.Length > 1)
                    {
                        cData.msr_track1 = track1Only + "?";
                        cData.msr_track1Length = cData.msr_track1.Length;
                    }
                }

                if (tracks.Count() > 1)
                {
                    string track2Only = tracks[1];
                    if (track2Only.Length > 1)
                    {
                        cData.msr_track2 = track2Only + "?";
                        cData.msr_track2Length = cData.msr_track2.Length;
                    }
                }

                if (tracks.Count() > 2)
                {
                    string track3Only = tracks[2];
                    if (track3Only.Length > 1)
                    {
                        cData.msr_track3 = track3Only + "?";
                        cData.msr_track3Length = cData.msr_track3.Length;

                        //  enhance mag format, CAPTURE_ENCODE_TYPE cet_track3
                        if (cData.msr_track3.StartsWith("%"))
                            cData.msr_cardType = CAPTURE_ENCODE_TYPE.track3Only;
                    }
                }
            }
        }


        //  process notification data sent by the device
        private static bool processNotification(byte[] resData)
        {
            // Common.checkNotification decides whether the frame is a notification and fills
            // eventNotification by reference. Only the three cancel and removal types reset the
            // SDK and send a callback, using a fresh cData that carries nothing but the
            // notification type. Any other recognized notification still returns true, so the
            // caller stops without a callback.
            EVENT_NOTIFICATION_Types eventNotification = 0;
            bool notificationAvail = Common.checkNotification(resData, ref eventNotification);
            if (notificationAvail == true)
            {
                RETURN_CODE rc_Notification = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                IDTTransactionData cData = new IDTTransactionData();
                cData.Notification = eventNotification;

                switch (eventNotification)
                {
                    //  cancel MSR, card removal, cancel EMV
                    case EVENT_NOTIFICATION_Types.NOTIFICATION_EVENT_TYPE_MSR_CANCELED:
                    case EVENT_NOTIFICATION_Types.NOTIFICATION_EVENT_TYPE_CARD_REMOVED:
                    case EVENT_NOTIFICATION_Types.NOTIFICATION_EVENT_TYPE_EMV_CANCELED:
                        IDT_Device.resetSDKStatus();
                        // The state reported for all three cases is
                        // kDeviceStateDisplayMSRConfirmation, and rc stays at success.
                        IDT_Device.sendCallback(IDTechSDK.DeviceState.kDeviceStateDisplayMSRConfirmation, null, cData, null, rc_Notification);
                        break;

                    //  no notification support
                    case EVENT_NOTIFICATION_Types.NOTIFICATION_EVENT_TYPE_NONE:
                    default:
                        break;
                }
            }

            return notificationAvail;
        }

        /// <summary>
        /// Body of the background task started when a start-transaction result arrives with
        /// _autoAuthenticate set. Running it on a task lets processReceivedData return before the
        /// device answers the authenticate request.
        /// </summary>
        static private void threadAuthenticate()
        {
            IDT_Device.resetSDKStatus();
            IDT_Device.sharedController.emv_authenticateTransaction(null);
        }


        //	when data is pulled from device it is here
        public static void processReceivedData(IDT_DEVICE_Types sender, byte[] resData)
        {
            // sigEvent is cleared for every incoming frame, before any frame is filtered out.
            IDT_Device.sigEvent = false;
            bool has_track2_EncryptedMSR = false;
            // A 99-byte frame whose bytes 0 and 62 are both 0xCC is dropped before any other state
            // is changed.
            if(resData.Length == 99)
            {
                if(resData[0] == 0xcc && resData[62] == 0xcc)
                {
                    return;
                }
            }

            // Under the VSP protocol, a frame of at least 13 bytes with 0x61 at byte 10 goes
            // straight to the comm object's EMV callback parser. The length test keeps byte 10 in
            // range.
            if (IDT_Device._protocolType == DEVICE_PROTOCOL_Types.kDeviceProtocolSpecVSP)
            {
                if (resData.Length > 12)
                {
                    if (resData[10] == 0x61)         //  EMV callback
                    {
                        IDTechComm vsp = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
                        vsp.parserEMVCallback(resData);
                        return;
                    }
                }
            }

            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // A new cData is built for every frame, so each callback below gets its own object and
            // nothing is carried over in it from earlier frames.
            IDTTransactionData cData = new IDTTransactionData();

            //  notification check register
            if (processNotification(resData))
            {
                // A recognized notification ends processing here; processNotification has already
                // sent any callback it needed.
                return;
            }


            bool handled = false;
            if (resData == null) return;
            if (resData.Length == 0) return;

            Debug.WriteLine("processReceivedData step1");
            //  ignore known data
            if (resData.Length == 7)
            {
                // One exact 7-byte frame is ignored. The hex text is upper-cased before the
                // compare, so the match does not depend on the helper's letter case.
                if (Common.getHexStringFromBytes(resData).ToUpper().Equals("02010006060603"))
                    return;
            }

            if (IDT_Device._protocolType == DEVICE_PROTOCOL_Types.kDeviceProtocolSpecUniPay)
            {
                if (resData != null)
                {
                    // Under the UniPay protocol a single 0x18 byte is treated as an error: both
                    // flow flags are cleared and the frame is dropped without a callback.
                    if (resData.Length == 1 && resData[0] == 0x18)
                    {
                        IDT_Device.cardSwiped = false;
                        IDT_Device.emvEvent = false;
                        IDT_Device.resetSDKStatus();
                        Debug.WriteLine("Received error data");
                        return;
                    }
                    else if (resData.Length > 3 && resData[0] == IDTechComm.ACK && resData[1] == 0x02)
                    {
                        // Bytes 2 and 3 form a big-endian payload length. For example, 0x00 0x10
                        // gives 16, so the frame must be longer than 21 bytes, and bytes 4 to 19
                        // are copied as raw MSR data.
                        int packetLength = resData[2]*256+resData[3];

                        if (resData.Length > packetLength+5)
                        {
                            cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                            cData.msr_rawData = new byte[packetLength];
                            Array.Copy(resData, 4, cData.msr_rawData, 0, packetLength);

                            IDT_Device.resetSDKStatus();
                            // The callback is sent before cardSwiped and emvEvent are cleared, so
                            // a listener that reads them during the callback still sees the old
                            // values.
                            IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, rc);

                            IDT_Device.cardSwiped = false;
                            IDT_Device.emvEvent = false;
                            IDT_Device.resetSDKStatus();
                            Debug.WriteLine("Received MSR data");
                            return;
                        }
                    }
                }
            }

            //  detect it's MSR stream during EMV transaction
            if (IDT_Device.emvEvent && IDT_Device._protocolType == DEVICE_PROTOCOL_Types.kDeviceProtocolSpecVSP)
            {
                // While an EMV transaction is pending under VSP, a frame whose byte 10 is neither
                // 0x60 nor 0x61 is taken as a swipe. The flags switch from EMV to swipe, and
                // handled marks that the result should be reported as an EMV card result.
                if (resData.Length > 10)
                {
                    //  not messages from the device after EMV command
                    if (resData[10] != 0x60 && resData[10] != 0x61)
                    {
                        IDT_Device.emvEvent = false;
                        IDT_Device.cardSwiped = true;
                        handled = true;
                    }
                }
            }

            //  device types that generate EMV event with an extra response
            if (sender == IDT_DEVICE_Types.IDT_DEVICE_SPI ||
                sender == IDT_DEVICE_Types.IDT_DEVICE_UIC ||
                sender == IDT_DEVICE_Types.IDT_DEVICE_TDYNAMO ||
                sender == IDT_DEVICE_Types.IDT_DEVICE_STREAM)
            {
                // Frames from these four senders always set emvEvent and clear cardSwiped,
                // overriding the step above. Later they take the EMV branch, and the swipe branch
                // never runs for them.
                IDT_Device.emvEvent = true;
                IDT_Device.cardSwiped = false;
                handled = true;
            }

            //	PIN Pad
            if (IDT_Device.pinpadEvent)
            {
                //	KPP
                if (sender == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IMPACT && resData.Length == 35)
                {
                    // A 35-byte frame from IDT_DEVICE_KIOSK_IMPACT carries the KSN in bytes 12 to
                    // 21 and the PIN block in bytes 24 to 31. Both are stored as hex text.
                    cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_PIN_DATA;
                    byte[] pinblock = new byte[8];
                    Array.Copy(resData, 24, pinblock, 0, 8);
                    cData.pin_pinblock = Common.getHexStringFromBytes(pinblock);
                    byte[] ksn = new byte[10];
                    Array.Copy(resData, 12, ksn, 0, 10);
                    cData.pin_KSN = Common.getHexStringFromBytes(ksn);

                    IDT_Device.sendCallback(IDTechSDK.DeviceState.kDeviceStateIdle, null, cData, null, rc);
                    IDT_Device.pinpadEvent = false;
                    IDT_Device.resetSDKStatus();
                    return;
                }
                else if (sender == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IMPACT && resData.Length == 12)
                {
                    //	02 01 00 background color on alternate device
                    //	01 00 20 all good
                    //	message format
                    //	01 06 01 67 01 73
                    //	01 06 70 67 01 73
                    cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_PIN_DATA;

                    // A 12-byte frame from IDT_DEVICE_KIOSK_IMPACT is reported as card present
                    // only when bytes 4 and 5 are 0x67 and 0x46; any other content is reported as
                    // invalid data. Both outcomes end the PIN pad event.
                    if (resData[4] == 0x67 && resData[5] == 0x46)
                        IDT_Device.sendCallback(IDTechSDK.DeviceState.kDeviceStateCardPresent, null, cData, null, rc);
                    else
                        IDT_Device.sendCallback(IDTechSDK.DeviceState.kDeviceStateInvalidData, null, cData, null, rc);
                    IDT_Device.pinpadEvent = false;
                    IDT_Device.resetSDKStatus();
                    return;
                }
                else if (Common.getHexStringFromBytes(resData).Equals("0204000657465047f303"))//  ignore TP command
                {
                    return;
                }

                // Every remaining PIN layout must start with 0x02 and end with 0x03. Any other
                // frame is dropped here while pinpadEvent stays set, so the next frame is still
                // read as PIN pad data.
                if (resData[0] != 0x02 || resData[resData.Length - 1] != 0x03)
                    return;

                //	V8
                if (resData.Length == 43)
                {
                    cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_PIN_DATA;
                    // The 43-byte layout holds 20 characters of KSN text from byte 4 and 16
                    // characters of PIN block text from byte 24. Unlike the 35-byte path,
                    // pinpadEvent is cleared here without calling resetSDKStatus.
                    cData.pin_KSN = Common.byteToString(resData, 4, 20);
                    cData.pin_pinblock = Common.byteToString(resData, 24, 16);

                    IDT_Device.sendCallback(IDTechSDK.DeviceState.kDeviceStateIdle, null, cData, null, rc);
                    IDT_Device.pinpadEvent = false;
                    return;
                }

                //	TLV enter pin format
                if (resData.Length == 24)
                {
                    cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_PIN_DATA;

                    string tlv = Common.getHexStringFromBytes(resData);
                    // The hex text has two characters per byte, so character 10 is the start of
                    // byte 5. resData[4] is used as a count of hex characters, not bytes: a value
                    // of 4 takes four hex characters, which is two bytes of key entry.
                    cData.pin_KeyEntry = tlv.Substring(10, resData[4]);

                    IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, rc);
                    IDT_Device.pinpadEvent = false;
                    return;
                }

                //	TLV pin block 
                if (resData.Length == 9 || resData.Length == 8)
                {
                    cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_PIN_DATA;
                    // Key entry text starts at byte 4 and is Length - 7 bytes long: 1 byte for an
                    // 8-byte frame and 2 bytes for a 9-byte frame. A framed PIN reply of any other
                    // length falls through to the general handling below.
                    cData.pin_KeyEntry = Common.byteToString(resData, 4, resData.Length - 7);
                    IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, rc);
                    IDT_Device.pinpadEvent = false;
                    return;
                }
            }

            Debug.WriteLine("processReceivedData step2");
            //	KPP records card swiped
            if (sender == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IMPACT && resData.Length > 10)
            {
                // For IDT_DEVICE_KIOSK_IMPACT, a frame longer than 10 bytes whose first byte has
                // its top bit set marks a swipe, so the swipe branch below takes it unless
                // emvEvent is also set.
                if ((resData[0] & 0x80) == 0x80)
                {
                    IDT_Device.cardSwiped = true;
                }
            }

            //	EMV contact transaction
            //	HED
            if (sender == IDT_DEVICE_Types.IDT_DEVICE_EMV_HID && resData.Length > 10 && resData[4] == 0x00 && (resData[5] == 0x11 || resData[5] == 0x07))
            {
                // Frames from IDT_DEVICE_EMV_HID with byte 4 equal to 0 and byte 5 equal to 0x11
                // or 0x07 carry a contact fallback or MSR result. If the ICC LED is on, it is
                // switched off first, and bypassCheck is set before the LED command is sent.
                IDT_Device.resetSDKStatus();
                if (IDT_Device._ledStatus > 0)
                {
                    IDT_Device.bypassCheck = true;
                    IDT_Device.sharedController.device_controlLED_ICC(0, 0);
                    IDT_Device._ledStatus = 0;
                }

                // handled records whether an EMV transaction was pending before the flags switch
                // to the swipe state.
                handled = IDT_Device.emvEvent;
                IDT_Device.emvEvent = false;
                IDT_Device.cardSwiped = true;

                //	trigger a fallback message
                if ((resData[5] == 0x11 || resData[5] == 0x07) && resData[6] != 0x06)
                {
                    cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_FALLBACK;
                    if (resData[5] == 0x11) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_MSR_SUCCESS;

                    cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT;

                    //	since the data here would be the unencryptedTag 5F34, go back to retain tags as needed for fallback flow
                    IDTTransactionData retrieveData = null;

                    // The fixed tag list is requested from the device so its tags can be added to
                    // the ones in this frame.
                    IDT_Device.sharedController.emv_retrieveTransactionResult(Common.getByteArray("9F399F029F039F359F1E9A9C9F339F15"), ref retrieveData);
                    if (retrieveData != null && retrieveData.emv_unencryptedTags != null)
                    {
                        // The frame's own tags are bytes 6 to Length - 4, that is Length - 9
                        // bytes, dropping the last three bytes. For a 20-byte frame that is 11
                        // bytes, positions 6 to 16. The retrieved tags are placed right after them
                        // in one array.
                        cData.emv_unencryptedTags = new byte[resData.Length - 9 + retrieveData.emv_unencryptedTags.Length];
                        Array.Copy(resData, 6, cData.emv_unencryptedTags, 0, resData.Length - 9);
                        Array.Copy(retrieveData.emv_unencryptedTags, 0, cData.emv_unencryptedTags, resData.Length - 9, retrieveData.emv_unencryptedTags.Length);
                    }
                    else
                    {
                        cData.emv_unencryptedTags = new byte[resData.Length - 9];
                        Array.Copy(resData, 6, cData.emv_unencryptedTags, 0, cData.emv_unencryptedTags.Length);
                    }

                    IDT_Device.resetSDKStatus();
                    // checkTTK runs only when the alternate comm profile is active. For an
                    // EMV_CARD_DATA_RESULT it replaces the tag arrays built above with its rebuilt
                    // set.
                    if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_EMV_HID, DEVICE_INTERFACE_Types.kDeviceConnectionTypeAudioJack).isAlternate)
                        checkTTK(ref cData);

                    IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                }
                else
                {
                    // When byte 6 is 0x06 the frame holds MSR data in bytes 7 to Length - 4, that
                    // is Length - 10 bytes. For a 30-byte frame that is 20 bytes, positions 7 to
                    // 26. Byte 5 is saved first because resData is replaced by the MSR bytes
                    // before the result code is chosen.
                    byte frameStatus = resData[5];
                    byte[] msrBytes = new byte[resData.Length - 10];
                    Array.Copy(resData, 7, msrBytes, 0, msrBytes.Length);
                    resData = new byte[msrBytes.Length];
                    Array.Copy(msrBytes, resData, resData.Length);

                    // The top bit of the first MSR byte chooses the enhanced encrypted parser;
                    // when it is clear, the plaintext NGA layout is assumed.
                    if ((resData[0] & 0x80) == 0x80)
                    {
                        Common.parserEnhancedEncryptionMSRFormat(cData, resData);
                    }
                    else
                    {
                        parserPlaintextNGAMSRFormat(cData, resData);
                    }

                    cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_FALLBACK;
                    if (frameStatus == 0x11) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_MSR_SUCCESS;
                    cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT;


                    Debug.WriteLine("Fallback Data");

                    IDT_Device.resetSDKStatus();

                    //	since the data here would be the 9F26, go back to retain tags as needed for ARQC and IDL flow
                    IDTTransactionData retrieveData = null;
                    // Unlike the tag branch above, the retrieved tags replace emv_unencryptedTags
                    // instead of being appended. They are kept only when the device returns some.
                    IDT_Device.sharedController.emv_retrieveTransactionResult(Common.getByteArray("9F399F029F039F359F1E9A9C9F339F15"), ref retrieveData);
                    if (retrieveData != null && retrieveData.emv_unencryptedTags != null)
                    {
                        cData.emv_unencryptedTags = new byte[retrieveData.emv_unencryptedTags.Length];
                        Array.Copy(retrieveData.emv_unencryptedTags, cData.emv_unencryptedTags, cData.emv_unencryptedTags.Length);
                    }


                    IDT_Device.resetSDKStatus();
                    if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_EMV_HID, DEVICE_INTERFACE_Types.kDeviceConnectionTypeAudioJack).isAlternate)
                        checkTTK(ref cData);

                    IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                }
            }
            else
            {
                //  contactless readers record card swiped
                if ((sender == IDT_DEVICE_Types.IDT_DEVICE_SPI || sender == IDT_DEVICE_Types.IDT_DEVICE_TDYNAMO || sender == IDT_DEVICE_Types.IDT_DEVICE_STREAM ||
                     sender == IDT_DEVICE_Types.IDT_DEVICE_UIC || sender == IDT_DEVICE_Types.IDT_DEVICE_VP3300 || sender == IDT_DEVICE_Types.IDT_DEVICE_TT4 ||
                     sender == IDT_DEVICE_Types.IDT_DEVICE_USAT466AUDIO) &&
                    resData.Length > 10 && (resData[0] == 0x01 || resData[0] == 0x03) && resData[1] == 0x00)
                {
                    IDT_Device.cardSwiped = true;
                }

                //  cancel response
                if ((resData.Length == 1 && resData[0] == IDTechComm.NAK) || (resData.Length == 9 && resData[3] == IDTechComm.NAK && resData[5] == 0x03))
                {
                    if (IDT_Device._deviceType == IDT_DEVICE_Types.IDT_DEVICE_EMV_HID && IDT_Device._ledStatus > 0)
                    {
                        IDT_Device.resetSDKStatus();
                        IDT_Device.bypassCheck = true;
                        // The LED is set to mode 2 with 500 as the second argument. Card-removal
                        // listening is started on a background task so this method can go on to
                        // send the callback without waiting.
                        IDT_Device.sharedController.device_controlLED_ICC(2, 500);
                        IDT_Device._ledStatus = 2;
                        Task.Factory.StartNew(() => IDT_Device.sharedController.device_listenForCardRemoval());
                        // The callback is sent before emv_cancelTransaction, so the listener hears
                        // of the cancel before the device is told to stop.
                        IDT_Device.sendCallback(DeviceState.kDeviceStateEMVCancelled, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        IDT_Device.sharedController.emv_cancelTransaction();
                        return;
                    }

                    if (IDT_Device.cardSwiped)
                    {
                        IDT_Device.resetSDKStatus();
                        IDT_Device.sendCallback(DeviceState.kDeviceStateMSRCancelled, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        IDT_Device.sharedController.msr_cancelMSRSwipe();
                        return;
                    }

                    if (IDT_Device.emvEvent)
                    {
                        Debug.WriteLine("processReceivedData step3");
                        IDT_Device.resetSDKStatus();
                        IDT_Device.sendCallback(DeviceState.kDeviceStateEMVCancelled, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        IDT_Device.sharedController.emv_cancelTransaction();
                        return;
                    }
                }

                //  swipe timed out
                if (resData.Length == 1 && resData[0] == 0x83)
                {
                    if (IDT_Device.cardSwiped)
                    {
                        IDT_Device.resetSDKStatus();
                        if (IDT_Device._deviceType == IDT_DEVICE_Types.IDT_DEVICE_EMV_HID && IDT_Device._ledStatus > 0)
                        {
                            IDT_Device.bypassCheck = true;
                            IDT_Device.sharedController.device_controlLED_ICC(2, 500);
                            IDT_Device._ledStatus = 2;
                            Task.Factory.StartNew(() => IDT_Device.sharedController.device_listenForCardRemoval());
                        }
                        // Here the swipe is cancelled before the timeout callback is sent, the
                        // reverse of the cancel order above.
                        IDT_Device.sharedController.msr_cancelMSRSwipe();
                        IDT_Device.sendCallback(DeviceState.kDeviceStateMSRTimeout, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        return;
                    }
                }

                Debug.WriteLine("processReceivedData step4");
                // Frames that get here with neither emvEvent nor cardSwiped set skip both branches
                // and still end with the idle callback at the end of the method, carrying an empty
                // cData.
                if (IDT_Device.emvEvent)
                {
                    Debug.WriteLine("processReceivedData step5");

                    //  contactless result with track tags
                    if (sender == IDT_DEVICE_Types.IDT_DEVICE_MINITEE_272)
                    {
                        // IDT_DEVICE_MINITEE_272 frames give a little-endian length in bytes 2 and
                        // 3 that counts three bytes more than the TLV data starting at byte 4. For
                        // 0x23 0x00 the length is 35, so 32 TLV bytes are read. If that count is
                        // negative or runs past the end, an invalid-data callback ends the
                        // transaction.
                        if (resData.Length < 4 || !fitsIn(resData, 4, resData[2] + resData[3] * 256 - 3))
                        {
                            IDT_Device.sendCallback(DeviceState.kDeviceStateInvalidCommand, null, null, null, RETURN_CODE.RETURN_CODE_ERR_INVALID_DATA);
                            IDT_Device.emvEvent = false;
                            IDT_Device.resetSDKStatus();
                            return;
                        }

                        cData.isCTLS = 1;
                        // Byte 1 is stored directly as the contactless application.
                        cData.ctlsApplication = (CTLS_APPLICATION)resData[1];
                        byte[] tlvData = new byte[resData[2] + resData[3] * 256 - 3];
                        for (int i = 0; i < tlvData.Length; i++)
                            tlvData[i] = resData[4 + i];

                        // The same TLV bytes are parsed twice: once into a lookup dictionary for
                        // the track tags, and once into cData's tag arrays.
                        Dictionary<string, string> tlvTags = Common.processTLVUnencrypted(tlvData);
                        Common.processTLVStream(tlvData, ref cData);

                        string tagValue = "";
                        // Tags 1F11 and 1F12 hold track 1 and track 2 as hex text. The hex is
                        // turned back into bytes and decoded as UTF-8.
                        if (tlvTags.TryGetValue("1F11", out tagValue))
                        {
                            byte[] track1Bytes = Common.getByteArray(tagValue);
                            cData.msr_track1 = Encoding.UTF8.GetString(track1Bytes);
                            cData.msr_track1Length = cData.msr_track1.Length;
                        }
                        if (tlvTags.TryGetValue("1F12", out tagValue))
                        {
                            byte[] track2Bytes = Common.getByteArray(tagValue);
                            cData.msr_track2 = Encoding.UTF8.GetString(track2Bytes);
                            cData.msr_track2Length = cData.msr_track2.Length;
                            string[] trackData = cData.msr_track2.Split(new Char[] { '=' });
                            if (trackData.Length > 1)
                            {
                                string track2Card = trackData[1];
                                char service = track2Card[4];
                                if (service == '2' || service == '6')
                                    cData.iccPresent = 1;

                                //	Chip card was not detected
                                if (cData.iccPresent == 0)
                                    cData.iccPresent = 2;
                            }
                        }

                        IDT_Device.emvEvent = false;
                        cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT;

                        byte[] response = null;
                        // After parsing, the command "7E26" is sent synchronously, and byte 1 of
                        // its reply becomes the result code. For a 2-byte reply, 0x81 becomes 3,
                        // 0x82 becomes 0 and 0x84 becomes 4 before the cast. Longer replies use
                        // byte 1 unchanged. If the command fails, emv_resultCode keeps its
                        // default.
                        RETURN_CODE commandResult = IDT_Device.sharedController.device_sendDataCommand("7E26", true, ref response);
                        if (commandResult == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            if (response != null)
                            {
                                if (response.Length == 2)
                                {
                                    if (response[1] == 0x81) response[1] = 3;
                                    if (response[1] == 0x82) response[1] = 0;
                                    if (response[1] == 0x84) response[1] = 4;
                                }
                                cData.emv_resultCode = (EMV_RESULT_CODE)response[1];
                            }
                        }

                        IDT_Device.resetSDKStatus();
                        IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        return;
                    }

                    // Outside VSP, a frame that IDT_Device.IsEligible rejects ends the EMV
                    // transaction with an invalid-data callback.
                    if (!IDT_Device.IsEligible(resData) && IDT_Device._protocolType != DEVICE_PROTOCOL_Types.kDeviceProtocolSpecVSP)
                    {
                        IDT_Device.sendCallback(DeviceState.kDeviceStateInvalidCommand, null, null, null, RETURN_CODE.RETURN_CODE_ERR_INVALID_DATA);
                        IDT_Device.emvEvent = false;
                        IDT_Device.resetSDKStatus();
                        return;
                    }

                    if (sender == IDT_DEVICE_Types.IDT_DEVICE_STREAM)
                    {
                        Debug.WriteLine("processReceivedData pisces");
                        // rc is 0x0D00 plus the status in byte 11. For example, status 0x23 gives
                        // 0x0D23 and status 0x00 gives 0x0D00.
                        if (resData.Length > 13) rc = (RETURN_CODE)(0x0D00 + resData[11]);

                        // Bytes 12 and 13 are a big-endian payload length for data starting at
                        // byte 14. A zero length or one that runs past the end ends the
                        // transaction with an invalid-command callback.
                        if (resData.Length <= 13 || (resData[12] == 0x00 && resData[13] == 0x00) || !fitsIn(resData, 14, resData[12] * 256 + resData[13]))
                        {
                            // _bypassCompletion suppresses exactly one completion callback and is
                            // always cleared afterwards, whether or not a callback was sent.
                            if (!IDT_Device._bypassCompletion)
                                IDT_Device.sendCallback(DeviceState.kDeviceStateInvalidCommand, null, null, null, rc);
                            IDT_Device._bypassCompletion = false;
                            IDT_Device.resetSDKStatus();
                            return;
                        }

                        // Statuses 0x00 and 0x23 carry card data. The payload holds up to three
                        // length-prefixed tracks followed by TLV tags. The result starts as
                        // success and can be refined by DF30 below.
                        if (resData[11] == 0x00 || resData[11] == 0x23)
                        {
                            cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_SUCCESS;
                            cData.msr_rawData = new byte[resData[12] * 256 + resData[13]];
                            Array.Copy(resData, 14, cData.msr_rawData, 0, cData.msr_rawData.Length);
                            cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT;

                            int offset = 0;
                            char[] track = null;

                            // The first length byte can be read without a check because the guard
                            // above rejected a zero payload length. Any track found switches the
                            // event to MSR_DATA.
                            int trackLength = cData.msr_rawData[offset++];
                            if (trackLength > 0 && fitsIn(cData.msr_rawData, offset, trackLength))
                            {
                                cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                                track = new char[trackLength];
                                Array.Copy(cData.msr_rawData, offset, track, 0, trackLength);
                                offset += trackLength;
                                cData.msr_track1Length = trackLength;
                                cData.msr_track1 = new string(track);
                            }

                            // Later length bytes are read only while bytes remain; a missing one
                            // counts as 0. For raw data {3, 'a', 'b', 'c', 0, 0, ...}, track 1 is
                            // "abc", tracks 2 and 3 are empty, and the TLV data starts at offset
                            // 6.
                            trackLength = offset < cData.msr_rawData.Length ? cData.msr_rawData[offset++] : 0;
                            if (trackLength > 0 && fitsIn(cData.msr_rawData, offset, trackLength))
                            {
                                cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                                track = new char[trackLength];
                                Array.Copy(cData.msr_rawData, offset, track, 0, trackLength);
                                offset += trackLength;
                                cData.msr_track2Length = trackLength;
                                cData.msr_track2 = new string(track);
                            }

                            trackLength = offset < cData.msr_rawData.Length ? cData.msr_rawData[offset++] : 0;
                            if (trackLength > 0 && fitsIn(cData.msr_rawData, offset, trackLength))
                            {
                                cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                                track = new char[trackLength];
                                Array.Copy(cData.msr_rawData, offset, track, 0, trackLength);
                                offset += trackLength;
                                cData.msr_track3Length = trackLength;
                                cData.msr_track3 = new string(track);
                            }

                            if (offset < cData.msr_rawData.Length)
                            {
                                byte[] tagStream = new byte[cData.msr_rawData.Length - offset];
                                Array.Copy(cData.msr_rawData, offset, tagStream, 0, tagStream.Length);
                                Common.processTLVStream(tagStream, ref cData);

                                //  DF30 tells contact or contactless
                                for (int i = 0; i < tagStream.Length - 4; i++)
                                {
                                    if (tagStream[i] == 0xDF && tagStream[i + 1] == 0x30 && tagStream[i + 2] == 0x01)
                                    {
                                        if (tagStream[i + 3] == 0x0C)
                                        {
                                            if (resData[11] == 0x23) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE;
                                            cData.isCTLS = 2;
                                        }
                                        else
                                        {
                                            if (resData[11] == 0x23) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_COMM_ERROR;
                                            cData.isCTLS = 1;
                                        }
                                        break;
                                    }
                                }
                            }

                            if (!IDT_Device._bypassCompletion)
                                IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, rc);
                            IDT_Device._bypassCompletion = false;
                            IDT_Device.resetSDKStatus();
                            return;
                        }

                        // Any other status is a decline. Its payload starts with an error code,
                        // and what follows depends on that code.
                        cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_DECLINED;
                        cData.msr_rawData = new byte[resData[12] * 256 + resData[13]];
                        Array.Copy(resData, 14, cData.msr_rawData, 0, cData.msr_rawData.Length);
                        cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT;

                        int pos = 0;
                        byte errorCode = cData.msr_rawData[pos++];
                        cData.emv_transaction_Error_Code = (TRANS_ERROR_CODE)errorCode;
                        if (errorCode == 0x70)
                        {
                            // For error code 0x70, the next four bytes form a big-endian extended
                            // status. Bytes 00 01 02 03 give 0x00010203. Then come one byte each
                            // for the application error function and state, and the card is marked
                            // as contact with a chip present.
                            int extendedStatus = cData.msr_rawData[pos++] << 24;
                            extendedStatus += cData.msr_rawData[pos++] << 16;
                            extendedStatus += cData.msr_rawData[pos++] << 8;
                            extendedStatus += cData.msr_rawData[pos++];
                            cData.emv_ESC = (EXTENDED_STATUS_CODES)extendedStatus;
                            cData.emv_appErrorFn = (CEMV_APP_ERROR_FN)cData.msr_rawData[pos++];
                            cData.emv_appErrorState = (CEMV_APP_ERROR_STATE)cData.msr_rawData[pos++];
                            cData.isCTLS = 2;
                            cData.iccPresent = 1;
                        }
                        else
                        {
                            // For any other error code, the payload continues with SW1, SW2 and
                            // the RF state, and any bytes left over are TLV tags. The same DF30
                            // scan as above then decides isCTLS.
                            cData.SW1 = cData.msr_rawData[pos++];
                            cData.SW2 = cData.msr_rawData[pos++];
                            cData.emv_RF_State = (RF_STATE)cData.msr_rawData[pos++];
                            if (pos < cData.msr_rawData.Length)
                            {
                                byte[] errorTags = new byte[cData.msr_rawData.Length - pos];
                                Array.Copy(cData.msr_rawData, pos, errorTags, 0, errorTags.Length);
                                Common.processTLVStream(errorTags, ref cData);

                                for (int i = 0; i < errorTags.Length - 4; i++)
                                {
                                    if (errorTags[i] == 0xDF && errorTags[i + 1] == 0x30 && errorTags[i + 2] == 0x01)
                                    {
                                        if (errorTags[i + 3] == 0x0C)
                                        {
                                            if (resData[11] == 0x23) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE;
                                            cData.isCTLS = 2;
                                        }
                                        else
                                        {
                                            if (resData[11] == 0x23) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_COMM_ERROR;
                                            cData.isCTLS = 1;
                                        }
                                        break;
                                    }
                                }
                            }
                        }

                        if (!IDT_Device._bypassCompletion)
                            IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, rc);
                        IDT_Device._bypassCompletion = false;
                        IDT_Device.resetSDKStatus();
                        return;
                    }

                    if (sender == IDT_DEVICE_Types.IDT_DEVICE_MERGEDSTREAM || sender == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IMPACT ||
                        sender == IDT_DEVICE_Types.IDT_DEVICE_UIC || sender == IDT_DEVICE_Types.IDT_DEVICE_EMV_HID ||
                        sender == IDT_DEVICE_Types.IDT_DEVICE_SPI || sender == IDT_DEVICE_Types.IDT_DEVICE_TDYNAMO)
                    {
                        Debug.WriteLine("processReceivedData step6");
                        // attributeByte is reset so a value from an earlier frame can't be
                        // applied. It is then taken from byte 6 when the frame is long enough,
                        // together with rc from big-endian bytes 4 and 5.
                        attributeByte = 0;

                        if (resData.Length > 6)
                        {
                            rc = (RETURN_CODE)(resData[4] * 256 + resData[5]);
                            attributeByte = resData[6];
                        }

                        // A NAK at byte 3 ends the EMV transaction: an invalid-command callback is
                        // sent first, then the device is told to cancel.
                        if (resData[3] == IDTechComm.NAK)
                        {
                            IDT_Device.sendCallback(DeviceState.kDeviceStateInvalidCommand, null, null, null, rc);
                            IDT_Device.emvEvent = false;
                            IDT_Device.resetSDKStatus();

                            IDT_Device.sharedController.emv_cancelTransaction();
                            return;
                        }

                        // Under VSP the payload sits 8 bytes further in, so the attribute byte is
                        // read from 6 + headerOffset. Bit 0 clear means a chip card is present.
                        // Bits 1 and 2 both clear select TripleDES, otherwise AES. For example,
                        // 0x04 gives AES with a chip card, and 0x01 gives TripleDES with
                        // iccPresent falling to 2.
                        int headerOffset = 0;
                        if (IDT_Device._protocolType == DEVICE_PROTOCOL_Types.kDeviceProtocolSpecVSP)
                            headerOffset = 8;
                        if ((resData[6 + headerOffset] & 0x01) == 0x00) cData.iccPresent = 1;

                        //	Chip card was not detected
                        if (cData.iccPresent == 0)
                            cData.iccPresent = 2;

                        cData.captureEncryptType = IDTechSDK.CAPTURE_ENCRYPT_TYPE.AES;
                        if ((resData[6 + headerOffset] & 0x06) == 0x00) cData.captureEncryptType = IDTechSDK.CAPTURE_ENCRYPT_TYPE.TripleDES;

                        //  first byte set the bit masks for attributes
                        IDTTransactionData.setTransactionAttributes(resData[6 + headerOffset], ref cData);

                        IDT_Device.emvEvent = false;
                        // Without VSP the tag data is assumed to fill everything except 10 framing
                        // bytes. Under VSP, bytes 12 and 13 give a big-endian length that counts
                        // one byte more than the data: 0x00 0x40 gives 63.
                        int dataLength = resData.Length - 10;

                        if (IDT_Device._protocolType == DEVICE_PROTOCOL_Types.kDeviceProtocolSpecVSP)
                        {
                            dataLength = resData[12] * 256 + resData[13] - 1;
                            // A VSP length of 0 makes dataLength -1. The frame is then dropped
                            // with only a status reset and no callback.
                            if (dataLength < 0)
                            {
                                IDT_Device.resetSDKStatus();
                                return;
                            }
                        }

                        bool hasMAC = false;

                        if (sender == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IMPACT)
                        {
                            Debug.WriteLine("processReceivedData step7");

                            // IDT_DEVICE_KIOSK_IMPACT frames use little-endian lengths. The EMV
                            // data length is in bytes 10 and 11, the total tag length in bytes 8
                            // and 9, and the data starts at byte 12. A MAC is present when the
                            // total exceeds the data by exactly 32. For example, 0x0120 (288)
                            // against 0x0100 (256) gives hasMAC.
                            headerOffset = 5;
                            dataLength = resData[11] * 256 + resData[10];

                            int tagDataLength = resData[9] * 256 + resData[8];

                            hasMAC = (tagDataLength - dataLength == 32);
                        }


                        // More than 2000 bytes, or data that doesn't fit, drops the frame silently
                        // after a status reset.
                        if (dataLength > 2000 || !fitsIn(resData, 7 + headerOffset, dataLength))
                        {
                            IDT_Device.resetSDKStatus();
                            return;
                        }

                        byte[] emvBytes = new byte[dataLength];
                        Array.Copy(resData, 7 + headerOffset, emvBytes, 0, emvBytes.Length);

                        // After the EMV data come 2 bytes that are skipped, 16 MAC bytes at +2 to
                        // +17, 2 more bytes, then a 10-byte KSN at +20. The single fitsIn test on
                        // the KSN's end also covers the MAC, since the MAC lies entirely before
                        // the KSN.
                        if (hasMAC && fitsIn(resData, 7 + headerOffset + emvBytes.Length + 20, 10))
                        {
                            cData.mac = new byte[16];
                            Array.Copy(resData, 7 + headerOffset + emvBytes.Length + 2, cData.mac, 0, 16);

                            cData.macKSN = new byte[10];
                            Array.Copy(resData, 7 + headerOffset + emvBytes.Length + 20, cData.macKSN, 0, 10);
                        }

                        // IDT_Device._tagQueue is shared static storage. It is replaced with a
                        // copy of this frame's EMV data before the tags are parsed from it.
                        IDT_Device._tagQueue = new byte[emvBytes.Length];
                        Array.Copy(emvBytes, IDT_Device._tagQueue, emvBytes.Length);

                        Common.processTLVStream(IDT_Device._tagQueue, ref cData);

                        // The result starts as DECLINED. A 4-character DFEE25 value overrides it;
                        // otherwise frame byte 5 (non-VSP) or byte 14 (VSP) decides it below.
                        EMV_RESULT_CODE emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_DECLINED;
                        bool hasL3TVR = false;

                        // More than four tag bytes are needed before the dictionary is built.
                        if (cData.emv_unencryptedTags != null && cData.emv_unencryptedTags.Length > 4)
                        {
                            Dictionary<string, string> tagDictionary = Common.processTLVUnencrypted(cData.emv_unencryptedTags);
                            if (tagDictionary != null)
                            {
                                string intValue = "";
                                tagDictionary.TryGetValue("DFEE25", out intValue);

                                //	result code with reversal and advise flags
                                if (intValue != null && intValue.Length == 4)
                                {
                                    // The two hex characters on the left are flags: 0x0200 marks a
                                    // reversal and 0x0100 an advise, and the mask 0xFCFF clears
                                    // both to leave the result code. For "0301": 0x0301 has both
                                    // flags set and result 0x0001. For "0200": reversal only, and
                                    // result 0x0000.
                                    int intTVResult = int.Parse(intValue, System.Globalization.NumberStyles.HexNumber);
                                    cData.emv_hasReversal = ((intTVResult & 0x02 << 8) == (0x02 << 8));
                                    cData.emv_hasAdvise = ((intTVResult & 0x01 << 8) == (0x01 << 8));
                                    emv_resultCode = (EMV_RESULT_CODE)(intTVResult & 0xFCFF);
                                    hasL3TVR = true;
                                }

                                //	Parsing of MSR tags per Smart card
                                string msrData = "";
                                tagDictionary.TryGetValue("DFEE23", out msrData);
                                // DFEE23 holds an MSR block wrapped in 3 leading and 3 trailing
                                // bytes, which are stripped before enhanced MSR parsing. A 20-byte
                                // value gives 14 bytes, positions 3 to 16.
                                if (msrData != null && msrData.Length > 6)
                                {
                                    byte[] msrDataBytes = Common.getByteArray(msrData);
                                    byte[] encryptedMSR = new byte[msrDataBytes.Length - 6];
                                    Array.Copy(msrDataBytes, 3, encryptedMSR, 0, encryptedMSR.Length);
                                    Common.parserEnhancedEncryptionMSRFormat(cData, encryptedMSR);
                                }

                                //  Attribute is passed in the 1st byte of tag DFEE26 during the IDL flow.
                                //  There are two sub-flows in the IDL flow.
                                //  Flow 1
                                //  Single signed data (Track data & EMV data).
                                //  In this case the attribute is returned in byte[6]
                                //  Flow 2
                                //  Dual signed data (Response data & EMV data).
                                //  In this case the attribute is returned in DFEE26
                                Debug.WriteLine("DFEE26 1");
                                string attribData = "";
                                tagDictionary.TryGetValue("DFEE26", out attribData);

                                if (attribData != null && attribData.Length > 0)
                                {
                                    byte[] attribValue = Common.getByteArray(attribData);
                                    // A non-empty DFEE26 replaces attributeByte with its first
                                    // byte. In either case setTransactionAttributes then runs with
                                    // the byte taken from frame byte 6 or from DFEE26.
                                    attributeByte = attribValue[0];
                                }
                                IDTTransactionData.setTransactionAttributes(attributeByte, ref cData);
                            }
                        }

                        if(!hasL3TVR)
                        {
                            if (!(IDT_Device._protocolType == DEVICE_PROTOCOL_Types.kDeviceProtocolSpecVSP))
                            {
                                // Without a DFEE25 result, non-VSP frames take the result from
                                // byte 5 and the flags from byte 4: 0x01 is advise and 0x02 is
                                // reversal. The flags are touched only when byte 4 is nonzero.
                                emv_resultCode = (EMV_RESULT_CODE)resData[5];

                                if (resData[4] > 0)
                                {
                                    cData.emv_hasAdvise = (resData[4] & 0x01) == 0x01;
                                    cData.emv_hasReversal = (resData[4] & 0x02) == 0x02;
                                }
                            }
                            else
                            {
                                // Under VSP without DFEE25, bit 0x01 or 0x08 in byte 14 turns the
                                // result into COMM_ERROR; otherwise it stays DECLINED.
                                if ((resData[14] & 0x01) == 0x01 || (resData[14] & 0x08) == 0x08)
                                {
                                    emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_COMM_ERROR;
                                }
                            }
                        }

                        cData.emv_resultCode = emv_resultCode;

                        IDT_Device.emvEvent = false;
                        cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT;

                        // A fallback result is reported at once. This skips the LED handling,
                        // checkTTK and the _bypassCompletion check, and leaves _bypassCompletion
                        // as it was.
                        if (emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_FALLBACK)
                        {
                            IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                            IDT_Device.resetSDKStatus();

                            return;
                        }
                        if (emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_START_TRANS_SUCCESS
                            && IDT_Device._autoAuthenticate)
                        {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                            // With auto-authenticate on, a start-transaction result sends no
                            // callback here. The authenticate call runs on a background task,
                            // which resets the status itself.
                            Task.Factory.StartNew(() => threadAuthenticate());
#pragma warning restore CS4014
                            return;
                        }

                        if (IDT_Device._deviceType == IDT_DEVICE_Types.IDT_DEVICE_EMV_HID && IDT_Device._ledStatus > 0)
                        {
                            // The LED blinks and card-removal listening starts only when the
                            // transaction is finished. Go-online and start-transaction results
                            // leave the LED alone because more steps follow.
                            if (emv_resultCode != EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE && emv_resultCode != EMV_RESULT_CODE.EMV_RESULT_CODE_START_TRANS_SUCCESS)
                            {
                                IDT_Device.bypassCheck = true;
                                IDT_Device.sharedController.device_controlLED_ICC(2, 500);
                                IDT_Device._ledStatus = 2;
                                Task.Factory.StartNew(() => IDT_Device.sharedController.device_listenForCardRemoval());
                            }
                        }

                        if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_EMV_HID, DEVICE_INTERFACE_Types.kDeviceConnectionTypeAudioJack).isAlternate)
                        {
                            checkTTK(ref cData);
                        }

                        // This is the only normal completion of the EMV sender block. Frames from
                        // senders not listed above fall through to the shared ending of the
                        // method.
                        if (!IDT_Device._bypassCompletion)
                            IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        IDT_Device._bypassCompletion = false;
                        IDT_Device.resetSDKStatus();
                        return;
                    }
                }
                else if (IDT_Device.cardSwiped)
                {
                    if (sender == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IMPACT)
                    {
                        // IDT_DEVICE_KIOSK_IMPACT swipes are parsed as enhanced encrypted MSR from
                        // the whole frame. The frame then falls through to the shared ending,
                        // because the contactless and ViVO tests below don't list this sender.
                        cData.msr_rawData = resData;
                        cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                        Common.parserEnhancedEncryptionMSRFormat(cData, resData);
                    }
                    else if (sender == IDT_DEVICE_Types.IDT_DEVICE_USB || sender == IDT_DEVICE_Types.IDT_DEVICE_EMV_HID  || sender == IDT_DEVICE_Types.IDT_DEVICE_AUDIO)		//	HID kiosk impact, mobile devices	//	Aura, Audio enhance encrypted
                    {
                        cData.msr_rawData = resData;
                        cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                        // When the swipe was detected while an EMV transaction was pending, it is
                        // reported as an EMV card result instead of plain MSR data.
                        if (handled)
                            cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT;
                        IDT_Device.resetSDKStatus();

                        //Kiosk impact user experience improvement for IDL flow
                        if (IDT_Device._deviceType == IDT_DEVICE_Types.IDT_DEVICE_EMV_HID && IDT_Device._ledStatus > 0)
                        {
                            IDT_Device.bypassCheck = true;
                            IDT_Device.sharedController.device_controlLED_ICC(0, 0);
                            IDT_Device._ledStatus = 0;
                        }


                        // Short error replies are recognized by length, and each carries a
                        // big-endian return code right after its NAK. A 3-byte {NAK, 0x01, 0x02}
                        // gives 0x0102. The 10-byte form leaves cardSwiped set and sends no cData.
                        if (resData.Length == 9)
                        {
                            if (IDTechComm.NAK == resData[3])
                            {
                                IDT_Device.cardSwiped = false;
                                IDT_Device.sendCallback(DeviceState.kDeviceStateInvalidCommand, null, cData, null, (RETURN_CODE)(resData[4] * 256 + resData[5]));
                                IDT_Device.resetSDKStatus();
                                return;
                            }
                        }
                        else if (resData.Length == 3)
                        {
                            if (IDTechComm.NAK == resData[0])
                            {
                                IDT_Device.cardSwiped = false;
                                IDT_Device.sendCallback(DeviceState.kDeviceStateInvalidCommand, null, cData, null, (RETURN_CODE)(resData[1] * 256 + resData[2]));
                                IDT_Device.resetSDKStatus();
                                return;
                            }
                        }
                        else if (resData.Length == 10)
                        {
                            if (IDTechComm.NAK == resData[4])
                            {
                                IDT_Device.sendCallback(DeviceState.kDeviceStateInvalidCommand, null, null, null, (RETURN_CODE)(resData[5] * 256 + resData[6]));
                                IDT_Device.resetSDKStatus();
                                return;
                            }
                        }
                        else
                        {
                            if (sender == IDT_DEVICE_Types.IDT_DEVICE_EMV_HID)  //  UniPay Mode X
                            {
                                //  UniPayII Plaintext MSR format
                                if (!has_track2_EncryptedMSR)
                                {
                                    // For IDT_DEVICE_EMV_HID frames longer than 10 bytes without
                                    // an ACK at byte 3, bytes 3 to Length - 4 go to the enhanced
                                    // parser.
                                    if (resData.Length > 10 && resData[3] != IDTechComm.ACK)	//	Kiosk impact HID user experience
                                    {
                                        byte[] msrBytes = new byte[resData.Length - 6];
                                        Array.Copy(resData, 3, msrBytes, 0, msrBytes.Length);
                                        Common.parserEnhancedEncryptionMSRFormat(cData, msrBytes);
                                    }
                                    else
                                    {
                                        // For ACK frames, the raw data is bytes 13 to Length - 4,
                                        // while the parser is given bytes 4 to Length - 4. For a
                                        // 40-byte frame that is 24 raw bytes and 33 parser bytes.
                                        // The top bit of the first parser byte picks enhanced or
                                        // plaintext NGA parsing.
                                        cData.msr_rawData = new byte[resData.Length - 16];
                                        Array.Copy(resData, 13, cData.msr_rawData, 0, cData.msr_rawData.Length);

                                        byte[] msrBytes = new byte[resData.Length - 7];
                                        Array.Copy(resData, 4, msrBytes, 0, msrBytes.Length);

                                        if ((msrBytes[0] & 0x80) == 0x80)
                                        {
                                            Common.parserEnhancedEncryptionMSRFormat(cData, msrBytes);
                                        }
                                        else
                                        {
                                            parserPlaintextNGAMSRFormat(cData, msrBytes);
                                        }
                                    }
                                }
                                else
                                {
                                    //  UniPayII MSR-Only format
                                    if (resData.Length > 10 && (IDT_Device.isMSREncryptionEnabled && IDT_Device.isCheckDataKeyExist))
                                    {
                                        byte[] msrBytes = new byte[resData.Length];
                                        Array.Copy(resData, 0, msrBytes, 0, msrBytes.Length);
                                        Common.parserEnhancedEncryptionMSRFormat(cData, msrBytes);
                                    }
                                    else
                                    //  UniPayI and UniPayI formatted tracks
                                    {
                                        cData.msr_rawData = new byte[resData.Length - 9];
                                        Array.Copy(resData, 9, cData.msr_rawData, 0, cData.msr_rawData.Length);

                                        byte[] msrBytes = new byte[resData.Length];
                                        Array.Copy(resData, 0, msrBytes, 0, msrBytes.Length);

                                        if ((msrBytes[0] & 0x80) == 0x80)
                                        {
                                            Common.parserEnhancedEncryptionMSRFormat(cData, msrBytes);
                                        }
                                        else
                                        {
                                            parserPlaintextNGAMSRFormat(cData, msrBytes);
                                        }
                                    }
                                }
                            }
                            else      //  magtek ORG, kFramework* formatted data     //  manual entry was included !!! Modified, MULTI-Cards
                            {
                                //	KPP & VP manual entry PAN might have $CR$ trailer, cant reuse minimag FC-1K logic
                                if (resData[resData.Length - 1] == 0x0d && resData[0] != 0x00) //malformed PAN ;%000800182883?
                                {
                                    byte[] terminatorTrimmed = (byte[])resData.Clone();
                                    resData = null;
                                    resData = new byte[terminatorTrimmed.Length + 1];
                                    Buffer.BlockCopy(terminatorTrimmed, 0, resData, 1, terminatorTrimmed.Length);
                                    resData[0] = 0x00; //	correction to data
                                }

                                //  plain text  magtek ORG style readers
                                if (resData[0] == 0x00)  //  SPI-SCRA, AUDIO-FCM, MERGED-VP3300, TDYNAMO
                                {
                                    // A leading 0x00 marks the plaintext layout. The whole frame
                                    // is passed on, so the parser can read attributes from byte 0
                                    // and text from byte 1 onward.
                                    parserUniPayPlaintextMSRFormat(cData, resData);
                                }
                                //	Vendi sends the full message in a different minimag style, the minimag style encryption logic re-creates the stream at the end
                                else if ((resData[0] & 0x04) == 0x04)
                                {
                                    // Bit 2 of byte 0 marks the encrypted layout. Eligibility is
                                    // checked on the bytes after byte 0, but the full frame goes
                                    // to the parser because it reads its flags from byte 0. A
                                    // nonzero first byte with bit 2 clear is not parsed at all,
                                    // yet the frame still reaches the final callback.
                                    byte[] msrBytes = new byte[resData.Length - 1];
                                    for (int i = 0; i < msrBytes.Length; i++)
                                        msrBytes[i] = resData[i + 1];

                                    if (!IDT_Device.IsEligible(msrBytes))
                                    {
                                        cData.Event = EVENT_TRANSACTION_DATA_Types.INVALID_DATA;
                                    }
                                    else
                                    {
                                        parserUniPayEncryptionMSRFormat(cData, resData);
                                    }
                                }
                            }
                        }
                    }

                    //  contactless readers MSR and tags
                    if ((sender == IDT_DEVICE_Types.IDT_DEVICE_SPI || sender == IDT_DEVICE_Types.IDT_DEVICE_UIC || sender == IDT_DEVICE_Types.IDT_DEVICE_TDYNAMO ||
                         sender == IDT_DEVICE_Types.IDT_DEVICE_STREAM || sender == IDT_DEVICE_Types.IDT_DEVICE_VP3300 || sender == IDT_DEVICE_Types.IDT_DEVICE_TT4 ||
                         sender == IDT_DEVICE_Types.IDT_DEVICE_USAT466AUDIO) &&
                        resData.Length > 10 && (resData[0] == 0x01 || resData[0] == 0x03) && resData[1] == 0x00)
                    {
                            // Three contactless layouts are told apart by their leading bytes. The
                            // first is 01 00 followed by FF EE 12 at bytes 4 to 6, which is a TLV
                            // stream from byte 4 up to the last 2 bytes. In byte 3, bit 0 marks
                            // contactless (otherwise isCTLS is 2) and bit 1 selects AES.
                            if (resData[0] == 0x01 && resData[1] == 0x00 && resData[4] == 0xff && resData[5] == 0xee && resData[6] == 0x12)
                            {
                                cData.ctlsApplication = (CTLS_APPLICATION)resData[2];
                                if ((resData[3] & 0x01) == 0x01)
                                    cData.isCTLS = 1;
                                if (cData.isCTLS == 0) cData.isCTLS = 2;

                                cData.captureEncryptType = CAPTURE_ENCRYPT_TYPE.TripleDES;
                                if ((resData[3] & 0x02) == 0x02)
                                    cData.captureEncryptType = CAPTURE_ENCRYPT_TYPE.AES;

                                byte[] tlvEnvironment = Common.subBytes(resData, 4, (resData.Length - 6));
                                Common.processTLVStream(tlvEnvironment, ref cData);
                                IDTTransactionData.setTransactionAttributes(resData[3], ref cData);

                                cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                            }
                            else if (resData[0] == 0x01 && resData[1] == 0x00 && resData[3] > 0x1f)
                            {
                                // The second layout has a byte 3 above 0x1F, meaning track text
                                // starts right at byte 3. Only the ISIS application leaves isCTLS
                                // at 2; all others are set to 1.
                                cData.ctlsApplication = (CTLS_APPLICATION)resData[2];

                                if (cData.ctlsApplication != CTLS_APPLICATION.CTLS_APPLICATION_ISIS)
                                    cData.isCTLS = 1;
                                if (cData.isCTLS == 0) cData.isCTLS = 2;

                                // The text runs from byte 3 for Length - 5 bytes and is split on
                                // ';'. For "ABC?;12=34?", track 1 is "ABC?" and track 2 becomes
                                // ";12=34?" after the separator is put back.
                                string magStringData = Common.byteToString(resData, 3, (resData.Length - 5));
                                string[] sensTrackData = magStringData.Split(new Char[] { ';' });

                                if (sensTrackData.Count() > 0)
                                {
                                    //populate track1 without % , but with ? and LRC
                                    cData.msr_track1 = sensTrackData[0];
                                    cData.msr_track1Length = cData.msr_track1.Length;
                                }

                                if (sensTrackData.Count() > 1)
                                {
                                    //populate track2 without ; , and with ? and LRC
                                    cData.msr_track2 = ";" + sensTrackData[1];
                                    cData.msr_track2Length = cData.msr_track2.Length;

                                    //Ultra CTLS filter
                                    if (cData.msr_track2Length > 0)
                                    {
                                        string[] trackData = cData.msr_track2.Split(new Char[] { '=' });
                                        if (trackData.Length > 1)
                                        {
                                            string track2Card = trackData[1];
                                            char service = track2Card[4];
                                            if (service == '2' || service == '6')
                                                cData.iccPresent = 1;

                                            //	Chip card was not detected
                                            if (cData.iccPresent == 0)
                                                cData.iccPresent = 2;
                                        }
                                    }
                                }

                                cData.msr_rawData = new byte[resData.Length];
                                Array.Copy(resData, cData.msr_rawData, resData.Length);

                                cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                            }
                            else
                            {
                                cData.ctlsApplication = (CTLS_APPLICATION)resData[2];

                                if (cData.ctlsApplication != CTLS_APPLICATION.CTLS_APPLICATION_ISIS)
                                    cData.isCTLS = 1;
                                if (cData.isCTLS == 0) cData.isCTLS = 2;

                                // The third layout has a big-endian info length in bytes 3 and 4
                                // and data from byte 5. The data holds a track 1 length byte and
                                // text, a track 2 length byte and text, an optional clearing
                                // record of type 0x01, and then TLV tags up to the last 2 bytes.
                                // The bound infoLength + 5 marks the end of the info block.
                                int infoLength = resData[3] * 256 + resData[4];
                                int index = 5;

                                // IDT_DEVICE_VP3300 is always marked contactless here. A later
                                // DF30 test can still turn it to 2.
                                if (IDT_Device._deviceType == IDT_DEVICE_Types.IDT_DEVICE_VP3300)
                                    cData.isCTLS = 1;      // VP3300 is a non-kiosk device

                                cData.msr_rawData = Common.subBytes(resData, index, infoLength);

                                if (infoLength > 0)
                                {
                                    int trackLength = resData[index++];
                                    cData.msr_track1Length = trackLength;

                                    if (trackLength > 0)
                                    {
                                        cData.msr_track1 = Common.byteToString(resData, index, trackLength);
                                        index += trackLength;
                                    }

                                    if (index < infoLength + 5)
                                    {
                                        trackLength = resData[index++];
                                        cData.msr_track2Length = trackLength;

                                        if (trackLength > 0)
                                        {
                                            cData.msr_track2 = Common.byteToString(resData, index, trackLength);
                                            string[] trackData = cData.msr_track2.Split(new Char[] { '=' });
                                            if (trackData.Length > 1)
                                            {
                                                string track2Card = trackData[1];
                                                char service = track2Card[4];
                                                if (service == '2' || service == '6')
                                                    cData.iccPresent = 1;

                                                //	Chip card was not detected
                                                if (cData.iccPresent == 0)
                                                    cData.iccPresent = 2;
                                            }
                                            index += trackLength;
                                        }
                                    }

                                    if (index < infoLength + 5)
                                    {
                                        byte tagType = resData[index++];

                                        if (tagType == 0x01)
                                        {
                                            //  Length(x2), there is a BER-TLV leading tag++ and Length, both single byte or both double byte
                                            index++;
                                            int clearingRecLength = resData[index++];
                                            if (clearingRecLength == 0x81)
                                            {
                                                clearingRecLength = resData[index++];
                                            }
                                            if (clearingRecLength == 0x82)	      // length used 2 length bytes
                                            {
                                                int upperByte = resData[index++];
                                                int lowerByte = resData[index++];
                                                clearingRecLength = upperByte * 256 + lowerByte;
                                            }

                                            //	parse TLV - first index past 01, this tag length is going in
                                            byte[] tagStream = Common.subBytes(resData, index, clearingRecLength);
                                            // Common.processTLV returns dictionaries keyed by
                                            // category. Only the "unencrypted" entry is re-encoded
                                            // into emv_clearingRecord.
                                            Dictionary<string, Dictionary<string, string>> responseData = Common.processTLV(tagStream);
                                            Dictionary<string, string> responseDataUnencrypted = new Dictionary<string, string>();
                                            responseData.TryGetValue("unencrypted", out responseDataUnencrypted);

                                            cData.emv_clearingRecord = Common.encodeTags(responseDataUnencrypted);

                                            index += clearingRecLength;
                                        }
                                    }

                                    if (index < infoLength + 5)
                                    {
                                        // The remaining TLV runs from index up to 2 bytes before
                                        // the end of the frame. Inside tag FFEE01, a DF30 value
                                        // other than "00" marks the card as contact (isCTLS 2).
                                        byte[] tagStream = Common.subBytes(resData, index, resData.Length - 2 - index);
                                        Common.processTLVStream(tagStream, ref cData);

                                        Dictionary<string, string> tagDictionary = null;
                                        if (cData != null && cData.emv_unencryptedTags != null)
                                            tagDictionary = Common.processTLVUnencrypted(cData.emv_unencryptedTags);
                                        if (tagDictionary != null)
                                        {
                                            string stateData = "";
                                            tagDictionary.TryGetValue("FFEE01", out stateData);
                                            if (stateData != null)
                                            {
                                                Dictionary<string, string> stateTags = Common.processTLVUnencrypted(Common.getByteArray(stateData));
                                                if (stateTags != null)
                                                {
                                                    stateTags.TryGetValue("DF30", out stateData);
                                                    if (stateData != null)
                                                    {
                                                        if (!stateData.Equals("00"))
                                                        {
                                                            cData.isCTLS = 2;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                                    }
                                }
                            }
                    }

                    //  ViVO formatted response
                    if ((sender == IDT_DEVICE_Types.IDT_DEVICE_SPI || sender == IDT_DEVICE_Types.IDT_DEVICE_UIC || sender == IDT_DEVICE_Types.IDT_DEVICE_TDYNAMO ||
                         sender == IDT_DEVICE_Types.IDT_DEVICE_VP3300 || sender == IDT_DEVICE_Types.IDT_DEVICE_STREAM || sender == IDT_DEVICE_Types.IDT_DEVICE_TT4 ||
                         sender == IDT_DEVICE_Types.IDT_DEVICE_USAT466AUDIO) &&
                        resData.Length > 10 && resData[0] == 0x56 && resData[1] == 0x69  && resData[2] == 0x56 && resData[3] == 0x4f && resData[10] == 0x02)
                    {
                            // The ViVO layout is recognized by its four fixed header bytes plus
                            // 0x02 at byte 10. Byte 11 is the status, bytes 12 and 13 the
                            // big-endian payload length, and the payload starts at byte 14.
                            byte responseByte = resData[11];

                            // rc is 0x0C00 plus the status, except status 0 gives plain success.
                            // For example, 0x0A gives 0x0C0A. The result code is then mapped from
                            // the status, and statuses not listed leave it at its default.
                            rc = (RETURN_CODE)(0x0C00 + responseByte);

                            if (responseByte == 0x00) rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

                            if (sender == IDT_DEVICE_Types.IDT_DEVICE_TT4 && responseByte == 0x01)   
                                cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_NO_CARD_DATA_RECEIEVED;
                            if (responseByte == 0x00 ) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_SUCCESS;
                            if (responseByte == 0x30) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE;
                            if (responseByte == 0x23 || responseByte == 0x57) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_COMM_ERROR; //0x23 = MSR not valid due to mechanical failure or no response | 0x57 = Data integrity check not valid
                            if (responseByte == 0x0A) cData.emv_resultCode = EMV_RESULT_CODE.EMV_RESULT_CODE_UNAVAILABLE;

                            int dataLength = resData[12] * 256 + resData[13];
                            int index = 14;

                            cData.Event = EVENT_TRANSACTION_DATA_Types.MSR_DATA;
                            if (handled)
                                cData.Event = EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT;
                            if (IDT_Device._deviceType == IDT_DEVICE_Types.IDT_DEVICE_VP3300)
                                cData.isCTLS = 1;

                            //  payload
                            cData.msr_rawData = Common.subBytes(resData, 14, resData.Length - 16);


                            //  msr and emv tags
                            if (dataLength > 0 && (responseByte == 0x00 || responseByte == 0x23 || responseByte == 0x57 || responseByte == 0x0A))
                            {
                                // && binds tighter than ||, so the test is FF EE 12 or FF EE 1F at
                                // bytes 15 to 17, or DF EE at bytes 15 and 16. Any of these means
                                // a tag walk starting at byte 15, with byte 14 as the attribute
                                // byte.
                                if (resData[15] == 0xff && resData[16] == 0xee && (resData[17] == 0x12 || resData[17] == 0x1f) ||
                                    resData[15] == 0xdf && resData[16] == 0xee)
                                {

                                    if ((resData[14] & 0x01) == 0x01)
                                        cData.isCTLS = 1;
                                    if (cData.isCTLS == 0) cData.isCTLS = 2;

                                    IDTTransactionData.setTransactionAttributes(resData[14], ref cData);

                                    int i = 15;
                                    int tagLength = 0;
                                    Dictionary<string, string> responseData = null;
                                    int descriptor = 0;
                                    byte[] tagBytes = null;
                                    // Each step either reads a 0x01 clearing record or skips one
                                    // 0x00 header byte and reads a tag. Tags are added to the
                                    // unencrypted, encrypted or masked array according to
                                    // descriptor 0, 1 or 2. The walk stops 3 bytes before the end
                                    // and moves on only by the tagLength reported by getNextTag.
                                    while (i < resData.Length - 3)
                                    {
                                        if (resData[i] == 0x01)  //  GLA V3 SCR001B Mode B Only
                                        {
                                            descriptor = Common.getNextTag(resData, i, ref responseData, ref tagLength);
                                            cData.emv_clearingRecord = Common.encodeTags(responseData);
                                            i += tagLength;
                                        }
                                        else
                                        {
                                            if (resData[i] == 0x00)  //  Skip the standard EMV clearing record header
                                                i++;
                                            descriptor = Common.getNextTag(resData, i, ref responseData, ref tagLength);
                                            tagBytes = Common.encodeTags(responseData);
                                            i += tagLength;

                                            switch (descriptor)
                                            {
                                                case 0:
                                                    cData.emv_unencryptedTags = Common.combineByteArrays(cData.emv_unencryptedTags, tagBytes);
                                                    break;
                                                case 1:
                                                    cData.emv_encryptedTags = Common.combineByteArrays(cData.emv_encryptedTags, tagBytes);
                                                    break;
                                                case 2:
                                                    cData.emv_maskedTags = Common.combineByteArrays(cData.emv_maskedTags, tagBytes);
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The header test requires byte 10 to be 0x02, so this branch
                                    // always stores application value 2. The track layout then
                                    // starts at byte 14 and is bounded by dataLength + 14, the end
                                    // of the payload.
                                    cData.ctlsApplication = (CTLS_APPLICATION)resData[10];

                                    int trackLength = resData[index++];
                                    cData.msr_track1Length = trackLength;

                                    if (trackLength > 0)
                                    {
                                        cData.msr_track1 = Common.byteToString(resData, index, trackLength);
                                        index += trackLength;
                                    }

                                    if (index < dataLength + 14)
                                    {
                                        trackLength = resData[index++];
                                        cData.msr_track2Length = trackLength;

                                        if (trackLength > 0)
                                        {
                                            cData.msr_track2 = Common.byteToString(resData, index, trackLength);
                                            string[] trackData = cData.msr_track2.Split(new Char[] { '=' });
                                            if (trackData.Length > 1)
                                            {
                                                string track2Card = trackData[1];
                                                char service = track2Card[4];
                                                if (service == '2' || service == '6')
                                                    cData.iccPresent = 1;

                                                //	Chip card was not detected
                                                if (cData.iccPresent == 0)
                                                    cData.iccPresent = 2;
                                            }
                                            index += trackLength;
                                        }
                                    }

                                    if (index < dataLength + 14)
                                    {
                                        byte tagType = resData[index++];

                                        if (tagType == 0x01)
                                        {
                                            //  Length(x2), there is a BER-TLV leading tag++ and Length, both single byte or both double byte
                                            index++;		// 01 -> tag: 01, 81 -> tag: 81, 82 -> tag: 82 
                                            // Same short and long length forms as the clearing
                                            // record above: 0x81 means one following length byte,
                                            // and 0x82 means two big-endian bytes.
                                            int clearingRecLength = resData[index++];
                                            if (clearingRecLength == 0x81)
                                            {
                                                clearingRecLength = resData[index++];
                                            }
                                            if (clearingRecLength == 0x82)	      // length used 2 length bytes
                                            {
                                                int upperByte = resData[index++];
                                                int lowerByte = resData[index++];
                                                clearingRecLength = upperByte * 256 + lowerByte;
                                            }	
                                            //	parse TLV - first index past 01, this tag length is going in
                                            byte[] tagStream = Common.subBytes(resData, index, clearingRecLength);
                                            Dictionary<string, Dictionary<string, string>> responseData = Common.processTLV(tagStream);
                                            Dictionary<string, string> responseDataUnencrypted = new Dictionary<string, string>();
                                            responseData.TryGetValue("unencrypted", out responseDataUnencrypted);

                                            cData.emv_clearingRecord = Common.encodeTags(responseDataUnencrypted);

                                            index += clearingRecLength;
                                        }
                                    }

                                    if (index < dataLength + 14)
                                    {
                                        // Same tail handling as the third contactless layout: TLV
                                        // up to 2 bytes before the end, and a DF30 inside FFEE01
                                        // other than "00" sets isCTLS to 2.
                                        byte[] tagStream = Common.subBytes(resData, index, resData.Length - 2 - index);
                                        Common.processTLVStream(tagStream, ref cData);

                                        Dictionary<string, string> tagDictionary = null;
                                        if (cData != null && cData.emv_unencryptedTags != null)
                                            tagDictionary = Common.processTLVUnencrypted(cData.emv_unencryptedTags);
                                        if (tagDictionary != null)
                                        {
                                            string stateData = "";
                                            tagDictionary.TryGetValue("FFEE01", out stateData);
                                            if (stateData != null)
                                            {
                                                Dictionary<string, string> stateTags = Common.processTLVUnencrypted(Common.getByteArray(stateData));
                                                if (stateTags != null)
                                                {
                                                    stateTags.TryGetValue("DF30", out stateData);
                                                    if (stateData != null)
                                                    {
                                                        if (!stateData.Equals("00"))
                                                        {
                                                            cData.isCTLS = 2;
                                                        }
                                                    }
                                                }
                                            }
                                        }                                        
                                    }
                                }
                            }
                            else
                            {
                                // Error statuses are rebased to 0x0D00 instead of 0x0C00: status
                                // 0x08 gives 0x0D08. The status and length are re-read from the
                                // same bytes as before.
                                responseByte = resData[11];
                                dataLength = resData[12] * 256 + resData[13];
                                index = 14;

                                rc = (RETURN_CODE)(0x0D00 + responseByte);
                                if (responseByte == 0x00) rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

                                // A payload of at least 4 bytes gives the error code, SW1, SW2 and
                                // RF state in that order. Tags follow only when more than 4 bytes
                                // are present, and they take dataLength - 4 bytes.
                                if (dataLength > 3)
                                {
                                    cData.msr_errorCode = resData[index++];
                                    cData.SW1 = resData[index++];
                                    cData.SW2 = resData[index++];
                                    cData.emv_rfStateCode = resData[index++];
                                }

                                if (dataLength > 4)
                                {
                                    //  tags
                                    byte[] tagStream = Common.subBytes(resData, index, dataLength - 4);
                                    Common.processTLVStream(tagStream, ref cData);

                                    Dictionary<string, string> tagDictionary = null;
                                    if (cData != null && cData.emv_unencryptedTags != null)
                                        tagDictionary = Common.processTLVUnencrypted(cData.emv_unencryptedTags);
                                    if (tagDictionary != null)
                                    {
                                        string stateData = "";
                                        tagDictionary.TryGetValue("FFEE01", out stateData);
                                        if (stateData != null)
                                        {
                                            Dictionary<string, string> stateTags = Common.processTLVUnencrypted(Common.getByteArray(stateData));
                                            if (stateTags != null)
                                            {
                                                stateTags.TryGetValue("DF30", out stateData);
                                                if (stateData != null)
                                                {
                                                    if (!stateData.Equals("00"))
                                                    {
                                                        cData.isCTLS = 2;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                    }
                }

                // Shared ending for swipe frames, frames from EMV senders not handled above, and
                // frames with neither flag set. rc may still hold a value set by the ViVO branch.
                IDT_Device.resetSDKStatus();

                if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_EMV_HID, DEVICE_INTERFACE_Types.kDeviceConnectionTypeAudioJack).isAlternate)
                    checkTTK(ref cData);

                // Repeats the DFEE23 and DFEE26 handling from the EMV branch on whatever tags this
                // frame produced, including tags checkTTK just rebuilt.
                if (cData != null && cData.emv_unencryptedTags != null && cData.emv_unencryptedTags.Length != 0)
                {
                    Dictionary<string, string> tagDictionary = Common.processTLVUnencrypted(cData.emv_unencryptedTags);
                    if (tagDictionary != null)
                    {
                        // Attribute is passed in the 1st byte of tag DFEE26 during the IDL flow.
                        // There are two sub-flows in the IDL flow.
                        // Flow 1
                        // Single signed data (Track data & EMV data).
                        // In this case the attribute is returned in byte[6]
                        // Flow 2
                        // Dual signed data (Response data & EMV data).
                        // In this case the attribute is returned in DFEE26

                        //  Parsing of MSR tags per Smart card
                        string msrData = "";
                        tagDictionary.TryGetValue("DFEE23", out msrData);
                        if (msrData != null && msrData.Length > 6)
                        {
                            byte[] msrDataBytes = Common.getByteArray(msrData);
                            // Same stripping as before: the 3 leading and 3 trailing bytes of
                            // DFEE23 are removed before enhanced MSR parsing.
                            byte[] encryptedMSR = new byte[msrDataBytes.Length - 6];
                            Array.Copy(msrDataBytes, 3, encryptedMSR, 0, encryptedMSR.Length);
                            Common.parserEnhancedEncryptionMSRFormat(cData, encryptedMSR);
                        }

                        Debug.WriteLine("DFEE26 2");
                        string attribData = "";
                        tagDictionary.TryGetValue("DFEE26", out attribData);

                        if (attribData != null && attribData.Length > 0)
                        {
                            byte[] attribValue = Common.getByteArray(attribData);
                            // Without a DFEE26 tag, setTransactionAttributes runs with whatever
                            // attributeByte still holds from earlier calls.
                            attributeByte = attribValue[0];
                        }

                        //  first byte sets the bit masks for attributes
                        IDTTransactionData.setTransactionAttributes(attributeByte, ref cData);
                    }
                }

                IDT_Device.sendCallback(DeviceState.kDeviceStateIdle, null, cData, null, rc);
                // Both flow flags are cleared only after the callback, so the listener still sees
                // them set while it handles the data.
                IDT_Device.cardSwiped = false;
                IDT_Device.emvEvent = false;
            }
        }//  end of processReceivedData

        // retrieves the core EMV tags from the device and rebuilds the tag set of the transaction
        private static void checkTTK(ref IDTTransactionData cData)
        {
            // Re-reads a fixed tag list from the device and replaces cData's tag arrays with what
            // comes back. For an EMV card result it then rebuilds the unencrypted tags in a fixed
            // order, with empty values or fixed values for tags that are missing. A null cData is
            // left untouched.
            if (cData == null) return;

            IDTTransactionData retrieveData = null;
            byte[] retrieveRequest = Common.getByteArray("DFEE1A4257DF4ADF4C849F395F349F279F029F039F349F359F1E9F539F099F41DF4D9F269F10829F369F37959A9C9F339F15DF4F9F075F255F24DF4BDFEE23DFEE25DFEE265A");
            // If the device returns nothing, the tag arrays from the frame are kept as they were.
            IDT_Device.sharedController.emv_retrieveTransactionResult(retrieveRequest, ref retrieveData);

            //	put ARQC and core tags into resulted transaction data
            if (retrieveData != null && retrieveData.emv_unencryptedTags != null)
            {
                cData.emv_unencryptedTags = new byte[retrieveData.emv_unencryptedTags.Length];
                Array.Copy(retrieveData.emv_unencryptedTags, cData.emv_unencryptedTags, cData.emv_unencryptedTags.Length);
            }
            if (retrieveData != null && retrieveData.emv_encryptedTags != null)
            {
                cData.emv_encryptedTags = new byte[retrieveData.emv_encryptedTags.Length];
                Array.Copy(retrieveData.emv_encryptedTags, cData.emv_encryptedTags, cData.emv_encryptedTags.Length);
            }

            // MSR data keeps the retrieved tags unchanged; only EMV card results are rebuilt.
            if (cData.Event == EVENT_TRANSACTION_DATA_Types.MSR_DATA)
            {
                //	done for bulk of the V3 and V8 KPP devices
            }
            else if (cData.Event == EVENT_TRANSACTION_DATA_Types.EMV_CARD_DATA_RESULT)	//	for IDL flow add the missing TVR, 9F06 for some cards
            {
                bool hasNULL9F39 = false;
                Dictionary<string, string> encTagDictionary = new Dictionary<string, string>();
                Dictionary<string, string> unencTagDictionary = new Dictionary<string, string>();
                Dictionary<string, string> combinedTagDictionary = new Dictionary<string, string>();

                if(cData.emv_unencryptedTags != null)
                {
                    unencTagDictionary = Common.processTLVUnencrypted(cData.emv_unencryptedTags);
                }
                if(cData.emv_encryptedTags != null)
                {
                    encTagDictionary = Common.processTLVUnencrypted(cData.emv_encryptedTags);
                }

                string tagData = "";
                //	for IDL flow with M250
                Debug.WriteLine("DFEE26 3");
                // A non-empty DFEE26 replaces the shared attributeByte with its first byte, and
                // attributes are applied whether or not it was found.
                unencTagDictionary.TryGetValue("DFEE26", out tagData);
                if (tagData != null && tagData.Length > 0)
                {
                    byte[] attribValue = Common.getByteArray(tagData);
                    attributeByte = attribValue[0];
                }
                IDTTransactionData.setTransactionAttributes(attributeByte, ref cData);

                // For an MSR success only DF4A, DF4C and DF4B are kept, and the first two only
                // when they are non-empty. Every key is added at most once, because Dictionary.Add
                // throws on a repeated key.
                if (cData.emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_MSR_SUCCESS)
                {
                    
                    if (unencTagDictionary.TryGetValue("DF4A", out tagData))
                    {
                        if (tagData != null && tagData.Length > 0)
                            combinedTagDictionary.Add("DF4A", tagData);
                    }
                    if (unencTagDictionary.TryGetValue("DF4C", out tagData))
                    {
                        //V8 writes a lot of c00c00c00c
                        if (tagData != null && tagData.Length > 0)
                            combinedTagDictionary.Add("DF4C", tagData);
                    }

                    if (unencTagDictionary.TryGetValue("DF4B", out tagData))
                        combinedTagDictionary.Add("DF4B", tagData);
                }
                else
                {
                    // Tag 57 is taken from the encrypted tags and every other tag from the
                    // unencrypted ones. A missing tag still gets an entry with an empty value. The
                    // order of the Add calls is the order passed to Common.encodeTagsNoSort.
                    if (encTagDictionary.TryGetValue("57", out tagData))
                        combinedTagDictionary.Add("57", tagData);
                    else
                        combinedTagDictionary.Add("57", "");

                    if (unencTagDictionary.TryGetValue("DF4A", out tagData))
                        combinedTagDictionary.Add("DF4A", tagData);
                    else
                        combinedTagDictionary.Add("DF4A", "");

                    if (unencTagDictionary.TryGetValue("DF4C", out tagData))
                    {
                        // A DF4C value containing "cccc" is re-encoded one character at a time.
                        // Each 'c' becomes "2a" and any other character c becomes "3" followed by
                        // c. For example, "12cc" becomes "31322a2a". Only lowercase 'c' is
                        // matched.
                        if (tagData.Contains("cccc"))
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (char c in tagData)
                            {
                                if (c == 'c')
                                {
                                    sb.Append("2a");
                                }
                                else
                                {
                                    sb.Append("3");
                                    sb.Append(c);
                                }
                            }
                            combinedTagDictionary.Add("DF4C", sb.ToString());
                        }
                        else
                        {
                            combinedTagDictionary.Add("DF4C", tagData);
                        }
                    }
                    else
                        combinedTagDictionary.Add("DF4C", "");

                    if (unencTagDictionary.TryGetValue("84", out tagData))
                        combinedTagDictionary.Add("84", tagData);
                    else
                        combinedTagDictionary.Add("84", "");

                    if (unencTagDictionary.TryGetValue("9F39", out tagData))
                    {
                        // A 9F39 value starting with "0" becomes "0510". Any other value becomes
                        // "9010" and also makes DF4B be added below. A missing 9F39 is added as
                        // "9010" only for fallback results.
                        if (tagData.StartsWith("0"))
                        {
                            combinedTagDictionary.Add("9F39", "0510");
                        }
                        else
                        {
                            combinedTagDictionary.Add("9F39", "9010");
                            hasNULL9F39 = true;
                        }
                    }
                    else
                    {
                        if (cData.emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_FALLBACK)
                            combinedTagDictionary.Add("9F39", "9010");
                    }

                    if (unencTagDictionary.TryGetValue("5F34", out tagData))
                        combinedTagDictionary.Add("5F34", tagData);
                    else
                        combinedTagDictionary.Add("5F34", "");

                    if (unencTagDictionary.TryGetValue("9F27", out tagData))
                        combinedTagDictionary.Add("9F27", tagData);
                    else
                        combinedTagDictionary.Add("9F27", "");

                    if (unencTagDictionary.TryGetValue("9F02", out tagData))
                        combinedTagDictionary.Add("9F02", tagData);
                    else
                        combinedTagDictionary.Add("9F02", "");

                    if (unencTagDictionary.TryGetValue("9F03", out tagData))
                        combinedTagDictionary.Add("9F03", tagData);
                    else
                        combinedTagDictionary.Add("9F03", "");

                    if (unencTagDictionary.TryGetValue("9F34", out tagData))
                        combinedTagDictionary.Add("9F34", tagData);
                    else
                        combinedTagDictionary.Add("9F34", "");

                    if (unencTagDictionary.TryGetValue("9F35", out tagData))
                        combinedTagDictionary.Add("9F35", tagData);
                    else
                        combinedTagDictionary.Add("9F35", "");

                    if (unencTagDictionary.TryGetValue("9F1E", out tagData))
                        combinedTagDictionary.Add("9F1E", tagData);
                    else
                        combinedTagDictionary.Add("9F1E", "");

                    // 9F53, DF4D and 9F15 always get the fixed values written here, whatever the
                    // device returned.
                    combinedTagDictionary.Add("9F53", "52");

                    if (unencTagDictionary.TryGetValue("9F09", out tagData))
                        combinedTagDictionary.Add("9F09", tagData);
                    else
                        combinedTagDictionary.Add("9F09", "");

                    if (unencTagDictionary.TryGetValue("9F41", out tagData))
                        combinedTagDictionary.Add("9F41", tagData);
                    else
                        combinedTagDictionary.Add("9F41", "");

                    combinedTagDictionary.Add("DF4D", "0500005000");

                    if (unencTagDictionary.TryGetValue("9F26", out tagData))
                        combinedTagDictionary.Add("9F26", tagData);
                    else
                        combinedTagDictionary.Add("9F26", "");

                    if (unencTagDictionary.TryGetValue("9F10", out tagData))
                        combinedTagDictionary.Add("9F10", tagData);
                    else
                        combinedTagDictionary.Add("9F10", "");

                    if (unencTagDictionary.TryGetValue("82", out tagData))
                        combinedTagDictionary.Add("82", tagData);
                    else
                        combinedTagDictionary.Add("82", "");

                    if (unencTagDictionary.TryGetValue("9F36", out tagData))
                        combinedTagDictionary.Add("9F36", tagData);
                    else
                        combinedTagDictionary.Add("9F36", "");

                    if (unencTagDictionary.TryGetValue("9F37", out tagData))
                        combinedTagDictionary.Add("9F37", tagData);
                    else
                        combinedTagDictionary.Add("9F37", "");

                    if (unencTagDictionary.TryGetValue("95", out tagData))
                        combinedTagDictionary.Add("95", tagData);
                    else
                        combinedTagDictionary.Add("95", "");

                    if (unencTagDictionary.TryGetValue("9A", out tagData))
                        combinedTagDictionary.Add("9A", tagData);
                    else
                        combinedTagDictionary.Add("9A", "");

                    if (unencTagDictionary.TryGetValue("9C", out tagData))
                        combinedTagDictionary.Add("9C", tagData);
                    else
                        combinedTagDictionary.Add("9C", "");

                    if (unencTagDictionary.TryGetValue("9F33", out tagData))
                        combinedTagDictionary.Add("9F33", tagData);
                    else
                        combinedTagDictionary.Add("9F33", "");

                    combinedTagDictionary.Add("9F15", "0000");

                    if (unencTagDictionary.TryGetValue("DF21", out tagData))
                        combinedTagDictionary.Add("DF21", tagData);
                    else
                        combinedTagDictionary.Add("DF21", "");

                    // DF4F is added only when present, or as "03" for fallback. Unlike most tags
                    // it gets no empty entry otherwise.
                    if (unencTagDictionary.TryGetValue("DF4F", out tagData))
                        combinedTagDictionary.Add("DF4F", tagData);
                    else if (cData.emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_FALLBACK)
                        combinedTagDictionary.Add("DF4F", "03");

                    if (unencTagDictionary.TryGetValue("9F07", out tagData))
                        combinedTagDictionary.Add("9F07", tagData);
                    else
                        combinedTagDictionary.Add("9F07", "");

                    if (unencTagDictionary.TryGetValue("5F25", out tagData))
                        combinedTagDictionary.Add("5F25", tagData);
                    else
                        combinedTagDictionary.Add("5F25", "");

                    if (unencTagDictionary.TryGetValue("5F24", out tagData))
                        combinedTagDictionary.Add("5F24", tagData);
                    else
                        combinedTagDictionary.Add("5F24", "");

                    // DF4B is added only after a 9F39 that didn't start with "0", or for fallback
                    // or MSR success results.
                    if (hasNULL9F39 || cData.emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_FALLBACK || cData.emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_MSR_SUCCESS)
                    {
                        if (unencTagDictionary.TryGetValue("DF4B", out tagData))
                            combinedTagDictionary.Add("DF4B", tagData);
                        else
                            combinedTagDictionary.Add("DF4B", "");
                    }
                }

                // Every rebuilt EMV result is marked as contact with a chip card and AES capture.
                // The encrypted tags are dropped, so the rebuilt set in emv_unencryptedTags is the
                // only tag data left.
                cData.isCTLS = 2;
                cData.iccPresent = 1;
                cData.captureEncryptType = IDTechSDK.CAPTURE_ENCRYPT_TYPE.AES;
                cData.emv_encryptedTags = null;
                cData.emv_unencryptedTags = Common.encodeTagsNoSort(combinedTagDictionary);
            }
        }//	end of checkTTK
    }
}
