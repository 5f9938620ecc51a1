using System.Collections.Generic;

namespace KioskIIIDemo
{
    /// <summary>
    /// The reader's predefined LCD messages: the standard EMV terminal messages, by message ID.
    /// </summary>
    public class DeviceTerminalInfo
    {
        static readonly Dictionary<int, string> englishMessages = new Dictionary<int, string>
        {
            { 0x01, "(Amount)" },
            { 0x02, "(Amount) OK?" },
            { 0x03, "Approved" },
            { 0x04, "Call Your Bank" },
            { 0x05, "Cancel or Enter" },
            { 0x06, "Card Error" },
            { 0x07, "Declined" },
            { 0x08, "Enter Amount" },
            { 0x09, "Enter PIN" },
            { 0x0A, "Incorrect PIN" },
            { 0x0B, "Insert Card" },
            { 0x0C, "Not Accepted" },
            { 0x0D, "PIN OK" },
            { 0x0E, "Please Wait" },
            { 0x0F, "Processing Error" },
            { 0x10, "Remove Card" },
            { 0x11, "Use Chip Reader" },
            { 0x12, "Use Mag Stripe" },
            { 0x13, "Try Again" },
        };

        /// <summary>
        /// The message for the ID, in English whatever the language; an unknown ID gives "".
        /// </summary>
        public static string getDisplayMessage(byte[] language, int messageID)
        {
            string message;
            return englishMessages.TryGetValue(messageID, out message) ? message : "";
        }
    }
}
