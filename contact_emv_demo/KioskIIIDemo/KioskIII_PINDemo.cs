using System.Linq;

namespace KioskIIIDemo
{
    /// <summary>
    /// This struct contain the information of text message input.
    /// </summary>
    public struct LINE_INFO
    {
        /// <summary>
        /// The physical line of LCD.
        /// </summary>
        public int line;
        /// <summary>
        /// The  type of the message, reference to MSG_TYPE
        /// </summary>
        public int type;
        /// <summary>
        /// Will be used in later release.
        /// </summary>
        public int language;
        /// <summary>
        /// The message to match the type field, each byte will be treated as one character.
        /// </summary>
        public char[] message;
    }

    /// <summary>
    /// This struct is used to build the message input format.
    /// </summary>
    public struct MESSAGE_INFO
    {
        /// <summary>
        /// The function selection
        /// </summary>
        public MSG_ID MessageID;
        /// <summary>
        /// The input mode of TDES or AES. Will be used in later release.
        /// </summary>
        public int Mode;
        /// <summary>
        /// Time out period of the response message, in second.
        /// </summary>
        public int timeoutInput;
        /// <summary>
        /// in optional time out responded. but it is not response. (This is not used)
        /// </summary>
        public int timeoutInputOpt;
        /// <summary>
        /// The type of the message transmitted to device. 
        /// </summary>
        public MSG_TX MessageTrans;
        /// <summary>
        /// the flag nedds response
        /// When it is false, terminal will not wait for the response
        /// </summary>
        public bool needResponse;
        /// <summary>
        /// Will be used in later release. (It is not use, set to false)
        /// </summary>
        public bool languageSelect;
        /// <summary>
        /// The infomation of the language. (It is not used need not set)
        /// </summary>
        public char[] Language;
        /// <summary>
        /// the sub items of PIN input
        /// </summary>
        public PIN_INFO dataPIN;
    }

    /// <summary>
    /// This enumeration is used to define the message ID. In Kioskiii
    /// MSG_NONE will be ignored
    /// MSG_LCD_DISP is the message for displaying something to LCD scree 
    /// MSG_PIN is the message for PIN input. (Check work mode)
    /// MSG_MSR is not used in Kioskiii. (reserved)
    /// </summary>
    public enum MSG_ID
    {
        /// <summary>
        /// This message is to clear the screen
        /// </summary>
        MSG_NONE = 0x00,
        /// <summary>
        /// This message is to display the infomation, wait timeout then return.
        /// </summary>
        MSG_LCD_DISP = 0x01,
        /// <summary>
        /// This mesage is to do the PIN input.
        /// </summary>
        MSG_PIN = 0x02,
        /// <summary>
        /// reserved
        /// </summary>
        MSG_MSR = 0x03
    }

    /// <summary>
    /// To simplified the demo, the following infomation is not required to transmit in the interface
    /// MSG_ID.MSG_NONE will be ignored
    /// MSG_ID.MSG_LCD_DISP does not have further subitem. 
    /// </summary>
    public enum MSG_TX
    {
        /// <summary>
        /// Response message.
        /// </summary>
        MSG_TX_NONE = 0x00,
        /// <summary>
        /// Require one response message
        /// </summary>
        MSG_TX_Send = 0x01,
        /// <summary>
        /// Send message and also require response
        /// </summary>
        MSG_TX_Response = 0x02
    }

    /// <summary>
    /// The type for the message
    /// </summary>
    public enum MSG_TYPE
    {
        /// <summary>
        /// Unknown. Will be ignored
        /// </summary>
        MSG_TYPE_UNKOWN = 0x00,
        /// <summary>
        /// The message is a predefinition resource ID
        /// </summary>
        MSG_TYPE_ID = 0x01,
        /// <summary>
        /// The message is from the 8th byte of the message. If it is 1,000 bytes. you can transimit up to 992 bytes.
        /// </summary>
        MSG_TYPE_String = 0x02,
    };

    /// <summary>
    /// Describe a data structure for PIN input.
    /// </summary>
    public struct PIN_INFO
    {
        /// <summary>
        /// The KSN length of the KSN pointer.
        /// </summary>
        public int KSN_len;
        /// <summary>
        /// The KSN info, this function will be used if the DUKPT is used.
        /// DUKPT PIN work information need PAN.
        /// </summary>
        public byte[] KSN;
        /// <summary>
        /// The number of bytes PAN contains
        /// </summary>
        public int PAN_Len;
        /// <summary>
        /// The PAN to derive the corrected KEY. MKSK format
        /// </summary>
        public byte[] PAN;
    }

    /// <summary>
    /// This enumeration description the Mode of the LCD
    /// </summary>
    public enum Mode_LCD
    {
        /// <summary>
        /// No display, so not be able to see what you see. This is the initial mode.
        /// </summary>
        DispNone = 0x00,
        /// <summary>
        /// Menu mode. This is reserved and back compatiable
        /// </summary>
        MenuDisp = 0x01,
        /// <summary>
        /// For display in the background.
        /// </summary>
        NormalDisp = 0x02,
        /// <summary>
        /// Display the message ad return, not wait for the return
        /// </summary>
        DispOnly = 0x03,
        /// <summary>
        /// reserved.
        /// </summary>
        ClearLCD = 0x10
    };

    /// <summary>
    /// This enumeration define the PIN work type
    /// </summary>
    public enum Mode_PIN
    {
        /// <summary>
        /// No PIN work need anyway
        /// </summary>
        PIN_NONE = 0,
        /// <summary>
        /// Not supported. PIN do not accept card swap. You must cancel it.
        /// </summary>
        PIN_Cancel = 1,
        /// <summary>
        /// Online PIN with DUKPT
        /// </summary>
        PIN_ONLINE_DUKPT = 2,
        /// <summary>
        /// Online PIN with MKSK
        /// </summary>
        PIN_ONLINE_MKSK = 3,
        /// <summary>
        /// Offline PIN with MKSK if there is chip card.
        /// </summary>
        PIN_OFFLINE_PIN = 4
    };
}
