namespace IDTechSDK
{
    /// <summary>
    /// What a transaction, swipe or notification from the reader carried, as the parser found it.
    /// </summary>
    public class IDTTransactionData
    {
        public EVENT_TRANSACTION_DATA_Types Event;
        public EVENT_NOTIFICATION_Types Notification;
        public CAPTURE_ENCRYPT_TYPE captureEncryptType;
        public CAPTURE_CARD_TYPE captureCardType;
        public CTLS_APPLICATION ctlsApplication;
        public int isCTLS;
        public int iccPresent;

        public byte[] msr_rawData;
        public string msr_track1, msr_track2, msr_track3;
        public int msr_track1Length, msr_track2Length, msr_track3Length;
        public byte[] msr_encTrack1, msr_encTrack2, msr_encTrack3;
        public byte[] msr_hashTrack1, msr_hashTrack2, msr_hashTrack3;
        public byte[] msr_sessionID;
        public byte[] msr_KSN;
        public byte msr_captureEncodeStatus;
        public CAPTURE_ENCODE_TYPE msr_cardType;
        public byte msr_errorCode;
        public string device_RSN;

        // raw TLV
        public byte[] emv_unencryptedTags, emv_encryptedTags, emv_maskedTags, emv_clearingRecord;
        public EMV_RESULT_CODE emv_resultCode;
        public bool emv_hasAdvise, emv_hasReversal;
        public byte emv_rfStateCode;
        public RF_STATE emv_RF_State;
        public TRANS_ERROR_CODE emv_transaction_Error_Code;
        public EXTENDED_STATUS_CODES emv_ESC;
        public CEMV_APP_ERROR_FN emv_appErrorFn;
        public CEMV_APP_ERROR_STATE emv_appErrorState;
        public byte SW1, SW2;

        public byte[] mac, macKSN;
        public string pin_pinblock, pin_KSN, pin_KeyEntry;

        /// <summary>
        /// The attribute byte: bit 0 clear means an ICC is present (1), set means none (2); bit 0x02
        /// set means AES, clear TripleDES.
        /// </summary>
        public static void setTransactionAttributes(byte attribute, ref IDTTransactionData data)
        {
            data.iccPresent = (attribute & 0x01) == 0x00 ? 1 : 2;
            data.captureEncryptType = (attribute & 0x02) == 0x02 ? CAPTURE_ENCRYPT_TYPE.AES : CAPTURE_ENCRYPT_TYPE.TripleDES;
        }
    }

    public class SpectrumInfo
    {
    }
}
