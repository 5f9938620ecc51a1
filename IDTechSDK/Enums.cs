namespace IDTechSDK
{
    /// <summary>
    /// Results of the SDK calls. Reader status codes come back as (hi &lt;&lt; 8) + lo, so the SDK's own
    /// codes that are not reader codes lie above 0xFFFF.
    /// </summary>
    public enum RETURN_CODE
    {
        SUCCESS = 0,
        RETURN_CODE_DO_SUCCESS = 0,
        EMV_NO_HAPPEN = 3,
        EMV_PARAMATER_ERROR = 4,
        BAD_RESPONSE = 10,
        EMV_OPERATION_FAILED = 21,
        EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS = 22,
        SDK_PARAM_ERR = 4095,
        // Two-byte NAK replies: 0xBB00 + the reader's code byte
        NO_BUFFER_ERROR_EMV = 0xBB00,
        UNKNOWN_TX_ERROR = 0x10001,
        NULL_DATA_ERROR,
        TIMEOUT_ERROR,
        INVALID_PARAM_ERROR,
        INVALID_PARAM_BITS,
        NO_DATA_ERROR,
        P2_INVALID_PARAMETER,
        RETURN_CODE_ERR_INVALID_DATA,
        RKI_ERROR_MSR_GET_DATA_FAIL,
        RKI_ERROR_FW_GET_DATA_FAIL,
        FIRMWARE_UPDATE_PACKET_SUCCEED,
        FIRMWARE_UPDATE_SUBMIT,
    }

    public enum DeviceState
    {
        kDeviceStateIdle,
        kDeviceStateCardPresent,
        kDeviceStateInvalidData,
        kDeviceStateInvalidCommand,
        kDeviceStateDisplayMSRConfirmation,
        kDeviceStateEMVCancelled,
        kDeviceStateMSRCancelled,
        kDeviceStateMSRTimeout,
        TransactionCancelled,
        CancelTransaction,
        ERROR,
    }

    /// <summary>
    /// Values up to 0xFF are the result bytes the reader sends; the others are only set by the SDK.
    /// </summary>
    public enum EMV_RESULT_CODE
    {
        EMV_RESULT_CODE_APPROVED_OFFLINE = 0x00,
        EMV_RESULT_CODE_DECLINED_OFFLINE = 0x01,
        EMV_RESULT_CODE_APPROVED = 0x02,
        EMV_RESULT_CODE_DECLINED = 0x03,
        EMV_RESULT_CODE_GO_ONLINE = 0x04,
        EMV_RESULT_CODE_USE_MAGSTRIPE = 0x05,
        EMV_RESULT_CODE_FALLBACK = 0x07,
        EMV_RESULT_CODE_START_TRANS_SUCCESS = 0x10,
        EMV_RESULT_CODE_MSR_SUCCESS = 0x1001,
        EMV_RESULT_CODE_SUCCESS,
        EMV_RESULT_CODE_COMM_ERROR,
        EMV_RESULT_CODE_NO_CARD_DATA_RECEIEVED,
        EMV_RESULT_CODE_UNAVAILABLE,
    }

    public enum EVENT_TRANSACTION_DATA_Types
    {
        MSR_DATA = 1,
        EMV_CARD_DATA_RESULT,
        EMV_PIN_DATA,
        INVALID_DATA,
        TRANSACTION_DATA_EVENT_DATA,
    }

    public enum EVENT_NOTIFICATION_Types
    {
        NOTIFICATION_EVENT_TYPE_NONE = 0,
        NOTIFICATION_EVENT_TYPE_MSR_CANCELED,
        NOTIFICATION_EVENT_TYPE_CARD_REMOVED,
        NOTIFICATION_EVENT_TYPE_EMV_CANCELED,
    }

    public enum IDT_DEVICE_Types
    {
        IDT_DEVICE_AUGUSTA_SREDKEY,
        IDT_DEVICE_EMV_HID,
        IDT_DEVICE_KIOSK_IMPACT,
        IDT_DEVICE_MERGEDSTREAM,
        IDT_DEVICE_MINITEE_272,
        IDT_DEVICE_SPI,
        IDT_DEVICE_STREAM,
        IDT_DEVICE_TDYNAMO,
        IDT_DEVICE_TT4,
        IDT_DEVICE_UIC,
        IDT_DEVICE_USAT466AUDIO,
        IDT_DEVICE_USB,
        IDT_DEVICE_VP3300,
        IDT_DEVICE_AUDIO,
        firmwareUpdateEvent,
    }

    public enum DEVICE_INTERFACE_Types
    {
        ADB = 1,
        kDeviceConnectionTypeAudioJack,
    }

    public enum DEVICE_PROTOCOL_Types
    {
        kDeviceProtocolSpecVSP = 1,
        kDeviceProtocolSpecUniPay,
    }

    public enum CAPTURE_ENCRYPT_TYPE
    {
        Plaintext = 0,
        TripleDES = 1,
        AES = 2,
    }

    public enum CAPTURE_CARD_TYPE
    {
        NGA = 1,
    }

    public enum CAPTURE_ENCODE_TYPE
    {
        track1and2and3 = 1,
        track3Only,
    }

    public enum CTLS_APPLICATION
    {
        CTLS_APPLICATION_ISIS = 1,
    }

    /// <summary>
    /// LCD modes as the reader sends and takes them.
    /// </summary>
    public enum EMV_LCD_DISPLAY_MODE
    {
        NO_DISPLAY = 0x00,
        MENU = 0x01,
        PROMPT = 0x02,
        DATA = 0x03,
        LANGUAGE_SELECT = 0x04,
        CLEAR_SCREEN = 0x10,
    }

    public enum EMV_PIN_MODE
    {
        ZERO_LENGTH = 0,
        PLAINTEXT_DOL = 1,
    }

    // Codes the reader sends that the SDK passes on as they are.
    public enum TRANS_ERROR_CODE { }
    public enum EXTENDED_STATUS_CODES { }
    public enum CEMV_APP_ERROR_FN { }
    public enum CEMV_APP_ERROR_STATE { }
    public enum RF_STATE { }
}
