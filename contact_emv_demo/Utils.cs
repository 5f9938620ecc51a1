/*
 * Holds stateless helpers for byte slicing, tag classification, hex formatting, PIN masking and
 * mapping SDK EMV result codes to the demo's transaction states.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using IDTechSDK;

namespace contact_emv_demo
{
    class Utils
    {
        public static byte[] slice(byte[] source, int currentPosition, int length)
        {
            // Returns null instead of throwing when the range runs past the end. For example, a
            // 10-byte source with position 8 and length 4 needs 12 bytes, so it gets null, while
            // position 6 gives the last four bytes.
            if (source.Length == 0 || currentPosition + length > source.Length ) return null;
            byte[] bytedata = new byte[length];
            Buffer.BlockCopy(source, currentPosition, bytedata, 0, length);
            return bytedata;
        }

        /// <summary>
        /// Start success waits for authentication, go-online waits for completion, the five final
        /// outcomes count as completed, and any other code is unknown.
        /// </summary>
        public static Enums.TRANSACTION_STATE getTransactionStateFromEMVResultCode(EMV_RESULT_CODE EMVResultCode)
        {
            switch (EMVResultCode)
            {
                case EMV_RESULT_CODE.EMV_RESULT_CODE_START_TRANS_SUCCESS:
                    return Enums.TRANSACTION_STATE.AUTHENTICATE_WAITING;
                case EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE:
                    return Enums.TRANSACTION_STATE.COMPLETE_WAITING;
                case EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED_OFFLINE:
                case EMV_RESULT_CODE.EMV_RESULT_CODE_DECLINED_OFFLINE:
                case EMV_RESULT_CODE.EMV_RESULT_CODE_APPROVED:
                case EMV_RESULT_CODE.EMV_RESULT_CODE_DECLINED:
                case EMV_RESULT_CODE.EMV_RESULT_CODE_USE_MAGSTRIPE:
                    return Enums.TRANSACTION_STATE.COMPLETED;
                default:
                     return Enums.TRANSACTION_STATE.UNKNOWN;
            }
        }

        public static byte[] readData(byte[] dataBytes, int amount, int currentPosition)
        {
            // Takes the length before the position, the reverse of slice's argument order.
            return slice(dataBytes, currentPosition, amount);
        }

        /// <summary>
        /// Exact, case-sensitive matching on a space-free uppercase string: E1, FFEE01 to FFEE06,
        /// FF8102 to FF8106, FFEE10 and FFEE11 count as group tags, while FFEE07 or "ff ee 01" do
        /// not.
        /// </summary>
        public static bool isGroupTag(string tag)
        {
            bool isTagAGroupTag = false;
            if (tag == "E1")
            {
                isTagAGroupTag = true;
            }

            string pattern1 = @"^FFEE0[1-6]$";
            string pattern2 = @"^FF810[2-6]$";

            if(Regex.IsMatch(tag, pattern1) || Regex.IsMatch(tag, pattern2))
            {
                isTagAGroupTag = true;
            }

            if (tag == "FFEE10" || tag == "FFEE11")
            {
                isTagAGroupTag = true;
            }


            return isTagAGroupTag;
        }

        public static string convertStringToHexString(string noSpaceHexString)
        {
            byte[] data = Common.getByteArray(noSpaceHexString);
            // Each byte becomes two uppercase hex digits joined by single spaces, so the bytes 9F
            // and 02 give "9F 02".
            string hexString = string.Join(" ", data.Select(_byte => string.Format("{0:X2}", _byte)));
            return hexString;
        }

        // Masks a PIN as a string with "*" for each character in the string
        public static string getPIN_MASK(string strPIN)
        {
            string strPIN_Masked = "";

            // One asterisk per character, so "1234" gives "****" and an empty PIN gives an empty
            // string.
            for (int index = 0; index < strPIN.Length; ++index)
            {
                strPIN_Masked += "*";
            }

            return strPIN_Masked;
        }

        public static bool isSpecialTag(string tagToCheck)
        {
            // Spaces are removed first, so "9 5" also matches tag 95, the Terminal Verification
            // Results.
            tagToCheck = tagToCheck.Replace(" ", "");
            string specialTag = "95";
            return tagToCheck == specialTag;
        }
    }

}
