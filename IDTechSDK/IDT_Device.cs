using System.Linq;
using Augusta_emv;
using Augusta_KB_device;

namespace IDTechSDK
{
    public delegate void DeviceCallback(DeviceState state, byte[] data, IDTTransactionData cardData, object emvCallback, RETURN_CODE result);
    public delegate void FirmwareUpdateCallback(IDT_DEVICE_Types type, byte[] blocks, RETURN_CODE result);

    /// <summary>
    /// The SDK's state and the controller through which the parts call each other. This reader is
    /// IDT_DEVICE_EMV_HID, with neither the VSP nor the UniPay protocol.
    /// </summary>
    public class IDT_Device
    {
        public static readonly IDT_Device sharedController = new IDT_Device();

        static DeviceCallback deviceCallback;
        static FirmwareUpdateCallback firmwareUpdateCallback;

        public static IDT_DEVICE_Types _deviceType = IDT_DEVICE_Types.IDT_DEVICE_EMV_HID;
        public static DEVICE_INTERFACE_Types _connectionType;
        public static DEVICE_PROTOCOL_Types _protocolType;

        public static bool emvEvent, cardSwiped, pinpadEvent, sigEvent, bypassCheck, firmwareUpdate;
        public static bool _allowFallback, _forceOnline, _autoAuthenticate, _bypassCompletion;
        public static int _timeout;
        public static byte[] _autoAuthenticateTags;
        public static bool needCheckDataKeyExist = true;
        public static bool isCheckDataKeyExist, isMSREncryptionEnabled;
        public static int _ledStatus;
        public static byte[] _tagQueue;

        /// <summary>
        /// Registers the application's callbacks for reader events and firmware update progress.
        /// </summary>
        public static void setCallback(DeviceCallback callback, FirmwareUpdateCallback firmwareCallback = null)
        {
            deviceCallback = callback;
            firmwareUpdateCallback = firmwareCallback;
        }

        public static void sendCallback(DeviceState state, byte[] data, IDTTransactionData cardData, object emvCallback, RETURN_CODE result)
        {
            DeviceCallback callback = deviceCallback;
            if (callback != null)
                callback(state, data, cardData, emvCallback, result);
        }

        public static void sendFirmwareUpdateCallback(IDT_DEVICE_Types type, byte[] blocks, RETURN_CODE result)
        {
            FirmwareUpdateCallback callback = firmwareUpdateCallback;
            if (callback != null)
                callback(type, blocks, result);
        }

        public static IDT_DEVICE_Types getDeviceType()
        {
            return _deviceType;
        }

        public static DEVICE_INTERFACE_Types getConnectionType()
        {
            return _connectionType;
        }

        // Clears the busy state of the transport; the transaction flags stay as they are.
        public static void resetSDKStatus()
        {
            Profile.getComm(_deviceType, _connectionType).processingEMV = false;
        }

        /// <summary>
        /// True for an intact NGA frame: 02, length (low, high) matching the payload, LRC (XOR) and
        /// checksum (sum) of the payload, 03.
        /// </summary>
        public static bool IsEligible(byte[] frame)
        {
            if (frame == null || frame.Length < 6 || frame[1] + (frame[2] << 8) != frame.Length - 6)
                return false;
            return frame.SequenceEqual(IDTechComm.frame(Common.subBytes(frame, 3, frame.Length - 6)));
        }

        #region Controller: the parts' own methods

        public RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV)
        {
            return IDTech_emv.emv_authenticateTransaction(updatedTLV);
        }

        public RETURN_CODE emv_cancelTransaction()
        {
            return IDTech_emv.emv_cancelTransaction();
        }

        public RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData tlv)
        {
            return IDTech_emv.emv_retrieveTransactionResult(tags, ref tlv);
        }

        public RETURN_CODE device_controlLED_ICC(int controlMode, int interval)
        {
            return IDTech_device.device_controlLED_ICC(controlMode, interval);
        }

        public void device_listenForCardRemoval()
        {
            IDTech_device.device_listenForCardRemoval();
        }

        public RETURN_CODE device_getFirmwareVersion(ref string version)
        {
            return IDTech_device.device_getFirmwareVersion(ref version);
        }

        public RETURN_CODE device_getKeyStatus(ref byte[] status)
        {
            return IDTech_device.device_getKeyStatus(ref status);
        }

        public RETURN_CODE device_sendDataCommand(string cmd, bool calcLRC, ref byte[] response)
        {
            return IDTech_device.device_sendDataCommand(cmd, calcLRC, ref response);
        }

        public RETURN_CODE device_controlBeep(int index, int frequency, int duration)
        {
            return IDTech_device.device_controlBeep(index, frequency, duration);
        }

        #endregion

        #region Controller: commands of its own

        /// <summary>
        /// The review command in device_getFirmwareVersion's form (52 22), with the serial number's
        /// function ID: 52 4E. The text after the ACK is the serial number.
        /// </summary>
        public RETURN_CODE config_getSerialNumber(ref string serial)
        {
            byte[] response = new byte[1];
            RETURN_CODE result = IDTechComm.sendCommand(Common.getByteArray("524E"), ref response, true, 1500);
            if (result != RETURN_CODE.SUCCESS)
                return result;
            if (response[0] != IDTechComm.ACK || response.Length < 2)
                return RETURN_CODE.NULL_DATA_ERROR;
            serial = Common.byteToString(response, 1, response.Length - 1);
            return result;
        }

        // This reader has no command for these: they fail before anything is sent, as the parts'
        // functions without a command do.
        public RETURN_CODE config_getEncryptionControl(ref bool encryptAll, ref bool encryptionControl)
        {
            return RETURN_CODE.UNKNOWN_TX_ERROR;
        }

        public RETURN_CODE icc_getICCReaderStatus(ref byte status)
        {
            return RETURN_CODE.UNKNOWN_TX_ERROR;
        }

        public RETURN_CODE msr_cancelMSRSwipe()
        {
            return RETURN_CODE.UNKNOWN_TX_ERROR;
        }

        #endregion
    }
}
