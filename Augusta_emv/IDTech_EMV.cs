using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

using IDTechSDK;


namespace Augusta_emv
{
    public class IDTech_emv
    {
        #region General Information Methods

        /// <summary>
        /// Returns the APIs complete version.
        /// </summary>
        /// <returns>version of the API</returns>
        public static string DLL_Version()
        {
            // Product name and file version are both read from the executing assembly's file.
            string productName = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductName;
            string versionName = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;

            // The result ends in CRLF, so callers concatenating it get a line break.
            return String.Format("{0}, Version {1}\r\n", productName, versionName);
        }

        /// <summary>
        /// Gets the unique Terminal ID from the EMV kernel.
        /// </summary>
        /// <param name="response">out - hex string response containing terminal ID</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_getTerminalID(ref string response)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // Byte 7 gives the ID length and the ID starts at byte 9. The reply must therefore
                // be at least 9 plus that length.
                byte[] tid = new byte[received[7]];
                Array.Copy(received, 9, tid, 0, tid.Length);
                // The ID bytes are decoded as UTF-8 text, not hex.
                response = Encoding.UTF8.GetString(tid);

                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }

        }

        /// <summary>
        /// Gets the 4-byte check value of the EMV kernel.
        /// </summary>
        /// <param name="response">out - hex string response containing kernel check value</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_getEMVKernelCheckValue(ref string response)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460901");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // The check value is every byte after the status byte, hex-encoded.
                byte[] kcv = new byte[received.Length - 1];

                for (int i = 0; i < received.Length - 1; i++)
                    kcv[i] = received[i + 1];

                response = Common.getHexStringFromBytes(kcv);

                return status;

            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Gets the 4-byte EMV kernel configuration check value.
        /// </summary>
        /// <param name="response">out - hex string response containing kernel configuration check value</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_getEMVConfigurationCheckValue(ref string response)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460902");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // This copies all bytes after the status byte, the same as the kernel check value.
                byte[] kcv = new byte[received.Length - 1];

                for (int i = 0; i < received.Length - 1; i++)
                    kcv[i] = received[i + 1];

                response = Common.getHexStringFromBytes(kcv);

                return status;

            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Gets an ASCII string of the EMV kernel name and version. For example, K3.0.11.14.1
        /// </summary>
        /// <param name="response">out - ASCII string response containing s-platform name and kernel version</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_getEMVKernelVersion(ref string response)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460802");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                byte[] kv = new byte[received.Length - 1];

                for (int i = 0; i < received.Length - 1; i++)
                    kv[i] = received[i + 1];

                // The reply after the status byte is decoded as ASCII text.
                response = Encoding.ASCII.GetString(kv);            
                
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        #endregion

        #region Cleanup Methods

        /// <summary>
        /// Removes the application data associated with the specified AID from the terminal.
        /// <para>command:72 46 01 02 TBL AID</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="AID">byte array containing an EMV AID</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_removeApplicationData(byte[] AID)
        {
            if (AID == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            if (AID.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // The AID is prefixed with its byte length in the two-byte low-first form. A 7-byte
            // AID gives "0700".
            data = Common.getByteArray("72460102" + AID.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(AID));

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            // Only the first byte is checked for ACK, so any reply starting 0x06 counts as
            // success.
            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Removes the CAPK (Certificate Authority Public Key) from the terminal.
        /// <para>command:72 46 04 02 KCPP</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="capk">byte array containing EMV CAPK</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_removeCAPK(byte[] capk)
        {
            if (capk == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            if (capk.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // The CAPK identifier is appended raw, with no length prefix, unlike the AID and CRL
            // removals.
            data = Common.getByteArray("72460402" + Common.getHexStringFromBytes(capk));

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }


        /// <summary>
        /// DUKPT-2009 Only. Removes the CRL (Certificate Revocation List) from the terminal.
        /// <para>command:72 46 85 02 TBL list</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="crlList">byte array containing EMV CRL</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_removeCRL(byte[] crlList)
        {
            if (crlList == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            if (crlList.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // The CRL removal uses the same one-byte-plus-"00" length form, so lists must be under
            // 256 bytes.
            data = Common.getByteArray("72468502" + crlList.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(crlList));

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }


        /// <summary>
        /// DUKPT-2009 Only. Removes all the CRLs (Certificate Revocation Lists) stored in the terminal.
        /// <para>command:72 46 85 04</para>
        /// <para>response:None</para>
        /// </summary>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_removeAllCRL()
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72468504");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Removes the terminal data from the terminal.
        /// <para>command:72 46 02 02</para>
        /// <para>response:None</para>
        /// </summary>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_removeTerminalData()
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460202");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Removes all the CAPKs (Certificate Authority Public Keys) stored in the terminal.
        /// <para>command:72 46 04 04</para>
        /// <para>response:None</para>
        /// </summary>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_removeAllCAPK()
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460404");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Removes all the application data from the terminal.
        /// <para>command:72 46 01 04</para>
        /// <para>response:None</para>
        /// </summary>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_removeAllApplicationData()
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460104");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        #endregion

        #region Retrieval Methods

        /// <summary>
        /// Retrieves the list of AID names for the loaded applications.
        /// <para>command:72 46 03 01</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="response">out - byte array of AID names; could be multiple entries</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_retrieveAIDList(ref byte[][] response)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460301");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // Byte 1 is the number of AIDs. Entries start at byte 3, each with a two-byte
                // length (only the low byte is read) followed by that many AID bytes.
                response = new byte[received[1]][];

                int index = 3;
                for (int i = 0; i < response.Length; i++)
                {
                    response[i] = new byte[received[index]];
                    // The index moves past both length bytes, so the high length byte is skipped
                    // and never checked.
                    index += 2;

                    for (int j = 0; j < response[i].Length; j++)
                    {
                        response[i][j] = received[index++];
                    }
                }
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Retrieves status information for the 9F27 tag.
        /// <para>command:72 46 07 01 TBL tags</para>
        /// <para>response:06 TLV results</para>
        /// </summary>
        /// <param name="tags">byte array of tags; should only include tag 9F27</param>
        /// <param name="tlv">out - byte array of TLV; should only include 9F27</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData tlv)
        {

            if (tags == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            if (tags.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // The tag list is prefixed with its byte length as low byte then "00". A 2-byte tag
            // such as 9F27 gives "0200".
            data = Common.getByteArray("72460701" + tags.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(tags));

            if (data.Length < 2)
            {
                return RETURN_CODE.SDK_PARAM_ERR;
            }

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
            {
                return status;
            }

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // Everything after the status byte goes to the TLV parser.
                byte[] tlvArray = new byte[received.Length - 1];
                Array.Copy(received, 1, tlvArray, 0, tlvArray.Length);

                // tlv is always replaced with a new object on ACK, even when the TLV is empty.
                tlv = new IDTTransactionData();

                if (tlvArray == null)
                    return status;
                else
                    Common.processTLVStream(tlvArray, ref tlv);
                return status;

            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        #endregion

        #region Setter Methods

        /// <summary>
        /// Sets the value of the specified AID tag in the TLV in the application corresponding to name.
        /// <para>command:72 46 01 03 TBL name TLV</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="name">byte array of name</param>
        /// <param name="tlv">byte array of corresponding tlv</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_setApplicationData(byte[] name, byte[] tlv)
        {
            if (name == null || tlv == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            if (name.Length == 0 || tlv.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // The TLV is parsed only to count tags and reject input with no valid tags. The
            // original bytes are what get sent.
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tlv);

            if (dict == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            else if (dict.Count == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            // The command carries the name length, the name, then the tag count parsed from tlv,
            // not the byte length. Both are sent as one byte followed by "00". A 5-tag TLV sends
            // "0500".
            data = Common.getByteArray("72460103" + name.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(name) + dict.Count.ToString("X2") + "00" + Common.getHexStringFromBytes(tlv));

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            // This send passes 2000 as an extra argument, unlike the other setters.
            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true, 2000);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Sets the custom terminal identifier (an 8 hex-char alpha-numeric string) that will be sent out to the network in the service code field.
        /// <para>command:72 46 02 01 id</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="terminalID">a 8 hex-char alpha-numeric string</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_setTerminalID(string terminalID)
        {
            if (terminalID == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            // The length is checked exactly, so "1234567" and "123456789" are both rejected before
            // any command is built.
            if (terminalID.Length != 8)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// The EMV application supports configuration level 1-5.
        /// <para>command:72 46 01 28</para>
        /// <para>response:((int)(received[7])-48)</para>
        /// </summary>
        /// <param name="configuration">returns status (between 1-5) of the configuration level</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_getTerminalMajorConfiguration(ref int configuration)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // Byte 7 is read as an ASCII digit and converted by subtracting 48, so '3' (0x33)
                // gives 3.
                configuration = ((int)(received[7])-48);
                
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// The EMV application supports configuration level 1-5.
        /// <para>command:72 53 01 28 01 3 conf</para>
        /// <para>response:none</para>
        /// </summary>
        /// <param name="configuration">configuration level (1-5)</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_setTerminalMajorConfiguration(int configuration)
        {
            // Levels outside 1-5 are rejected before sending, so the single digit below is always
            // one character.
            if (configuration < 1 || configuration > 5)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // "013" followed by the level forms the bytes 01 and 3x. For level 5 the string is
            // "725301280135", which gives bytes 72 53 01 28 01 35. The final byte is the ASCII
            // digit '5'.
            data = Common.getByteArray("72530128013" + configuration.ToString());

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Clears the transaction log. This command is only available via USB or Bluetooth HID if the transaction log is enabled on the target device.
        /// <para>command:53							clear transaction log	example:53</para>
        /// <para>response:06</para>
        /// <para>response status 'file not found':09</para>
        /// </summary>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_clearTransactionLog()
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Sets the value of terminal data corresponding to each tag in the TLV.
        /// <para>command:72 46 02 03 TBL TLV</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="tlv">byte array of TLV</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_setTerminalData(byte[] tlv)
        {
            if (tlv == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            if (tlv.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            Dictionary<string, string> dict = Common.processTLVUnencrypted(tlv);

            if (dict == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            else if (dict.Count == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            // The count sent is the number of parsed tags, as in emv_setApplicationData, followed
            // by the unmodified TLV bytes.
            data = Common.getByteArray("72460203" + dict.Count.ToString("X2") + "00" + Common.getHexStringFromBytes(tlv));

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Sets the value of the CAPK corresponding to the key. This command is called by/within the host.
        /// <para>command:72 46 04 03 KVP</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="key">byte array of CAPK to add</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_setCAPK(byte[] key)
        {
            if (key == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            if (key.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // "0000" at the end for Signature length = 00 because that field should not be accepted as-is from Host
            data = Common.getByteArray("72460403" + Common.getHexStringFromBytes(key) + "0000");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// DUKPT-2009 Only. Sets the CRL (Certificate Revocation List). This command is called by/within the host.
        /// <para>command:72 46 85 03 LL LH  list</para>
        /// <para>response:None</para>
        /// </summary>
        /// <param name="list">byte array of CRL to add</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_setCRL(byte[] list)
        {
            if (list == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            if (list.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // The CRL length is sent as two bytes, low byte then high. A 300-byte list gives low
            // 0x2C and high 0x01, so "2C01". Bits above 16 are dropped.
            int low = (list.Length & 0x000000FF);
            int high = (list.Length & 0x0000FF00) >> 8;

            // "0000" at the end for TLV length = 00 because that field should not be accepted as-is from Host
            data = Common.getByteArray("72468503" + low.ToString("X2") + high.ToString("X2") + Common.getHexStringFromBytes(list) + "0000");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        #endregion

        #region Getter Methods

        /// <summary>
        /// Retrieves the application data from the terminal.
        /// <para>command:72 46 01 01 TBL AID</para>
        /// <para>response:06 TLV</para>
        /// </summary>
        /// <param name="AID">byte array of EMV application identifier</param>
        /// <param name="tlv">out - byte array of TLV for corresponding EMV application</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            if (AID == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            if (AID.Length == 0)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460101" + AID.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(AID));

            if (data.Length < 2)
            {
                return RETURN_CODE.SDK_PARAM_ERR;
            }

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
            {
                return status;
            }

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // The first 3 bytes are skipped, which is the status byte plus two more header
                // bytes. A reply shorter than 3 bytes makes this size negative.
                tlv = new byte[received.Length - 3];

                for (int i = 0; i < tlv.Length; i++)
                    tlv[i] = received[i + 3];

                return status;

            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Retrieves the value of the public key corresponding to the key.
        /// <para>command:72 46 04 01 KVP</para>
        /// <para>response:06 CAPK</para>
        /// </summary>
        /// <param name="capk">byte array of capk used; 6 bytes long</param>
        /// <param name="key">out - byte array of CAPK with corresponding capk</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            if (capk == null)
                return RETURN_CODE.EMV_PARAMATER_ERROR;
            // A CAPK identifier must be exactly 6 bytes. Any other length is rejected before
            // sending.
            if (capk.Length != 6)
                return RETURN_CODE.EMV_PARAMATER_ERROR;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460401" + Common.getHexStringFromBytes(capk));

            if (data.Length < 2)
            {
                return RETURN_CODE.SDK_PARAM_ERR;
            }

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
            {
                return status;
            }

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // Everything after the status byte is returned as the key.
                key = new byte[received.Length - 1];
                for (int i = 0; i < key.Length; i++)
                    key[i] = received[i + 1];

                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Retrieves the complete list of CAPKs (Certificate Authority Public Keys) in the kernel.
        /// <para>command:72 46 04 05</para>
        /// <para>response:06 CAPK list</para>
        /// </summary>
        /// <param name="keys">out - byte array of keys in the EMV kernel</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_retrieveCAPKList(ref byte[] keys)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460405");

            if (data.Length < 2)
            {
                return RETURN_CODE.SDK_PARAM_ERR;
            }

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
            {
                return status;
            }

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // As with the application data, the first 3 reply bytes are header and are not
                // returned.
                keys = new byte[received.Length - 3];

                for (int i = 0; i < keys.Length; i++)
                    keys[i] = received[i + 3];

                return status;

            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// DUKPT-2009 Only. Retrieves the complete list of CRLs (Certificate Revocation Lists) in the kernel.
        /// <para>command:72 46 85 01</para>
        /// <para>response:06 CRL list</para>
        /// </summary>
        /// <param name="list">out - byte array of CRLs in the EMV kernel</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_retrieveCRLList(ref byte[] list)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72468501");

            if (data.Length < 2)
            {
                return RETURN_CODE.SDK_PARAM_ERR;
            }

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
            {
                return status;
            }

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // The 3-byte header is skipped here as well.
                list = new byte[received.Length - 3];

                for (int i = 0; i < list.Length; i++)
                    list[i] = received[i + 3];

                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        /// <summary>
        /// Retrieves the terminal data tags and values from the kernel.
        /// <para>command:72 46 02 01</para>
        /// <para>response:06 TLV</para>
        /// </summary>
        /// <param name="tlv">out - byte array of TLV, terminal data from the kernel</param>
        /// <returns>
        /// RETURN_CODE.SDK_PARAM_ERR : error processing commands; commands could not be created =  4095
        /// RETURN_CODE.EMV_NO_HAPPEN : no response was received after a command was sent = 3
        /// RETURN_CODE.BAD_RESPONSE : error processing command response; response verification failed = 10
        /// RETURN_CODE.EMV_OPERATION_FAILED : operation failed = 21
        /// RETURN_CODE.EMV_OPERATION_COMPLETED_WITH_FAILED_SCRIPTS : operation completed, but one or several scripts failed = 22
        /// RETURN_CODE.EMV_PARAMATER_ERROR : invalid command = 4
        /// RETURN_CODE.SUCCESS : success = 0
        /// </returns>
        public static RETURN_CODE emv_retrieveTerminalData(ref byte[] tlv)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("72460201");

            if (data.Length < 2)
            {
                return RETURN_CODE.SDK_PARAM_ERR;
            }

            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
            {
                return status;
            }

            if (received[0] == IDTechComm.ACK && received.Length >= 2)
            {
                // The 3-byte header is skipped here too.
                tlv = new byte[received.Length - 3];

                for (int i = 0; i < tlv.Length; i++)
                    tlv[i] = received[i + 3];

                return status;

            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        #endregion

        #region EMV Methods

        ///<summary>
        ///Description:
        ///The cancelTransaction command cancels an emvStartTransaction.If the cancellation is successful,
        ///the unit returns an ACK response to the cancel command requester, and a Transaction cancelled response
        ///to the command that started the EMV transaction; otherwise, it sends an error response.This command
        ///can only work after startTransaction has been successfully called and the unit is seeking for a card.
        ///</summary>
        public static RETURN_CODE emv_cancelTransaction()
        {
            // The transport cancel, clearing emvEvent and pausing listening all happen before the
            // cancel command is sent. This stops a background listener from taking the cancel
            // reply as transaction data.
            IDTechComm.transactionCancel();
            Debug.WriteLine("emv_cancelTransaction 1");
            if (IDT_Device.emvEvent)
                IDT_Device.emvEvent = false;
            Debug.WriteLine("emv_cancelTransaction 2");
            Profile.pauseListen();
            Debug.WriteLine("emv_cancelTransaction 3");
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            data = Common.getByteArray("724606");

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;
            Debug.WriteLine("emv_cancelTransaction 4");
            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);
            Debug.WriteLine("emv_cancelTransaction 5");
            // One retry is made after 200 ms. If the retry also fails, listening is resumed before
            // the status is returned.
            if (status != RETURN_CODE.SUCCESS)
            {
                Common.pause(200);
                status = IDTechComm.sendCommand(data, ref received, true);
            }
            Debug.WriteLine("emv_cancelTransaction 6");
            if (status != RETURN_CODE.SUCCESS)
            {
                Profile.resumeListen();
                return status;
            }
            Debug.WriteLine("emv_cancelTransaction 7");

            if (received[0] == IDTechComm.ACK)
            {
                // The ICC LED is switched off only if a start left it on. bypassCheck is set
                // before the LED call, and the 200 ms pause separates the LED command from the
                // cancel reply.
                if (IDT_Device._ledStatus > 0)
                {
                    Common.pause(200);
                    Debug.WriteLine("emv_cancelTransaction 9");
                    IDT_Device.bypassCheck = true;
                    IDT_Device.sharedController.device_controlLED_ICC(0, 0);
                    IDT_Device._ledStatus = 0;
                }
                Debug.WriteLine("emv_cancelTransaction 10");
                // The cancelled callback is sent only after an ACK, then processingEMV is lowered
                // and listening resumed. The final 200 ms pause gives the reader time before the
                // next command.
                IDT_Device.sendCallback(DeviceState.TransactionCancelled, null, null, null, RETURN_CODE.SUCCESS);
                Debug.WriteLine("emv_cancelTransaction 11");
                IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen();
                Debug.WriteLine("emv_cancelTransaction 12");
                Common.pause(200);
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                // NAK replies resume listening and return their two-byte status, as the
                // send-failure and bad-response paths do.
                Profile.resumeListen();
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else if (received.Length == 2 && received[0] == IDTechComm.NAK)
            {
                // KID Not Injected in Client
                Profile.resumeListen();
                return RETURN_CODE.NO_BUFFER_ERROR_EMV + received[1];
            }
            else
            {
                Debug.WriteLine("emv_cancelTransaction 8");
                Profile.resumeListen();
                Common.pause(200);
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        ///<summary>
        ///Description:
        ///The emvStartTransaction command is the first command in an EMV transaction.This command starts an
        ///EMV transaction with the specified negotiation attributes. The response is returned when
        ///emvCompleteTransaction completes without failure has been called.
        ///The callbacks method must be configured and enabled for the outcomes and requests from the app.
        ///</summary>
        public static RETURN_CODE emv_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline)
        {
            // emvEvent is set here, cleared around the setup calls below, and set again just
            // before the start command is sent. Setup traffic such as the key-status, encryption
            // and LED calls therefore happens with emvEvent off.
            IDT_Device.emvEvent = true;
            Debug.WriteLine("emv_startTransaction：wait");
            IDT_Device._tagQueue = null;
            

            RETURN_CODE status;
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            // The listen timeout is 5 seconds longer than the transaction timeout, in
            // milliseconds. A 30-second transaction gives 35000, so the reader's own timeout reply
            // can arrive before the host stops listening.
            IDTechComm.setListenTimeout((timeout + 5) * 1000);

            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;

            string allowFallback = IDT_Device._allowFallback ? "01" : "00";

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            // processingEMV is raised before the start command and lowered again on send failure
            // or a bad response. A NAK status code returns with it still raised.
            if (comm != null)
                comm.processingEMV = true;

            string sTimeout = Common.getTimeout(timeout);

            // A null tags array is treated as empty, so the 9F02, 9F03, 9C, 9A and 9F21 defaults
            // are all added.
            if (tags == null)
                tags = new byte[0];
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tags);

            string temp;
            char[] sep = { '.' };

            // Tag 9F02 (amount) is built from the double only when the caller did not supply it in
            // tags; a caller-supplied value is sent unchanged. The result is a 12-digit string of
            // minor units, for example amount 12.5 with exponent 2 gives "000000001250".
            if (!dict.TryGetValue("9F02", out temp))
            {
                // The amount is written with the invariant culture, so the split finds '.' as the
                // decimal separator whatever the current culture is.
                string s = amount.ToString(CultureInfo.InvariantCulture);
                string[] sArray = s.Split(sep);
                char[] dot = new char[0];

                if (sArray.Length == 2)
                    dot = sArray[1].ToCharArray();

                // amt holds exactly exponent fraction digits. Short fractions are right-padded
                // with '0' and long ones are cut, so 12.5 with exponent 2 becomes "50", and 1.239
                // becomes "23".
                char[] amt = new char[exponent];
                char[] intg = sArray[0].ToCharArray();

                for (int i = 0; i < exponent; i++)
                    amt[i] = '0';

                int index = amt.Length;
                if (dot.Length < index)
                    index = dot.Length;

                for (int i = 0; i < index; i++)
                    amt[i] = dot[i];

                char[] newAmt = new char[12];
                for (int i = 0; i < newAmt.Length; i++)
                    newAmt[i] = '0';

                index = 0;
                // The integer digits are placed right before the fraction digits, which fill the
                // last exponent positions. With 12.5 and exponent 2, "12" lands at positions 8-9
                // and "50" at 10-11. The start index goes negative once the integer and fraction
                // digits together exceed 12.
                for (int i = 12 - intg.Length - amt.Length; index < intg.Length; i++)
                    newAmt[i] = intg[index++];

                index = 0;
                for (int i = 12 - amt.Length; index < amt.Length; i++)
                    newAmt[i] = amt[index++];

                dict.Add("9F02", new string(newAmt));
            }

            if (!dict.TryGetValue("9F03", out temp))
            {
                // Tag 9F03 (other amount) uses the same 12-digit layout as 9F02 and the same
                // exponent. For example, amtOther 0 with exponent 2 gives "000000000000".
                string s = amtOther.ToString(CultureInfo.InvariantCulture);
                string[] sArray = s.Split(sep);
                char[] dot = new char[0];

                if (sArray.Length == 2)
                    dot = sArray[1].ToCharArray();

                char[] amt = new char[exponent];
                char[] intg = sArray[0].ToCharArray();

                for (int i = 0; i < exponent; i++)
                    amt[i] = '0';

                int index = amt.Length;
                if (dot.Length < index)
                    index = dot.Length;

                for (int i = 0; i < index; i++)
                    amt[i] = dot[i];

                char[] newAmt = new char[12];
                for (int i = 0; i < newAmt.Length; i++)
                    newAmt[i] = '0';

                index = 0;
                for (int i = 12 - intg.Length - amt.Length; index < intg.Length; i++)
                    newAmt[i] = intg[index++];

                index = 0;
                for (int i = 12 - amt.Length; index < amt.Length; i++)
                    newAmt[i] = amt[index++];

                dict.Add("9F03", new string(newAmt));
            }

            if (!dict.TryGetValue("9C", out temp))
            {
                // The transaction type defaults to the int formatted as two hex digits, so type 0
                // gives "00" and type 32 gives "20".
                dict.Add("9C", type.ToString("X2"));
            }

            // A single timestamp feeds both date and time, so 9A and 9F21 always come from the
            // same instant. Substring(2,6) yields YYMMDD and Substring(8,6) yields HHmmss.
            string now = DateTime.Now.ToString("yyyyMMddHHmmss");
            if (!dict.TryGetValue("9A", out temp))
            {
                dict.Add("9A", now.Substring(2, 6));
            }

            if (!dict.TryGetValue("9F21", out temp))
            {
                dict.Add("9F21", now.Substring(8, 6));
            }

            byte[] tlv = Common.encodeTags(dict);

            IDT_Device.emvEvent = false;
            // The alternate flag is read from the Augusta SRED-key ADB profile regardless of the
            // current device type.
            if(Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SREDKEY, DEVICE_INTERFACE_Types.ADB).isAlternate)
            {
                IDT_Device._autoAuthenticate = true;
                // The hex appended here is the alternate-mode tag block, added after the caller's
                // TLV so it follows every caller-supplied and defaulted tag. Auto-authenticate is
                // switched on in the same branch, so emv_authenticateTransaction later substitutes
                // the stored tags.
                tlv = Common.getByteArray(Common.getHexStringFromBytes(tlv) + "DFEE1A4457DF4ADF4C849F395F349F279F029F039F349F359F1E9F539F099F41DF4D9F269F10829F369F37959A9C9F339F15DF4FDF4F9F075F255F24DF4BDFEE23DFEE25DFEE265A");
            }
            // The key-status and encryption checks run once. needCheckDataKeyExist is cleared at
            // the end of this block, so later transactions reuse the cached isCheckDataKeyExist
            // and isMSREncryptionEnabled.
            if(IDT_Device.needCheckDataKeyExist)
            {
                byte[] keyStatus = null;
                //check if supports data key
                status = IDT_Device.sharedController.device_getKeyStatus(ref keyStatus);
                // A SUCCESS status with a reply is needed before byte 3 is inspected. Otherwise
                // isCheckDataKeyExist keeps its previous value.
                if (status == RETURN_CODE.SUCCESS && keyStatus != null)
                {
                    // Only 0x01 at index 3 counts as the data key being present. 0xFF and any
                    // other value are both treated as absent.
                    if (keyStatus[3] == 0x01)
                    {
                        IDT_Device.isCheckDataKeyExist = true;
                    }
                    else if (keyStatus[3] == 0xFF)
                    {
                        IDT_Device.isCheckDataKeyExist = false;
                    }
                    else//others response
                    {
                        IDT_Device.isCheckDataKeyExist = false;
                    }
                }
                //get encryption parameter

                bool encryptAll = false;
                bool encryptionControl = false;

                // isMSREncryptionEnabled is updated only when the query returns SUCCESS. On failure it
                // keeps its previous value.
                if(IDT_Device.sharedController.config_getEncryptionControl(ref encryptAll, ref encryptionControl) == RETURN_CODE.SUCCESS)
                {
                    IDT_Device.isMSREncryptionEnabled = encryptAll;
                }

                // This is cleared even when the key-status or encryption query failed, so neither
                // is asked again.
                IDT_Device.needCheckDataKeyExist = false;
            }

            byte iccReaderStatus = 0;
            IDT_Device.sharedController.icc_getICCReaderStatus(ref iccReaderStatus);
            // Bit 0x02 of the ICC reader status is taken as card present. The LED then flashes
            // (mode 2, 500) while waiting for insertion, or stays on (mode 1) when a card is
            // already seated, and _ledStatus records which.
            bool isCardExist = ((iccReaderStatus & 0x02) == 0x02); 

            if (!isCardExist)
            {
                IDT_Device.sharedController.device_controlLED_ICC(2, 500);
                IDT_Device._ledStatus = 2;
            }
            else
            {
                IDT_Device.sharedController.device_controlLED_ICC(1, 0);
                IDT_Device._ledStatus = 1;
            }
            
            IDT_Device.emvEvent = true;
            // The timeout string is sent twice, after the fallback flag and before the TLV, in the
            // order the start command expects.
            data = Common.getByteArray("72460501" + allowFallback + sTimeout + sTimeout + Common.getHexStringFromBytes(tlv));

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            // Additional-data waiting is turned off before the start command is sent, so the ACK
            // is read as this command's reply.
            IDTechComm.waitForAdditionalData(false);
            status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
            {
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen();
                IDT_Device.emvEvent = false;
                return status;
            }

            // ACK means the transaction is running and results arrive through callbacks, so
            // emvEvent stays set and processingEMV stays raised.
            if (received[0] == IDTechComm.ACK)
            {
                IDT_Device.emvEvent = true;
                return status;
            }

            // Any non-ACK reply with the LED active starts a background wait for card removal. It
            // runs without being awaited, before the reply is classified.
            if (IDT_Device._ledStatus > 0)
            {
                Task.Factory.StartNew(() => IDT_Device.sharedController.device_listenForCardRemoval());
            }

            // NAK replies of 3, 6 or 7 bytes carry a two-byte big-endian status in bytes 1-2, so
            // 0x12 0x34 returns code 0x1234.
            if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else if (received.Length == 2 && received[0] == IDTechComm.NAK)
            {
                // KID Not Injected in Client
                return RETURN_CODE.NO_BUFFER_ERROR_EMV + received[1];
            }
            else
            {
                IDT_Device.emvEvent = false;
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen();
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        ///<summary>
        ///Description:
        ///The callbackResponseLCD command responds to emvStartTransaction related LCD callback(s).
        ///</summary>
        public static RETURN_CODE emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE type, byte selection)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];
            StringBuilder sb = new StringBuilder();
            String str_Selection = selection.ToString("X2");
            string str_Type = ((int)type).ToString("X2");

            // NO_DISPLAY sends a one-byte body with just the type, so the length is "0100". Other
            // modes send a 4-byte body: type, then the one-byte length "0100", then the selection.
            if (type == EMV_LCD_DISPLAY_MODE.NO_DISPLAY)
            {
                sb.Append("0100" + str_Type);
            }
            else
            {
                sb.Append("0400" + str_Type + "0100" + str_Selection);
            }

            // noResponse is called before the send, and the EMV listener is paused with a 200 ms
            // gap before it. emvEvent is re-armed so the next prompt still reaches the callbacks.
            IDTechComm.noResponse();
            data = Common.getByteArray("72490106" + sb.ToString());

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            // The comm object comes from the stored device and connection type and is used without
            // a null check.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();
            Common.pause(200);
            IDTechComm.waitForAdditionalData(false);
            IDT_Device.emvEvent = true;
            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);

            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        ///<summary>
        ///Description:
        ///The callbackResponsePIN command responds to emvStartTransaction related PIN callback(s).
        ///</summary>
        public static RETURN_CODE emv_callbackResponsePIN(EMV_PIN_MODE type, byte[] KSN, byte[] PIN)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            IDTechComm.noResponse();
            StringBuilder sb = new StringBuilder();

            int length = 0;
            int pinIndex = (int)type;
            if (type == EMV_PIN_MODE.ZERO_LENGTH)
            {
                // A zero-length PIN reply is a one-byte body containing only mode 0x00.
                sb.Append("010000");
            }
            else if (type == EMV_PIN_MODE.PLAINTEXT_DOL)
            {
                // The plaintext body is 5 bytes plus the PIN: mode(1), an empty KSN length
                // "0000"(2), the PIN length(2), then the PIN. A 4-byte PIN gives 9, sent as
                // "0900".
                length = 5 + PIN.Length;
                // Lengths are two bytes, low byte first, written as X2 followed by "00". Values
                // above 255 would not fit this form.
                sb.Append(length.ToString("X2") + "00");
                sb.Append(pinIndex.ToString("X2"));
                sb.Append("0000");
                sb.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
            }
            else
            {
                // The body is the mode(1), the KSN length(2), the KSN, the PIN length(2) and the
                // PIN. A 10-byte KSN and 8-byte PIN give 23, sent as "1700". KSN must not be null
                // in this branch.
                length = 3 + KSN.Length + 2 + PIN.Length;
                sb.Append(length.ToString("X2") + "00");
                sb.Append(pinIndex.ToString("X2"));
                sb.Append(KSN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(KSN));
                sb.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
            }
            data = Common.getByteArray("72490206" + sb.ToString());
            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            // The EMV listener is paused only for this send and resumed immediately after, before
            // the status is checked. Pending additional-data waits are cancelled so they do not
            // consume the reply.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();
            IDTechComm.cancelWaitForAdditionalData();
            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).resumeEMVListen();
            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        ///<summary>
        ///Description:
        ///The callbackResponseMSR command responds to emvStartTransaction related MSR callback(s).
        ///</summary>
        public static RETURN_CODE emv_callbackResponseMSR(byte[] MSR)
        {
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            IDTechComm.noResponse();

            StringBuilder sb = new StringBuilder();
            // The MSR length uses the same low-byte-then-"00" form, so the data must be under 256
            // bytes. A null MSR throws here.
            sb.Append(MSR.Length.ToString("X2") + "00");
            sb.Append(Common.getHexStringFromBytes(MSR));

            data = Common.getByteArray("72490306" + sb.ToString());
            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            // The listener pause and resume wrap only the send, as in emv_callbackResponsePIN.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();
            IDTechComm.cancelWaitForAdditionalData();
            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).resumeEMVListen();
            if (status != RETURN_CODE.SUCCESS)
                return status;

            if (received[0] == IDTechComm.ACK)
            {
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                return RETURN_CODE.BAD_RESPONSE;
            }
        }


        ///<summary>
        ///Description:
        ///The emvAuthenticateTransactionas command is the second command in an EMV transaction.Call this
        ///command after the emvStartTransaction command if online authentication was requested in the
        ///emv_startTransaction. Specific parameters and outcomes parameters are configured via other commands.The
        ///response is returned when emvCompleteTransaction completes without failure has been called.
        ///The callbacks method must be configured and enabled for the outcomes and requests from the app.
        ///</summary>
        public static RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV)
        {
            Debug.WriteLine("emv_authenticateTransaction: wait");

            //in auto authenticate mode, use the stored tags
            if (IDT_Device._autoAuthenticate && IDT_Device._autoAuthenticateTags != null)
            {
                // In auto-authenticate mode the stored tags replace whatever the caller passed.
                // They are copied into a new array so later changes to updatedTLV do not touch the
                // stored tags.
                updatedTLV = new byte[IDT_Device._autoAuthenticateTags.Length];
                Array.Copy(IDT_Device._autoAuthenticateTags, updatedTLV, updatedTLV.Length);
            }
            IDT_Device.emvEvent = false;

            byte[] received = new byte[1];
            byte[] data = new byte[1];

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (comm != null)
                comm.processingEMV = true;

            if (updatedTLV == null)
                updatedTLV = new byte[0];

            IDTechComm.waitForAdditionalData(false);
            // Force-online and the timeout come from what emv_startTransaction stored, not from
            // arguments. This call must therefore follow a start.
            string sForce = IDT_Device._forceOnline ? "01" : "00";
            string sTimeout = Common.getTimeout(IDT_Device._timeout);

            data = Common.getByteArray("72460502" + sForce + sTimeout + Common.getHexStringFromBytes(updatedTLV));
            if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SREDKEY, DEVICE_INTERFACE_Types.ADB).isAlternate)
            {
                // In alternate mode the same fixed tag block used by emv_startTransaction is
                // appended to the outgoing TLV. The command is then rebuilt so the block sits
                // after the force-online flag and the timeout.
                updatedTLV = Common.getByteArray(Common.getHexStringFromBytes(updatedTLV) + "DFEE1A4457DF4ADF4C849F395F349F279F029F039F349F359F1E9F539F099F41DF4D9F269F10829F369F37959A9C9F339F15DF4FDF4F9F075F255F24DF4BDFEE23DFEE25DFEE265A");

                data = Common.getByteArray("72460502" + sForce + sTimeout + Common.getHexStringFromBytes(updatedTLV));
            }

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            // The EMV listener is paused and additional-data waiting turned off so the ACK is read
            // here rather than by the callback listener.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();
            IDTechComm.waitForAdditionalData(false);
            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);
            if (status != RETURN_CODE.SUCCESS)
            {
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen();
                return status;
            }

            if (received[0] == IDTechComm.ACK)
            {
                IDT_Device.emvEvent = true;
                return status;
            }
            else if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                // An error callback is sent and the transaction cancelled before the status is
                // returned. emv_cancelTransaction itself pauses and resumes listening.
                IDT_Device.sendCallback(DeviceState.ERROR, null, null, null, (RETURN_CODE)((received[1] << 8) + received[2]));
                emv_cancelTransaction();
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                // For an unrecognised reply the cancel runs first, then the LED removal watch is
                // restarted if the LED is on, then processingEMV is lowered and listening resumed.
                IDT_Device.sendCallback(DeviceState.ERROR, null, null, null, RETURN_CODE.BAD_RESPONSE);
                emv_cancelTransaction();
                //keep flashing LED in EMV transaction
                if (IDT_Device._ledStatus > 0)
                {
                    Task.Factory.StartNew(() => IDT_Device.sharedController.device_listenForCardRemoval());
                }
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen();
                return RETURN_CODE.BAD_RESPONSE;
            }
        }


        ///<summary>
        ///Description:
        ///The emvCompleteTransaction command is the last command in an EMV transaction.It applies the issuer
        ///authentication data and issuer scripts returned from the host authorization, method call, and request
        ///results command to the card and ends the transaction.The issuer authentication fields and issuer
        ///scripts should be set with the authCardTag.As output, the tlv argument of ByRef type should not be
        ///null.
        ///</summary>
        public static RETURN_CODE emv_completeTransaction(bool commError, byte[] authCode, byte[] iad, byte[] tlvScripts, byte[] tlv)
        {
            Debug.WriteLine("emv_completeTransaction：wait");
            byte[] received = new byte[1];
            byte[] data = new byte[1];

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (comm != null)
                comm.processingEMV = true;

            // The flag is inverted: a communications error sends "00" and a normal completion
            // sends "01".
            string sError = commError ? "00" : "01";

            string sAuth = "";
            string sIad = "";
            string sScript = "";
            string sTag = "";
            // On a communications error the authorisation code, issuer authentication data and
            // scripts are all left out. Only the caller's extra tags are sent.
            if (!commError)
            {
                // Only send these if there is no Communications Error
                if (authCode != null)
                    sAuth = "8A" + authCode.Length.ToString("X2") + Common.getHexStringFromBytes(authCode);

                if (iad != null)
                    sIad = "91" + iad.Length.ToString("X2") + Common.getHexStringFromBytes(iad);

                if (tlvScripts != null)
                    sScript = Common.getHexStringFromBytes(tlvScripts);
            }
            if (tlv != null)
                sTag = Common.getHexStringFromBytes(tlv).ToUpper();

            // The search works on hex text, not TLV structure. "DFEF510101" is found even when it
            // straddles two tags, and every occurrence is removed.
            if (sTag.Contains("DFEF510101")) // check if bypass completion exist
            {
                IDT_Device._bypassCompletion = true;
                sTag = sTag.Replace("DFEF510101", ""); // the reader does not accept the extra bypass completion tag
            }

            // The field order is fixed: error flag, 8A, 91, scripts, then the caller's tags. Any
            // field that is absent is left as an empty string.
            data = Common.getByteArray("72460503" + sError + sAuth + sIad + sScript + sTag);

            if (data.Length < 2)
                return RETURN_CODE.SDK_PARAM_ERR;

            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();
            // Completion is told to continue when no response arrives, and additional-data waiting
            // is turned off before the send.
            IDTechComm.emvCallbackContinueWhenNoResponse();
            IDTechComm.waitForAdditionalData(false);
            RETURN_CODE status = IDTechComm.sendCommand(data, ref received, true);
            if (status != RETURN_CODE.SUCCESS)
            {
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen();
                return status;
            }

            
            if (received[0] == IDTechComm.ACK)
            {
                // An ACK leaves emvEvent set so the completion outcome arrives through callbacks.
                IDT_Device.emvEvent = true;
                return status;
            }

            if (IDT_Device._ledStatus > 0)
            {
                Task.Factory.StartNew(() => IDT_Device.sharedController.device_listenForCardRemoval());
            }

            if ((received.Length == 3 || received.Length == 6 || received.Length == 7) && received[0] == IDTechComm.NAK)
            {
                return (RETURN_CODE)((received[1] << 8) + received[2]);
            }
            else
            {
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen();
                return RETURN_CODE.BAD_RESPONSE;
            }
        }

        #endregion
    }
}
