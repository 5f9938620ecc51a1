/*
 * Static wrappers that send commands to a card reader through IDTechComm.sendCommand and turn each
 * reply into a RETURN_CODE plus any decoded output. Two reply shapes recur: short replies whose
 * first byte is ACK or NAK, where a NAK carries a two-byte big-endian code, and framed replies
 * where byte 11 is a status, bytes 9 and 11 feed Common.getIDGError, and bytes 12–13 give a
 * big-endian payload length with the payload from byte 14. device_updateFirmware stores the image
 * in the static firmwareFile and starts updateFirmware on a background task, which reports
 * progress only through IDT_Device.sendFirmwareUpdateCallback. device_startRKI alternates device
 * commands with web requests, reading each raw device reply from IDTechComm._lastResponse. Several
 * methods also set shared IDT_Device flags such as firmwareUpdate, emvEvent, _ledStatus and
 * isCheckDataKeyExist, or pause the Profile listener while they change comm settings.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;

using IDTechSDK;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Augusta_KB_device
{
    public class IDTech_device
    {
        /// <summary>
        /// Native function bound by P/Invoke to DecryptDLL.dll; the DLL is loaded when this is
        /// first called, so it must be found on the process search path at that point.
        /// </summary>
        [DllImport("DecryptDLL.dll")]
        public static extern Byte GetCheckValue_Sha2(byte[] checkValueData, string m_sInitalMacKey, string m_sKSNData, byte[] m_sInputData);
        
        /// <summary>
        /// Reads one value from JSON text without a parser. Splitting on double quotes puts each
        /// quoted key or value in its own piece, with the separators between them. After the first
        /// piece that starts with tag (case-insensitive, prefix only), the next piece that does not
        /// begin with a colon, comma or space is returned. Example: {"Result":"OK"} splits into {,
        /// Result, :, OK, } and "Result" yields "OK". Null or empty input and no match all give
        /// null.
        /// </summary>
        private static string getJsonValue(string json, string tag)
        {
            if (json == null || json.Length == 0)
                return null;

            if (tag == null || tag.Length == 0)
                return null;

            String[] splitString = json.Split(new char[]{'\"'});
            Boolean found = false;
            foreach(String split in splitString)
            {
                if (found)
                {
                    // Separator pieces such as ":" or "," sit between a key and its value and are
                    // skipped here. Because the key test is a prefix match, a search for "Command"
                    // would also stop at a key like "Command4" if that key came first.
                    if (!split.StartsWith(":") && !split.StartsWith(",") && !split.StartsWith(" "))
                        return split;
                }
                else if (!found && split.ToUpper().StartsWith(tag.ToUpper()))
                {
                    found = true;
                }
            }

            return null;
        }

        /// <summary>
        /// UTF-8 encodes the text, hashes it with SHA-256 and returns 64 lowercase hex characters,
        /// two per byte through the {0:x2} format. For example, a hash byte 0x0A becomes "0a". A
        /// null text makes Encoding.GetBytes throw ArgumentNullException.
        /// </summary>
        public static string getHashSha256(string text)
        {
            string hash = "";

            byte[] message = Encoding.UTF8.GetBytes(text);

            SHA256Managed sha256 = new SHA256Managed();
            byte[] hashValue = sha256.ComputeHash(message);
            hash = string.Empty;
            foreach (byte x in hashValue)
            {
                hash += string.Format("{0:x2}", x);
            }
            return hash;
        }

        public static string DLL_Version()
        {
            string Name = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string Version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return String.Format("{0}, Version {1}\r\n", Name, Version);
        }

        /// <summary>
        /// Hex text placed in front of every block and submit command that updateFirmware builds.
        /// It is static, so every update in the process shares it.
        /// </summary>
        static string deviceType = "";
        /// <summary>
        /// Holds a private copy of the image. device_updateFirmware writes it before starting the
        /// background task, and updateFirmware reads it; starting a second update while one runs
        /// replaces it under the running task.
        /// </summary>
        static byte[] firmwareFile = null;

        /// <summary>
        /// Uses a 1500 ms timeout. After a successful send it waits 2000 ms and then calls
        /// device_getFirmwareVersion, so the version string comes from that second query.
        /// </summary>
        public static RETURN_CODE device_getBootloaderVersion(ref string version)
        {
            bool lrc = false;
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, lrc, 1500);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            Common.pause(2000);

            return device_getFirmwareVersion(ref version);
        }

        /// <summary>
        /// Sends the hex command "5222" with LRC on and a 1500 ms timeout. In a reply longer than
        /// one byte, everything after the first byte becomes version.
        /// </summary>
        public static RETURN_CODE device_getFirmwareVersion(ref string version)
        {
            bool lrc = false;
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            command = Common.getByteArray("5222");
            lrc = true;

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, lrc, 1500);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            // In any reply longer than one byte, the text after the ACK byte is the ASCII version.
            if (response.Length > 1)
            {
                version = Encoding.ASCII.GetString(response, 1, response.Length - 1);
            }
            else
            {
                // Reached only for a one-byte reply. Because Length < 2 holds here, even a lone
                // ACK returns NULL_DATA_ERROR and leaves version unchanged.
                if (response[0] != IDTechComm.ACK || response.Length < 2)
                {
                    return RETURN_CODE.NULL_DATA_ERROR;
                }
            }
  
            return result;
        }

        /// <summary>
        /// Uses the framed-reply check shared by many methods below. A reply of exactly one zero
        /// byte counts as a timeout. Otherwise a nonzero status at byte 11 is mapped through
        /// getIDGError with byte 9, and in every other case the sendCommand result is returned as
        /// is.
        /// </summary>
        public static RETURN_CODE device_enablePassThrough(Boolean enablePassThrough)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.TIMEOUT_ERROR;
            else if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

   
            return result;
        }

        /// <summary>
        /// Checks index (1 to 6) and a non-empty merchantID before anything is sent; either failure
        /// returns INVALID_PARAM_ERROR. The reply is then checked with the same framed status test
        /// as device_enablePassThrough.
        /// </summary>
        public static RETURN_CODE device_setMerchantRecord(int index, Boolean enabled, string merchantID, string merchantURL)
        {
            if (index < 1 || index > 6)
                return RETURN_CODE.INVALID_PARAM_ERROR;

            if (merchantID == null || merchantID.Length == 0)
                return RETURN_CODE.INVALID_PARAM_ERROR;

            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.TIMEOUT_ERROR;
            else if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

   
            return result;
        }

        /// <summary>
        /// The record length is a single byte at 13, and the record starts at byte 14. Example:
        /// response[13] = 0x20 needs at least 46 bytes in the reply and copies bytes 14–45 into a
        /// new 32-byte record.
        /// </summary>
        public static RETURN_CODE device_getMerchantRecord(int index, ref Byte[] record)
        {
            if (index < 1 || index > 6)
                return RETURN_CODE.INVALID_PARAM_ERROR;

            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.TIMEOUT_ERROR;
            else if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            // Both length tests run before the copy, so a short or truncated reply returns
            // NULL_DATA_ERROR and record is left unchanged.
            if (response.Length < 14 || response.Length < 14 + response[13])
                return RETURN_CODE.NULL_DATA_ERROR;

            record = new byte[response[13]];
            Array.Copy(response, 14, record, 0, record.Length);
   
            return result;
        }

        /// <summary>
        /// Reads one set of transaction results into results. The payload is decoded in one of two
        /// layouts, and Event is set to TRANSACTION_DATA_EVENT_DATA only once decoding reaches the
        /// end. Every early return leaves results partly filled or untouched.
        /// </summary>
        public static RETURN_CODE device_getTransactionResults(ref IDTTransactionData results)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE lastResult = IDTechComm.sendCommand(command, ref response, true);
            // A first reply with status 0x0c triggers a follow-up grsiP2Command(0x03, 0x40). That
            // second reply replaces response, and all checks below apply to it.
            if (lastResult == RETURN_CODE.SUCCESS && response[11] == 0x0c)
            {
                command = Common.grsiP2Command(0x03, 0x40);
                lastResult = IDTechComm.sendCommand(command, ref response, true);
            }

            // Status 0x23 is accepted along with 0x00. A zero payload length returns NO_DATA_ERROR
            // before any decoding.
            if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.TIMEOUT_ERROR;
            else if (response[11] != 0x00 && response[11] != 0x23)
                return Common.getIDGError(response[9], response[11]);
            else if (response[12] == 0x00 && response[13] == 0x00)
                return RETURN_CODE.NO_DATA_ERROR;

            // The payload length is big-endian in bytes 12–13. Example: 0x01, 0x2C gives 300, so
            // the reply must hold at least 314 bytes.
            int dataLength = response[12] * 256 + response[13];
            if (response.Length < 14 + dataLength)
                return RETURN_CODE.NULL_DATA_ERROR;

            // A first payload byte of zero, or a nonzero byte followed by 'B', selects the track
            // layout. Any other first byte is treated as a transaction-attributes byte followed by
            // TLV data.
            if (response[14] == 0x00 || (response[14] > 0x00 && response.Length > 15 && response[15] == 'B'))
            {
                byte[] stream = new byte[dataLength];
                Array.Copy(response, 14, stream, 0, stream.Length);

                int index = 0;

                // The track layout is: a track 1 length byte, the track 1 bytes, a track 2 length
                // byte, the track 2 bytes, one skipped byte, the TLV data, and two trailing bytes.
                // Each track byte becomes one char of the string.
                int length = stream[index++];
                results.msr_track1Length = length;

                // This requires room for the track 2 length byte after track 1. For example, with
                // track 1 length 20 at index 1, the stream must be longer than 21 bytes.
                if (index + length >= stream.Length)
                    return RETURN_CODE.NULL_DATA_ERROR;

                if (length > 0)
                {
                    char[] track1 = new char[length];
                    Array.Copy(stream, index, track1, 0, track1.Length);
                    index += length;
                    results.msr_track1 = new String(track1);
                }

                length = stream[index++];
                results.msr_track2Length = length;

                // Reserves space for track 2 plus three more bytes: the skipped byte and the two
                // trailing bytes that are kept out of the TLV.
                if (index + length + 3 > stream.Length)
                    return RETURN_CODE.NULL_DATA_ERROR;

                if (length > 0)
                {
                    char[] track2 = new char[length];
                    Array.Copy(stream, index, track2, 0, track2.Length);
                    index += length;
                    results.msr_track2 = new String(track2);
                }

                // Skips the single byte between track 2 and the TLV data.
                index++;
   
                // pull out the TLV
                byte[] tagStream = new byte[stream.Length - index - 2];
                // The tagStream size leaves out the last two payload bytes, so they never reach
                // processTLVStream.
                Array.Copy(stream, index, tagStream, 0, tagStream.Length);

                Common.processTLVStream(tagStream, ref results);
            }
            else
            {
                // pull out the TLV
                byte[] tagStream = new byte[response[12] * 256 + response[13] - 1];
                // The TLV starts at byte 15 and is one byte shorter than the payload, because byte
                // 14 goes to setTransactionAttributes. The attributes are applied before the tags
                // are parsed.
                Array.Copy(response, 15, tagStream, 0, tagStream.Length);

                IDTTransactionData.setTransactionAttributes(response[14], ref results);
                Common.processTLVStream(tagStream, ref results);   
            }

            results.Event = EVENT_TRANSACTION_DATA_Types.TRANSACTION_DATA_EVENT_DATA;
  
            return RETURN_CODE.SUCCESS;
        }

        /// <summary>
        /// Once the device accepts the command, this updates burstMode on the shared comm object.
        /// Only when autoPoll is on and the flag actually changes is the Profile listener paused
        /// around the write. In every other case, mode 0x01 sets burstMode and any other value
        /// clears it. Example: burstMode on, autoPoll on and mode 0x02 match neither paused branch,
        /// so burstMode is cleared without pausing.
        /// </summary>
        public static RETURN_CODE device_setBurstMode(byte mode)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.TIMEOUT_ERROR;
            else if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            // getComm may return null for the current device and connection type. In that case the
            // device has already been told the new mode, but no local flag changes.
            IDTechComm _comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());

            if (_comm != null)
            {
                if (_comm.burstMode && _comm.autoPoll && mode == 0x00)
                {
                    Profile.pauseListen();
                    _comm.burstMode = false;
                    Profile.resumeListen();

                    return result;
                }
                else if (!_comm.burstMode && _comm.autoPoll && mode == 0x01)
                {
                    Profile.pauseListen();
                    _comm.burstMode = true;
                    Profile.resumeListen();

                    return result;
                }

                if (mode == 0x01)
                    _comm.burstMode = true;
                else
                    _comm.burstMode = false;
            }
   
            return result;
        }

        /// <summary>
        /// Uses the inverse mapping of setBurstMode: mode 0x00 turns autoPoll on, and any other
        /// value turns it off. The listener is paused only when burstMode is on and autoPoll
        /// actually changes. Example: burstMode on, autoPoll on and mode 0x01 pauses, clears
        /// autoPoll and resumes.
        /// </summary>
        public static RETURN_CODE device_setPollMode(byte mode)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.TIMEOUT_ERROR;
            else if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            IDTechComm _comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());

            if (_comm != null)
            {
                if (_comm.burstMode && _comm.autoPoll && mode == 0x01)
                {
                    Profile.pauseListen();
                    _comm.autoPoll = false;
                    Profile.resumeListen();

                    return result;
                }
                else if (_comm.burstMode && !_comm.autoPoll && mode == 0x00)
                {
                    Profile.pauseListen();
                    _comm.autoPoll = true;
                    Profile.resumeListen();

                    return result;
                }

                if (mode == 0x00)
                    _comm.autoPoll = true;
                else
                    _comm.autoPoll = false;
            }
   
            return result;
        }

        /// <summary>
        /// The timeout grows with the beep time: time 5 gives 5 × 100 + 1000 = 1500 ms.
        /// </summary>
        public static RETURN_CODE device_sendBeep(int time)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, time * 100 + 1000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            // This is the short-reply decode used by many methods. A non-ACK reply of 3 or 6 bytes
            // that starts with NAK gives a code built big-endian from bytes 1–2, so NAK 0x01 0x02
            // becomes 0x0102. A 2-byte NAK offsets NO_BUFFER_ERROR_EMV by byte 1. Anything else
            // gives NULL_DATA_ERROR.
            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else if (response.Length == 2 && response[0] == IDTechComm.NAK)
                    return RETURN_CODE.NO_BUFFER_ERROR_EMV + response[1];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            return result;
        }

        /// <summary>
        /// A successful reply must start with ACK and carry at least one more byte. Those remaining
        /// bytes are decoded as ASCII into response; for example, ACK 'V' '1' yields "V1".
        /// </summary>
        public static RETURN_CODE device_getVersion(Byte version, ref string response)
        {
            byte[] data = new Byte[1];
            byte[] command = new Byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref data, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (data[0] != IDTechComm.ACK || data.Length < 2)
            {
                if ((data.Length == 3 || data.Length == 6) && data[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(data[1] << 8) + data[2];
                else if (data.Length == 2 && data[0] == IDTechComm.NAK)
                    return RETURN_CODE.NO_BUFFER_ERROR_EMV + data[1];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            byte[] temp = new Byte[data.Length - 1];
            for (int i = 0; i < data.Length - 1; i++)
                temp[i] = data[i + 1];

            response = Encoding.ASCII.GetString(temp);

            return result;
        }

        /// <summary>
        /// UID must be non-null and exactly 16 characters, and keyType must be between 0 and 2;
        /// otherwise INVALID_PARAM_ERROR is returned before any send. Only the send outcome is
        /// returned.
        /// </summary>
        public static RETURN_CODE device_setUID(string UID, int keyType, ref SpectrumInfo info)
        {
            if (UID.Length != 16)
                return RETURN_CODE.INVALID_PARAM_ERROR;

            if (keyType < 0 || keyType > 2)
                return RETURN_CODE.INVALID_PARAM_ERROR;

            byte[] response = new Byte[1];
            byte[] command = new Byte[1];
            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            return result;
        }

        /// <summary>
        /// Runs on a background task and reports through IDT_Device.sendFirmwareUpdateCallback.
        /// returnedBlock holds the current block number and the total block count.
        /// IDT_Device.firmwareUpdate is set for the whole run and cleared on each exit path after a
        /// callback.
        /// </summary>
        static void updateFirmware()
        {
            IDT_Device.firmwareUpdate = true;

            byte[] response = new byte[1];
            byte[] command = new byte[1];
   
            // The first 256 bytes of the image are not sent as blocks. The rest is split into
            // 4096-byte blocks plus one shorter final block. Example: 256 + 10000 bytes gives
            // totalBlocks 2 and left 1808, so the reported total is 3. Only the low byte of the
            // count is reported.
            Int32 totalBlocks = (firmwareFile.Length - 256) / 4096;
            byte[] returnedBlock = { 0x00, (byte)(totalBlocks & 0xff) };
            Int32 left = (firmwareFile.Length - 256) % 4096;
            if (left > 0)
                returnedBlock[1]++;
   
            Byte[] block = new Byte[256];

            // A failure of this first exchange sends one callback with the error, and no blocks
            // are sent.
            RETURN_CODE rc = IDTechComm.sendCommand(command, ref response, true);
            if (rc != RETURN_CODE.SUCCESS)
            {
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, rc);
                IDT_Device.firmwareUpdate = false;
            }
            else if (response[0] != IDTechComm.ACK || response.Length < 2)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    rc = (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    rc = RETURN_CODE.NULL_DATA_ERROR;

                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, rc);
                IDT_Device.firmwareUpdate = false;
            }
            else
            {
                // This callback marks the start as accepted, with returnedBlock[0] still 0.
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, RETURN_CODE.FIRMWARE_UPDATE_PACKET_SUCCEED);

                int blockIndex = 0;
                block = new Byte[4096];

                while (blockIndex < totalBlocks)
                {
                    // The offset is taken before blockIndex is incremented, so block 1 covers
                    // image bytes 256–4351, block 2 covers 4352–8447, and so on.
                    Array.Copy(firmwareFile, 256 + blockIndex * 4096, block, 0, 4096);
                    blockIndex++;

                    // Block numbers on the wire and in callbacks start at 1.
                    returnedBlock[0] = (byte)(blockIndex);
         
                    // The block number goes into the hex command as two uppercase hex digits, and
                    // the block itself is appended as hex text before getByteArray turns the whole
                    // string into bytes.
                    command = Common.getByteArray(deviceType + "46810410" + blockIndex.ToString("X2") + "000010" + Common.getHexStringFromBytes(block));

                    // A timeout is retried up to three times, for four sends in total. Any other
                    // error is not retried.
                    rc = IDTechComm.sendCommand(command, ref response, true);
                    if (rc == RETURN_CODE.TIMEOUT_ERROR)
                        rc = IDTechComm.sendCommand(command, ref response, true);
                    if (rc == RETURN_CODE.TIMEOUT_ERROR)
                        rc = IDTechComm.sendCommand(command, ref response, true);
                    if (rc == RETURN_CODE.TIMEOUT_ERROR)
                        rc = IDTechComm.sendCommand(command, ref response, true);

                    // The first failed block ends the update. The callback carries the block
                    // number that failed.
                    if (rc != RETURN_CODE.SUCCESS)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, rc);
                        IDT_Device.firmwareUpdate = false;
                        return;
                    }

                    // A reply that is not ACK with data is decoded with the usual short NAK rules.
                    // Any other shape becomes NULL_DATA_ERROR.
                    if (response[0] != IDTechComm.ACK || response.Length < 2)
                    {
                        if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                            rc = (RETURN_CODE)(response[1] << 8) + response[2];
                        else
                            rc = RETURN_CODE.NULL_DATA_ERROR;

                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, rc);
                        IDT_Device.firmwareUpdate = false;
                        return;
                    }

                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, RETURN_CODE.FIRMWARE_UPDATE_PACKET_SUCCEED);
                }

                // The final partial block is sent the same way as full blocks. Its numbering
                // continues from the last full block.
                if (left > 0)
                {       
                    block = new Byte[left];
                    Array.Copy(firmwareFile, 256 + blockIndex * 4096, block, 0, left);
                    blockIndex++;

                    returnedBlock[0] = (byte)(blockIndex);

                    command = Common.getByteArray(deviceType + "46810410" + blockIndex.ToString("X2") + "000010" + Common.getHexStringFromBytes(block));
                    // The command was built from text with fixed length fields, so those fields
                    // are patched in place. Bytes 3–4 get left + 4 and bytes 7–8 get left, low
                    // byte first. Example: left 1808 writes 0x14 0x07 and 0x10 0x07.
                    command[3] = (byte)((left + 4) & 0x0FF);
                    command[4] = (byte)(((left + 4) >> 8) & 0x0FF);
                    command[7] = (byte)(left & 0x0FF);
                    command[8] = (byte)((left >> 8) & 0x0FF);

                    rc = IDTechComm.sendCommand(command, ref response, true);
                    if (rc == RETURN_CODE.TIMEOUT_ERROR)
                        rc = IDTechComm.sendCommand(command, ref response, true);
                    if (rc == RETURN_CODE.TIMEOUT_ERROR)
                        rc = IDTechComm.sendCommand(command, ref response, true);
                    if (rc == RETURN_CODE.TIMEOUT_ERROR)
                        rc = IDTechComm.sendCommand(command, ref response, true);

                    if (rc != RETURN_CODE.SUCCESS)
                    {
                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, rc);
                        IDT_Device.firmwareUpdate = false;
                        return;
                    }

                    if (response[0] != IDTechComm.ACK || response.Length < 2)
                    {
                        if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                            rc = (RETURN_CODE)(response[1] << 8) + response[2];
                        else
                            rc = RETURN_CODE.NULL_DATA_ERROR;

                        IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, rc);
                        IDT_Device.firmwareUpdate = false;
                        return;
                    }

                    IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, RETURN_CODE.FIRMWARE_UPDATE_PACKET_SUCCEED);
                }

                // SUBMIT is reported before the submit command is sent, so listeners see it even
                // if the submit fails.
                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, RETURN_CODE.FIRMWARE_UPDATE_SUBMIT);

                command = Common.getByteArray(deviceType + "46820000");
                // The submit uses a 10000 ms timeout. rc is replaced only when the reply is not
                // ACK with data; otherwise the final callback carries the send result.
                rc = IDTechComm.sendCommand(command, ref response, true, 10000);
                if (response[0] != IDTechComm.ACK || response.Length < 2)
                {
                    if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                        rc = (RETURN_CODE)(response[1] << 8) + response[2];
                    else
                        rc = RETURN_CODE.NULL_DATA_ERROR;
                }

                IDT_Device.sendFirmwareUpdateCallback(IDT_DEVICE_Types.firmwareUpdateEvent, returnedBlock, rc);
                IDT_Device.firmwareUpdate = false;
            }
        }

        /// <summary>
        /// After the device accepts the first command, the image is copied into firmwareFile, so
        /// later changes to the caller's array do not reach the update. updateFirmware then starts
        /// on the default task scheduler. The method returns at once, and block progress and the
        /// final outcome arrive only through the firmware update callbacks.
        /// </summary>
        public static RETURN_CODE device_updateFirmware(byte[] firmwareData, string firmwareName, int encryptionType, byte[] keyBlob)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[0] != IDTechComm.ACK || response.Length < 2)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            firmwareFile = new Byte[firmwareData.Length];
            Array.Copy(firmwareData, firmwareFile, firmwareFile.Length);

            Task.Factory.StartNew(() => updateFirmware(), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);

            return result;
        }

        /// <summary>
        /// In an ACK reply, byte 4 is the KSN length and the KSN starts at byte 6. A length of 0
        /// gives an empty array. A nonzero length must fit in the reply and, for type 5, be at
        /// least 10 so that bytes 7–9 exist.
        /// </summary>
        public static RETURN_CODE device_getSpectrumProKSN(int type, ref Byte[] KSN)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[0] != IDTechComm.ACK || response.Length < 2)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            if (response.Length < 5 || (response[4] != 0 && (response.Length < 6 + response[4] || (type == 5 && response[4] < 10))))
                return RETURN_CODE.NULL_DATA_ERROR;

            KSN = new Byte[response[4]];
            if(KSN.Length != 0)
            {
                Array.Copy(response, 6, KSN, 0, KSN.Length);
         
                if (type == 5)
                {
                    // temp joins the low five bits of KSN[7] with KSN[8] and KSN[9] into one
                    // 21-bit value, high to low. The lines below write those bits back into the
                    // same places and keep the top three bits of KSN[7]. Example: 0xE3, 0x12, 0x34
                    // gives temp 0x031234.
                    int temp = KSN[9] | (KSN[8] << 8) | ((KSN[7] & 0x1F) << 16);

                    // Zero out the first 5 bits of byte 3
                    KSN[7] = (Byte)(0xE0 & KSN[7]);

                    // Replace just those first 5 bits (relabel them)
                    KSN[7] = (Byte)(KSN[7] | (Byte)(temp >> 16) & 0xFF);

                    // Copy the rest as normal
                    KSN[8] = (Byte)((temp >> 8) & 0xFF);
                    KSN[9] = (Byte)(temp & 0xFF);
                }
            }

            return result;
        }

        /// <summary>
        /// type is inserted as two hex digits, so type 5 gives "463E0300050000". A reply of at
        /// least 13 bytes supplies a 10-byte KSN from bytes 3–12, and type 5 gets the same bit
        /// handling as in device_getSpectrumProKSN.
        /// </summary>
        public static RETURN_CODE device_getMAC_KSN(int type, int slot, ref Byte[] KSN)
        {
            bool lrc = true;
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            command = Common.getByteArray("463E0300" + type.ToString("X2") + "0000");

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, lrc);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response.Length >= 13)
            {
                KSN = new Byte[10];
                Array.Copy(response, 3, KSN, 0, 10);
         
                if (type == 5)
                {
                    int temp = KSN[9] | (KSN[8] << 8) | ((KSN[7] & 0x1F) << 16);

                    // Zero out the first 5 bits of byte 3
                    KSN[7] = (Byte)(0xE0 & KSN[7]);

                    // Replace just those first 5 bits (relabel them)
                    KSN[7] = (Byte)(KSN[7] | (Byte)(temp >> 16) & 0xFF);

                    // Copy the rest as normal
                    KSN[8] = (Byte)((temp >> 8) & 0xFF);
                    KSN[9] = (Byte)(temp & 0xFF);
                }
            }
            else
                return RETURN_CODE.NULL_DATA_ERROR;

            return result;
        }

        /// <summary>
        /// Only the outcome of the send is returned; nothing is read from the reply.
        /// </summary>
        public static RETURN_CODE device_getDRS(ref Byte[] codeDRS)
        {
            bool lrc = true;
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, lrc);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            return result;
        }

        /// <summary>
        /// Uses a 3000 ms timeout and returns only the send outcome.
        /// </summary>
        public static RETURN_CODE device_selfCheck()
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 3000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            return result;
        }

        public static RETURN_CODE device_verifyBackdoorKey()
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            return result;
        }

        /// <summary>
        /// The 16-byte host nonce comes from the cryptographic random generator before anything is
        /// sent, so hostnonce is filled even when the device call fails. The device nonce is bytes
        /// 8–23 of an ACK reply that is at least 24 bytes long.
        /// </summary>
        public static RETURN_CODE device_getNonce(ref byte[] hostnonce, ref byte[] devicenonce)
        {
            hostnonce = new byte[16];
            RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider();
            rnd.GetBytes(hostnonce);

            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[0] != IDTechComm.ACK || response.Length < 2)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            if (response.Length < 24)
                return RETURN_CODE.NULL_DATA_ERROR;

            devicenonce = new byte[16];
            Array.Copy(response, 8, devicenonce, 0, 16);
   
            return result;
        }

        // Base address of the key-injection service; the environment variable IDT_RKI_URL overrides it.
        public static string rkiServiceURL = Environment.GetEnvironmentVariable("IDT_RKI_URL") ?? "https://rki.idtechproducts.com:8443/RKS_WebService/rest/rki/";

        /// <summary>
        /// Performs an HTTP GET through WebClient.DownloadString and returns the body. Network or
        /// HTTP failures surface as WebException, and device_startRKI does not catch them.
        /// </summary>
        static string postURL(string url)
        {
            string result = "";

            using (WebClient client = new WebClient())
                result = client.DownloadString(url);

            return result;
        }

        /// <summary>
        /// Runs a four-round key injection. The serial number and firmware version are sent as hex
        /// of the raw device replies. Each server answer is checked for a Result starting with
        /// FAIL; otherwise its Command, Command4 or Command5 hex text is sent to the device, and
        /// that device reply in hex goes into the next URL. SUCCESS is returned only when the step3
        /// answer is not a failure. URLs and answers are written to Debug output.
        /// </summary>
        public static RETURN_CODE device_startRKI()
        {
            string version = null;
            RETURN_CODE result;
            Byte[] response = null;

            result = IDT_Device.sharedController.config_getSerialNumber(ref version);
            if (result != RETURN_CODE.SUCCESS)
                return RETURN_CODE.RKI_ERROR_MSR_GET_DATA_FAIL;

            // The hex comes from IDTechComm._lastResponse, which holds the raw serial-number
            // reply, so no other command may run between these two lines.
            string serialNumber = Common.getHexStringFromBytes(IDTechComm._lastResponse);

            result = IDT_Device.sharedController.device_getFirmwareVersion(ref version);
            if (result != RETURN_CODE.SUCCESS)
                return RETURN_CODE.RKI_ERROR_FW_GET_DATA_FAIL;

            string firmwareVersion = Common.getHexStringFromBytes(IDTechComm._lastResponse);

            string firstURL = rkiServiceURL + "authorize/" + serialNumber + "/" + firmwareVersion;
            string firstResponse = postURL(firstURL);
            Debug.WriteLine(firstURL);
            Debug.WriteLine(firstResponse);
            string resultKey = getJsonValue(firstResponse, "Result");
            if (resultKey.ToUpper().StartsWith("FAIL"))
            {
                // The Error Code text is parsed as hex and cast straight to RETURN_CODE; for
                // example, "1A" becomes 26.
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(firstResponse, "Error Code"), 16);
            }

            // inRKI is set only around this call, so device_sendDataCommand applies its RKI reply
            // checks. It is cleared again before the result is examined, whether the call
            // succeeded or not.
            IDTechComm.inRKI = true;
            result = device_sendDataCommand(getJsonValue(firstResponse, "Command"), false, ref response);
            IDTechComm.inRKI = false;
            if (result != RETURN_CODE.SUCCESS)
                return result;

            // device_sendDataCommand does not fill response in RKI mode, so the device answer is
            // read from _lastResponse instead.
            string hostData1 = Common.getHexStringFromBytes(IDTechComm._lastResponse);

            string secondURL = rkiServiceURL + "step1/" + hostData1;
            string secondResponse = postURL(secondURL);
            Debug.WriteLine(secondURL);
            Debug.WriteLine(secondResponse);
            resultKey = getJsonValue(secondResponse, "Result");
            if (resultKey.ToUpper().StartsWith("FAIL"))
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(secondResponse, "Error Code"), 16);

            IDTechComm.inRKI = true;
            result = device_sendDataCommand(getJsonValue(secondResponse, "Command4"), false, ref response);
            IDTechComm.inRKI = false;
            if (result != RETURN_CODE.SUCCESS)
                return result;
   
   
            string deviceData1 = Common.getHexStringFromBytes(IDTechComm._lastResponse);

            string thirdURL = rkiServiceURL + "step2/" + serialNumber + "/" + deviceData1;
            string thirdResponse = postURL(thirdURL);
            Debug.WriteLine(thirdURL);
            Debug.WriteLine(thirdResponse);
            resultKey = getJsonValue(thirdResponse, "Result");
            if (resultKey.ToUpper().StartsWith("FAIL"))
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(thirdResponse, "Error Code"), 16);

            IDTechComm.inRKI = true;
            result = device_sendDataCommand(getJsonValue(thirdResponse, "Command5"), false, ref response);
            IDTechComm.inRKI = false;
            if (result != RETURN_CODE.SUCCESS)
                return result;
   
   
            string deviceData2 = Common.getHexStringFromBytes(IDTechComm._lastResponse);

            string fourthURL = rkiServiceURL + "step3/" + serialNumber + "/" + deviceData2;
            string fourthResponse = postURL(fourthURL);
            Debug.WriteLine(fourthURL);
            Debug.WriteLine(fourthResponse);
            resultKey = getJsonValue(fourthResponse, "Result");
            if (resultKey.ToUpper().StartsWith("FAIL"))
                return (RETURN_CODE)Convert.ToInt32(getJsonValue(fourthResponse, "Error Code"), 16);

            return RETURN_CODE.SUCCESS;
        }

        /// <summary>
        /// Needs an ACK reply of at least 12 bytes. The status is bytes 6–11.
        /// </summary>
        public static RETURN_CODE device_pollCardReader(ref byte[] status)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[0] != IDTechComm.ACK || response.Length < 12)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            status = new byte[6];
            Array.Copy(response, 6, status, 0, 6);

            return result;
        }

        /// <summary>
        /// After the leading ACK, exactly four remaining bytes are decoded as UTF-8 text; for
        /// example, ACK '3' '.' '7' 'V' gives "3.7V". Any other length gives an empty string with
        /// SUCCESS.
        /// </summary>
        public static RETURN_CODE device_getBatteryVoltage(ref String voltage)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[0] != IDTechComm.ACK || response.Length < 2)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            byte[] temp = new Byte[response.Length - 1];
            for (int i = 0; i < response.Length - 1; i++)
                temp[i] = response[i + 1];

            if (temp.Length == 4)
            {
                voltage = Encoding.UTF8.GetString(temp);
            }
            else
            {
                voltage = "";
            }

            return result;
        }

        /// <summary>
        /// Needs an ACK reply of at least 11 bytes. The six date and time bytes are bytes 5–10,
        /// returned raw.
        /// </summary>
        public static RETURN_CODE device_getDateTime(ref Byte[] dateTime)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            if (response.Length < 11)
                return RETURN_CODE.NULL_DATA_ERROR;

            dateTime = new byte[6];
            Array.Copy(response, 5, dateTime, 0, 6);
   
            return result;
        }

        /// <summary>
        /// Returns only the send outcome.
        /// </summary>
        public static RETURN_CODE device_setDateTime()
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            return result;
        }

        /// <summary>
        /// Works as a small state machine on IDT_Device._ledStatus. At 0 it returns at once. At 1
        /// it switches the ICC LED to mode 2 and moves to 2. At 2 it beeps at 4000 Hz and polls the
        /// ICC reader about every 500 ms until the status byte reads 0, then turns the LED off and
        /// sets 0. The caller is blocked for the whole loop, and another thread can end it by
        /// changing _ledStatus. Return codes of the LED, beep and status calls are ignored.
        /// </summary>
        public static void device_listenForCardRemoval()
        {
            // A one-element array is used so that one byte can be passed by ref to
            // icc_getICCReaderStatus.
            byte[] status = new byte[1];

            if (IDT_Device._ledStatus == 0)
                return;

            Common.pause(500);

            if (IDT_Device._ledStatus == 1)
            {
                IDT_Device.sharedController.device_controlLED_ICC(2, 500);
                IDT_Device._ledStatus = 2;
            }

            while (IDT_Device._ledStatus == 2)
            {
                IDT_Device.sharedController.device_controlBeep(1, 4000, 500);

                Debug.WriteLine("ListenForCardRemoval");

                IDT_Device.sharedController.icc_getICCReaderStatus(ref status[0]);
                if (status[0] == 0)
                {
                    Debug.WriteLine("ListenForCardRemoval - Card Removed");
                    IDT_Device.sharedController.device_controlLED_ICC(0, 0);
                    IDT_Device._ledStatus = 0;
                }

                Common.pause(500);
            }
        }

        /// <summary>
        /// Framed status 0x00 or 0x63 counts as success. Any other status returns NULL_DATA_ERROR
        /// instead of an IDG error.
        /// </summary>
        public static RETURN_CODE device_pingDevice()
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result;

            result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] == 0x00 || response[11] == 0x63)
                result = RETURN_CODE.SUCCESS;
            else
            {
                result = RETURN_CODE.NULL_DATA_ERROR;
                return result;
            }

            return result;
        }

        /// <summary>
        /// When the comm object for the current device and connection is listening for EMV, the
        /// command goes through its insertCommand instead of a direct sendCommand.
        /// device_controlBeep and device_controlLED_ICC use the same routing.
        /// </summary>
        public static RETURN_CODE device_controlLED(byte indexLED, byte control, int intervalOn = 500, int intervalOff = 500)
        {
            Byte[] response = new Byte[2] { indexLED, control };
            Byte[] command = new Byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = RETURN_CODE.SUCCESS;
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).isListeningForEMV())
            {
                result = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).insertCommand(command, ref response, true);
            }
            else
            {
                result = IDTechComm.sendCommand(command, ref response, true);
            }

            if (result != RETURN_CODE.SUCCESS)
                return result;

            return result;
        }

        /// <summary>
        /// Uses a 2000 ms timeout, checks the send result first, and then maps a nonzero framed
        /// status through getIDGError.
        /// </summary>
        public static RETURN_CODE device_controlIndicator(int indicator, Boolean enable)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 2000);

            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            result = RETURN_CODE.SUCCESS;

            return result;
        }

        /// <summary>
        /// Follows the same pattern as device_controlIndicator: a 2000 ms timeout, then the framed
        /// status check.
        /// </summary>
        public static RETURN_CODE device_deleteFile(string filename)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 2000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            result = RETURN_CODE.SUCCESS;

            return result;
        }

        /// <summary>
        /// A null directoryName is treated as empty. The listing is the big-endian payload length
        /// from bytes 12–13, decoded as ASCII with trailing NUL characters removed. A zero length
        /// returns the literal text {EMPTY} with SUCCESS. Example: 0x00, 0x05 copies bytes 14–18.
        /// </summary>
        public static RETURN_CODE device_listDirectory(string directoryName, Boolean recursive, Boolean onSD, ref string directory)
        {
            if (directoryName == null)
                directoryName = "";

            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 2000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            result = RETURN_CODE.SUCCESS;

            if (response.Length < 14)
                return RETURN_CODE.NULL_DATA_ERROR;

            byte[] temp = new Byte[response[12] * 256 + response[13]];
            if (temp.Length == 0)
            {
                directory = "{EMPTY}";
                return result;
            }
            if (response.Length < 14 + temp.Length)
                return RETURN_CODE.NULL_DATA_ERROR;
            Array.Copy(response, 14, temp, 0, temp.Length);

            directory = Encoding.ASCII.GetString(temp).TrimEnd(new char[] { (char)0x00 });

            return result;
        }

        /// <summary>
        /// Uses a 2000 ms timeout, checks the send result, and then runs the framed status check.
        /// </summary>
        public static RETURN_CODE device_createDirectory(string directoryName)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 2000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            result = RETURN_CODE.SUCCESS;

            return result;
        }

        /// <summary>
        /// After the first exchange succeeds, the file is sent in chunks of at most 1000 bytes.
        /// Each chunk is prefixed with the file name, the total file length and an end flag, each
        /// followed by a NUL. Example: 2500 bytes go as 1000, 1000 and 500 with flags 0, 0 and 1,
        /// while exactly 1000 bytes go as one chunk flagged 1. An empty file sends only the first
        /// command.
        /// </summary>
        public static RETURN_CODE device_transferFile(string fileName, byte[] file)
        {
            int blockSize = 1000;

            byte[] response = new byte[1];
            byte[] command = new byte[1];

            int offset = 0;

            Byte[] size;
            Byte[] dataToSend;

            string eof;

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 2000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            bool done = false;
            if (file.Length > 0)
            {
                do
                {
                    eof = "1";
                    done = true;
                    // The end flag is 0 only while more than blockSize bytes remain, so the chunk
                    // that takes the last bytes is flagged 1.
                    if (file.Length - offset > blockSize)
                    {
                        eof = "0";
                        done = false;
                    }

                    // The prefix carries the whole file's length, not the chunk's, and it is
                    // rebuilt for every chunk.
                    size = Common.EncodeStringToBytes(fileName + '\0' + Convert.ToString(file.Length) + '\0' + eof + '\0');
                    if (file.Length - offset > blockSize)
                    {
                        dataToSend = new Byte[size.Length + blockSize];

                        Array.Copy(size, dataToSend, size.Length);
                        Array.Copy(file, offset, dataToSend, size.Length, blockSize);

                        offset += blockSize;
                    }
                    else
                    {
                        dataToSend = new Byte[size.Length + file.Length - offset];

                        Array.Copy(size, dataToSend, size.Length);
                        Array.Copy(file, offset, dataToSend, size.Length, file.Length - offset);

                        // Setting offset to -1 does not end the loop; the loop stops because done
                        // is already true.
                        offset = -1;
                    }

                    command = Common.grsiP2Command(0x83, 0x24, dataToSend);

                    // The first chunk that fails to send or returns a nonzero status ends the
                    // transfer. Chunks already sent are not undone.
                    result = IDTechComm.sendCommand(command, ref response, true, 2000);
                    if (result != RETURN_CODE.SUCCESS)
                        return result;

                    if (response[11] != 0x00)
                        return Common.getIDGError(response[9], response[11]);

                } while (!done);
            }

            return result;
        }

        /// <summary>
        /// Reads two free-space numbers from the framed payload. The payload length comes from
        /// bytes 12–13, and the data is bounds-checked before parsing.
        /// </summary>
        public static RETURN_CODE device_getDriveFreeSpace(ref int device, ref int flash)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 2000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            result = RETURN_CODE.SUCCESS;

            if (response.Length < 14)
                return RETURN_CODE.NULL_DATA_ERROR;

            byte[] temp = new Byte[response[12] * 256 + response[13]];
            if (response.Length < 14 + temp.Length)
                return RETURN_CODE.NULL_DATA_ERROR;
            Array.Copy(response, 14, temp, 0, temp.Length);

            String digits = "";
            int position = 0;

            // The payload holds two NUL-terminated ASCII decimals: device space, then flash space.
            // position ends on the last digit of the first number.
            for (int i = 0; (i < temp.Length) && (temp[i] != 0); i++)
            {
                digits += ((char)temp[i]).ToString();
                position = i;
            }

            // An empty digit string, for example a payload that starts with NUL, makes
            // Convert.ToInt32 throw FormatException.
            device = Convert.ToInt32(digits);
            // Adding 2 steps over the NUL to the first digit of the second number. Example:
            // "1024\0512\0" gives position = 3, so reading starts at 5.
            position = position + 2;
            digits = "";
            for (int i = position; (i < temp.Length) && (temp[i] != 0); i++)
                digits += ((char)temp[i]).ToString();

            flash = Convert.ToInt32(digits);

            return result;
        }

        /// <summary>
        /// Uses a 2000 ms timeout and then the framed status check.
        /// </summary>
        public static RETURN_CODE device_setBuzzerLED(byte buzzer, byte led, Boolean ledON)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 2000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            result = RETURN_CODE.SUCCESS;

            return result;
        }

        /// <summary>
        /// Checks the send result first and then the framed status. The one-zero-byte timeout test
        /// can only match after a successful send.
        /// </summary>
        public static RETURN_CODE device_buzzer()
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.TIMEOUT_ERROR;
            else if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            return result;
        }

        /// <summary>
        /// Uses a 2000 ms timeout and then the framed status check.
        /// </summary>
        public static RETURN_CODE device_controlUserInterface(byte[] values)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true, 2000);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (response[11] != 0x00)
                return Common.getIDGError(response[9], response[11]);

            result = RETURN_CODE.SUCCESS;

            return result;
        }

        /// <summary>
        /// The reply is received into the data parameter, which replaces the array only inside this
        /// method. response gets every byte after the first 14; for example, a 20-byte reply gives
        /// a 6-byte response.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response)
        {
            byte[] temp = new byte[1];

            if (temp.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(temp, ref data, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (data.Length == 1 && data[0] == 0x00)
                return RETURN_CODE.TIMEOUT_ERROR;
            else if (data[11] != 0x00)
                return Common.getIDGError(data[9], data[11]);

            if (data.Length < 14)
                return RETURN_CODE.NULL_DATA_ERROR;

            response = new Byte[data.Length - 14];
            Array.Copy(data, 14, response, 0, response.Length);
   
            return result;
        }

        /// <summary>
        /// After a successful send, a non-ACK reply is decoded with the short NAK rules from
        /// device_sendBeep.
        /// </summary>
        public static RETURN_CODE device_controlBeeperEnable(Boolean turnOn)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            return result;
        }

        /// <summary>
        /// Checks frequency (1000–20000) and duration (1–65525) before any send; either failure
        /// returns P2_INVALID_PARAMETER. device_listenForCardRemoval calls this with 4000 Hz and
        /// 500, which are inside these ranges.
        /// </summary>
        public static RETURN_CODE device_controlBeep(int index, int frequency, int duration)
        {
            if (frequency < 1000 || frequency > 20000)
                return RETURN_CODE.P2_INVALID_PARAMETER;

            if (duration < 1 || duration > 65525)
                return RETURN_CODE.P2_INVALID_PARAMETER;

            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = RETURN_CODE.SUCCESS;
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).isListeningForEMV())
            {
                result = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).insertCommand(command, ref response, true);
            }
            else
            {
                result = IDTechComm.sendCommand(command, ref response, true);
            }

            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            return result;
        }

        /// <summary>
        /// Uses the same EMV-listener routing and ACK/NAK decoding as device_controlBeep.
        /// </summary>
        public static RETURN_CODE device_controlLED_ICC(int controlMode, int interval)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = RETURN_CODE.SUCCESS;
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).isListeningForEMV())
            {
                result = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).insertCommand(command, ref response, true);
            }
            else
            {
                result = IDTechComm.sendCommand(command, ref response, true);
            }

            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            return result;
        }

        /// <summary>
        /// Needs an ACK reply of at least 7 bytes and returns the six bytes after the ACK. The
        /// fourth status byte sets the shared IDT_Device.isCheckDataKeyExist to true when it is
        /// 0x01 and to false otherwise.
        /// </summary>
        public static RETURN_CODE device_getKeyStatus(ref byte[] status)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            if (response.Length < 7)
                return RETURN_CODE.NULL_DATA_ERROR;

            status = new Byte[6];
            Array.Copy(response, 1, status, 0, 6);
            if (status[3] == 0x01)
                IDT_Device.isCheckDataKeyExist = true;
            else
                IDT_Device.isCheckDataKeyExist = false;


            return result;
        }

        /// <summary>
        /// The returned status is the whole reply without its leading ACK. Its first two bytes are
        /// a little-endian key count, followed by 4-byte entries: kind, a little-endian key type,
        /// and a flag. Only entries of kind 0x05 with key type 0x0010 set isCheckDataKeyExist, and
        /// a later match overrides an earlier one. If no entry matches, the flag keeps its previous
        /// value.
        /// </summary>
        public static RETURN_CODE device_getKeyStatus_new(ref byte[] status)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            // Move the returned data to another array for loading
            status = new Byte[response.Length - 1];
            Array.Copy(response, 1, status, 0, response.Length - 1);

            if (status.Length < 2)
                return RETURN_CODE.NULL_DATA_ERROR;

            // Start reading
            Int16 noOfKeys = (Int16)status[1];
            // Builds the count low byte first: status 0x02 0x00 gives 2 keys.
            noOfKeys = (Int16)(((noOfKeys << 8) & 0xFF00) | status[0]);
            // Walks entries from offset 2 in steps of 4. It stops at the reported count or at the
            // first entry whose flag byte would lie past the end. Example: the entry 05 10 00 01
            // is kind 5, type 0x0010 and flag 1, so the flag becomes true.
            for (int index = 0; index < noOfKeys && (2 + index * 4) + 3 < status.Length; index++)
            {
                if (status[2 + index * 4] == 0x05)
                {
                    Int16 keyType = (Int16)status[(2 + index * 4) + 2];
                    keyType = (Int16)(((keyType << 8) & 0xFF00) | status[(2 + index * 4) + 1]);
                    if (keyType == 0x0010)
                    {
                        if (status[(2 + index * 4) + 3] == 0x01)
                            IDT_Device.isCheckDataKeyExist = true;
                        else
                            IDT_Device.isCheckDataKeyExist = false;
                    }
                }
            }

            return result;
        }

        public static RETURN_CODE device_enterStopMode()
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            return result;
        }

        public static RETURN_CODE device_setSleepModeTime(int time)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            return result;
        }

        public static RETURN_CODE device_rebootDevice()
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref response, true);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(response[0] == IDTechComm.ACK))
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(response[1] << 8) + response[2];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            return result;
        }

        /// <summary>
        /// cmd is hex text that getByteArray turns into bytes; null or empty text returns
        /// NULL_DATA_ERROR before any send, and calcLRC is passed straight to sendCommand. Outside
        /// RKI mode the raw reply is handed back without checks. In RKI mode the reply is only
        /// checked, and response is left unchanged.
        /// </summary>
        public static RETURN_CODE device_sendDataCommand(string cmd, bool calcLRC, ref byte[] response)
        {
            byte[] reply = new byte[1];
            byte[] command = new byte[1];

            if (cmd == null || cmd.Length == 0)
                return RETURN_CODE.NULL_DATA_ERROR;

            command = Common.getByteArray(cmd);
            if (command.Length < 1)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref reply, calcLRC);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (IDTechComm.inRKI)
            {
                // In RKI mode, a 3-byte reply that starts with NAK gives a code from bytes 1–2.
                // Otherwise byte 3 must be ACK. A 6-byte reply with NAK at byte 3 gives a code
                // from bytes 4–5, a 2-byte NAK offsets NO_BUFFER_ERROR_EMV, and anything else
                // gives NULL_DATA_ERROR.
                if (reply.Length == 3 && reply[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(reply[1] << 8) + reply[2];
                else if (reply.Length < 4 || reply[3] != IDTechComm.ACK)
                {
                    if (reply.Length == 6 && reply[3] == IDTechComm.NAK)
                        return (RETURN_CODE)(reply[4] << 8) + reply[5];
                    else if (reply.Length == 2 && reply[0] == IDTechComm.NAK)
                        return RETURN_CODE.NO_BUFFER_ERROR_EMV + reply[1];
                    else
                        return RETURN_CODE.NULL_DATA_ERROR;
                }

                return result;
            }

            response = reply;

            return result;
        }

        /// <summary>
        /// functionID must be non-null because its length sizes a buffer before anything is sent. A
        /// reply that starts with ACK is returned whole in response, and other replies are decoded
        /// with the short NAK rules.
        /// </summary>
        public static RETURN_CODE device_sendMacDataCommand(Byte taskID, byte[] functionID, byte[] data, Boolean macData, ref byte[] response)
        {

            byte[] reply = new byte[1];
            byte[] command = new byte[1];
            byte[] macCommand = new byte[2 + functionID.Length];

            macCommand[0] = taskID;
            macCommand[1] = 0x46;

            Array.Copy(functionID, 0, macCommand, 2, functionID.Length);

            bool lrc = true;

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            RETURN_CODE result = IDTechComm.sendCommand(command, ref reply, lrc);
            if (result != RETURN_CODE.SUCCESS)
                return result;

            if (!(reply[0] == IDTechComm.ACK))
            {
                if ((reply.Length == 3 || reply.Length == 6) && reply[0] == IDTechComm.NAK)
                    return (RETURN_CODE)(reply[1] << 8) + reply[2];
                else if (reply.Length == 2 && reply[0] == IDTechComm.NAK)
                    return RETURN_CODE.NO_BUFFER_ERROR_EMV + reply[1];
                else
                    return RETURN_CODE.NULL_DATA_ERROR;
            }

            response = reply;

            return result;
        }

        /// <summary>
        /// options must hold exactly 4 bytes, or INVALID_PARAM_BITS is returned.
        /// IDT_Device._tagQueue is cleared before the send. The send uses a 500 ms timeout without
        /// LRC, and a timeout counts as success. A framed reply with a nonzero status cancels the
        /// wait for more data and returns the IDG error. Only a successful start sets
        /// IDT_Device.emvEvent.
        /// </summary>
        public static RETURN_CODE device_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, byte[] options)
        {
            if (options == null)
                return RETURN_CODE.INVALID_PARAM_BITS;

            if (options.Length != 4)
                return RETURN_CODE.INVALID_PARAM_BITS;

            IDT_Device._tagQueue = null;

            byte[] response = new Byte[1];
            byte[] command = new Byte[1];

            Boolean lrc = false;
            RETURN_CODE result = RETURN_CODE.SUCCESS;

            if (command.Length < 2)
                return RETURN_CODE.UNKNOWN_TX_ERROR;

            result = IDTechComm.sendCommand(command, ref response, lrc, 500);
            if (result == RETURN_CODE.TIMEOUT_ERROR)
                result = RETURN_CODE.SUCCESS;
            else
            {
                if (response.Length > 11 && response[11] != 0x00)
                {
                    IDTechComm.cancelWaitForAdditionalData();
                    return Common.getIDGError(response[9], response[11]);
                }
            }

            if (result != RETURN_CODE.SUCCESS)
                return result;

            IDT_Device.emvEvent = true;

            return result;
        }

        /// <summary>
        /// Cancels the transaction in IDTechComm and clears emvEvent before anything else. It then
        /// pauses the listener for the cancel command, sent with a 500 ms timeout. Only a framed
        /// reply with a nonzero status takes the error path. In every other case the
        /// CancelTransaction callback reports SUCCESS, and the raw send result, which may be a
        /// timeout, is returned.
        /// </summary>
        public static RETURN_CODE ctls_cancelTransaction()
        {
            IDTechComm.transactionCancel();

            if (IDT_Device.emvEvent)
                IDT_Device.emvEvent = false;

            Profile.pauseListen();

            byte[] response = new Byte[1];
            byte[] command = new Byte[1];

            Boolean lrc = false;

            RETURN_CODE result = RETURN_CODE.SUCCESS;

            // Each early return resumes the listener paused above, as the accepted cancel does.
            if (command.Length < 2)
            {
                Profile.resumeListen();
                return RETURN_CODE.UNKNOWN_TX_ERROR;
            }

            result = IDTechComm.sendCommand(command, ref response, lrc, 500);

            if (response.Length > 11 && response[11] != 0x00)
            {
                IDTechComm.cancelWaitForAdditionalData();
                Profile.resumeListen();
                return Common.getIDGError(response[9], response[11]);
            }

            // The callback fires before the listener resumes, so handlers run while listening is
            // still paused.
            IDT_Device.sendCallback(DeviceState.CancelTransaction, null, null, null, RETURN_CODE.SUCCESS);

            Profile.resumeListen();

            return result;
        }
    }
}
