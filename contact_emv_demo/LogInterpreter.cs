/*
 * Turns one parsed log line, a timestamp followed by two-digit hex byte strings, into a LogModel
 * of labelled DataStreamModel entries. interpret checks the bytes against the NGA frame layout.
 * interpretNGADataStream then splits the frame into STX, length, payload, LRC, checksum and ETX,
 * and hands the payload to interpretDataValue. interpretDataValue matches the longest known
 * command prefix and, for LCD display-control or LCD response commands, decodes the rest further.
 * Menu choices from a menu or language-select display control are kept in previousLCDMenu, so the
 * display control must be interpreted on the same instance before the response that answers it if
 * the chosen text is to be shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace contact_emv_demo
{
    class LogInterpreter : IInterpreter<string, LogModel> 
    {
        private List<CommandDatabaseModel> _commandDatabase;
        /// <summary>
        /// Working list for the LCD data-mode message being decoded; interpretLCDDisplayModeMessage
        /// replaces it on each call, and interpretNoKeyInputMessage and storePredefinedMessage
        /// append to it.
        /// </summary>
        private List<DataStreamModel> interpretedLCDDisplayModeMessage { get; set; }
        /// <summary>
        /// Maps a menu choice number to its line text, taken from the latest MENU or
        /// LANGUAGE_SELECT display control; it survives between interpret calls, and
        /// interpretLCDResponse reads it to name the selection.
        /// </summary>
        private Dictionary<int, string> previousLCDMenu = new Dictionary<int, string>();
        public List<CommandDatabaseModel> commandDatabase
        {
            get
            {
                return _commandDatabase;
            }
            set
            {
                _commandDatabase = value;
            }
        }

        public LogInterpreter()
        {
        }

        /// <summary>
        /// Holds one LCD display-control payload both as text and as its split hex bytes; language
        /// is filled in by interpretNoKeyInputMessage and read by storePredefinedMessage.
        /// </summary>
        private class DisplayControl
        {
            public DisplayControl(string _message, string[] _messageAsHexBytes)
            {
                this.message = _message;
                this.messageAsHexBytes = _messageAsHexBytes;
            }
            
            public string message { get; set; }
            public string[] messageAsHexBytes { get; set; }
            public string language { get; set; }
        }

        /// <summary>
        /// Expects element 0 to be the timestamp and every later element to be one hex byte; when
        /// the bytes do not form an NGA frame, only the timestamp is set and dataStream and summary
        /// stay null.
        /// </summary>
        public LogModel interpret(List<string> dataToInterpret)
        {
            LogModel logModel = new LogModel();

            logModel.timestamp = dataToInterpret[0];

            //isolate the data stream
            List<string> dataStream = dataToInterpret.GetRange(1, dataToInterpret.Count - 1);
            
            //interpret NGA
            if (isNGAProtocol(dataStream))
                logModel.dataStream = interpretNGADataStream(dataStream);

            //check if no stream
            if (logModel.dataStream == null)
                return logModel;
            
            
            string summary;
            // Entries 0 and 1 are STX and the data length, so index 2 is the first payload entry;
            // index 3 is either a second payload entry or, for a one-entry payload such as ACK,
            // the LRC.
            DataStreamModel commandDataStream = logModel.dataStream[2];
            DataStreamModel responseDataStream = logModel.dataStream[3];

            // A response at index 3 wins, as with the LCD decodes that follow their command entry;
            // otherwise index 2 is used when it is a command or response, so a bare ACK payload at
            // index 2 supplies the summary.
            if (responseDataStream.type == DataStreamModel.DATA_TYPE.RESPONSE)
                summary = responseDataStream.context;
            else if (commandDataStream.type == DataStreamModel.DATA_TYPE.COMMAND || commandDataStream.type == DataStreamModel.DATA_TYPE.RESPONSE)
                summary = commandDataStream.context;
            else
                summary = "";

            logModel.summary = summary;

            return logModel;
        }

        /// <summary>
        /// A frame is STX (02), a two-byte length sent low byte first, the payload, two more bytes,
        /// and ETX (03), so the payload length equals the byte count minus 6. Example: 02 01 00 06
        /// A1 B2 03 has 7 bytes, a declared length of 1 and an actual length of 7 - 6 = 1, so it
        /// passes.
        /// </summary>
        private bool isNGAProtocol(List<string> data)
        {
            string stx = "02";
            string etx = "03";

            //get the data length
            string lengthByte1 = data[1];
            string lengthByte2 = data[2];
            // Putting the second byte before the first reads the length low byte first: 34 12
            // gives 0x1234 = 4660.
            int expectedDatalength = int.Parse(lengthByte2 + lengthByte1, System.Globalization.NumberStyles.HexNumber);

            //get the actual data length
            int actualDataLength = data.GetRange(3, data.Count - 3).Count - 3;


            //confirm data is NGA latching
            if (data[0] == stx && data[data.Count - 1] == etx && expectedDatalength == actualDataLength)
                return true;    
            else 
                return false;
        }

        /// <summary>
        /// Assumes isNGAProtocol has passed, so the declared length fits the list. Walks indexPos
        /// through STX, length, payload, LRC, checksum and ETX, emitting one entry for each part
        /// except the payload, which can expand into several entries.
        /// </summary>
        private List<DataStreamModel> interpretNGADataStream(List<string> dataStream)
        {
            //setup returnValue
            List<DataStreamModel> interpretedDataStream = new List<DataStreamModel>();

            //get the data length
            int indexPos = 0;
            interpretedDataStream.Add(new DataStreamModel(dataStream[indexPos++], DataStreamModel.DATA_TYPE.STX, "STX"));
            
            int messageLength = int.Parse(dataStream[indexPos+1] + dataStream[indexPos], System.Globalization.NumberStyles.HexNumber);
            // C# evaluates the two indexPos++ arguments left to right, so the length entry shows
            // the bytes in stream order (low, then high) and indexPos ends on the first payload
            // byte.
            interpretedDataStream.Add(new DataStreamModel(String.Format("{0} {1}", dataStream[indexPos++], dataStream[indexPos++]), DataStreamModel.DATA_TYPE.DATA_LENGTH, "Data Length"));

            string dataValue = "";
            // Rebuilds the payload as space-separated hex with no trailing space, the form that
            // interpretDataValue and the LCD decoders split on.
            for (int dataPos = 0; dataPos < messageLength; dataPos++)
                dataValue += (dataStream[indexPos++] + (dataPos + 1 == messageLength ? "" : " "));       //make sure not last character, and add a space

            List<DataStreamModel> interpretedDataValue = interpretDataValue(dataValue);
            interpretedDataStream.AddRange(interpretedDataValue);


            interpretedDataStream.Add(new DataStreamModel(dataStream[indexPos++], DataStreamModel.DATA_TYPE.LRC, "LRC"));
            interpretedDataStream.Add(new DataStreamModel(dataStream[indexPos++], DataStreamModel.DATA_TYPE.CHECKSUM, "Checksum"));
            interpretedDataStream.Add(new DataStreamModel(dataStream[indexPos], DataStreamModel.DATA_TYPE.ETX, "ETX"));

            return interpretedDataStream;
        }

        /// <summary>
        /// Returns an ACK response entry, a single data entry when no command matches, or a command
        /// entry optionally followed by decoded or raw data entries.
        /// </summary>
        private List<DataStreamModel> interpretDataValue(string dataValue)
        {
            List<DataStreamModel> returnVal = new List<DataStreamModel>();

            //check if Data Value contains a single "06" = ACK
            const string ACK_MSG = "06";
            if (dataValue == ACK_MSG)
            {
                returnVal.Add(new DataStreamModel(dataValue, DataStreamModel.DATA_TYPE.RESPONSE, "ACK"));
                return returnVal;
            }
            

            string dataValueNoSpace = dataValue.Replace(" ", "");

            //get the command - try bytes and add 2 and try again until matches against any command with lowest and highest hex
            int commandPos = 2;
            string foundCommandMatch = null;
            string foundHexCmd = dataValueNoSpace.Substring(0, commandPos);

            // Grows the prefix one byte (two hex digits) at a time while the database accepts it,
            // keeping the last accepted prefix in foundCommandMatch; if even the first byte is
            // rejected, foundCommandMatch stays null. Example: with AA, AABB and AABBCC accepted
            // and AABBCCDD rejected, the loop exits with commandPos 8 and match AABBCC.
            while (CommandDatabaseModel.isPartOfCommandInDatabase(foundHexCmd) )
            {
                foundCommandMatch = foundHexCmd;

                //grab another hex char from datastream
                commandPos += 2;
                // Stops once the whole payload has been accepted; commandPos is then also two
                // digits past the match, so the same step back below applies.
                if (commandPos > dataValueNoSpace.Length)
                {
                    break;
                }
                foundHexCmd = dataValueNoSpace.Substring(0, commandPos);
            }

            //check if match found
            CommandDatabaseModel foundCommand = CommandDatabaseModel.getCommandFromDatabase(foundCommandMatch);
            if (foundCommand == null)
            {
                //no command match by asusmption is data
                returnVal.Add(new DataStreamModel(dataValue, DataStreamModel.DATA_TYPE.DATA_VALUE, "Data Value"));
                return returnVal;
            }

            //seperate command from data
            commandPos -= 2;
            
            // On both loop exits commandPos was two digits past the match, so after the step back
            // it equals the match length and the remainder is the command's data (from digit 6 in
            // the example). The command text comes from the database entry, not from the stream.
            string commandStr = Utils.convertStringToHexString(foundCommand.command); 
            string dataStr = Utils.convertStringToHexString(dataValueNoSpace.Substring(commandPos));


            //LCD Display Control
            string LCD_DISPLAY_CONTROL = "49 72 01";
            string LCD_RESPONSE_COMMAND = "72 49 01";
            // IndexOf == 0 means commandStr begins with these bytes, so longer commands sharing
            // the prefix take the same branch.
            if (commandStr.IndexOf(LCD_DISPLAY_CONTROL) == 0)
            {
                returnVal.Add(new DataStreamModel(commandStr, DataStreamModel.DATA_TYPE.COMMAND, foundCommand.commandDescription));

                // A command with no trailing data yields only the command entry.
                if (dataStr != "")
                {
                    List<DataStreamModel> interpretedLCDDisplayControl = interpretLCDDisplayControl(dataStr);
                    returnVal.AddRange(interpretedLCDDisplayControl);
                }
            }
            else if (commandStr.IndexOf(LCD_RESPONSE_COMMAND) == 0)
            {
                returnVal.Add(new DataStreamModel(commandStr, DataStreamModel.DATA_TYPE.COMMAND, foundCommand.commandDescription));
                
                if (dataStr != "")
                {
                    List<DataStreamModel> interpretedLCDResponse = interpretLCDResponse(dataStr);
                    returnVal.AddRange(interpretedLCDResponse);
                }
            }
            else
            {
                returnVal.Add(new DataStreamModel(commandStr, DataStreamModel.DATA_TYPE.COMMAND, foundCommand.commandDescription));

                if (dataStr != "")
                    returnVal.Add(new DataStreamModel(dataStr, DataStreamModel.DATA_TYPE.DATA, "Data"));
            }

            return returnVal;
        }

        /// <summary>
        /// Reads a two-byte length (low byte first) and a one-byte display mode; the helpers then
        /// read the mode-specific fields from index onward.
        /// </summary>
        private List<DataStreamModel> interpretLCDDisplayControl(string LCDDisplayControlMessage)
        {
            List<DataStreamModel> interpretedValue = new List<DataStreamModel>();

            //parse message into hex array
            string [] messageAsHexBytes = LCDDisplayControlMessage.Split(' ');
            DisplayControl displayControl = new DisplayControl(LCDDisplayControlMessage, messageAsHexBytes);

            int index = 0;

            //message length
            int messageLength = int.Parse(messageAsHexBytes[index + 1] + messageAsHexBytes[index], System.Globalization.NumberStyles.HexNumber);
            index += 2;

            //lcd mode
            IDTechSDK.EMV_LCD_DISPLAY_MODE lcdMode = (IDTechSDK.EMV_LCD_DISPLAY_MODE)Convert.ToInt32(messageAsHexBytes[index++], 16);
            switch (lcdMode)
            {
                case IDTechSDK.EMV_LCD_DISPLAY_MODE.MENU:
                    // Records the menu lines before labelling, so a later LCD response can be
                    // matched against them.
                    storeMenuChoices(index, displayControl);
                    interpretedValue.Add(new DataStreamModel(LCDDisplayControlMessage, DataStreamModel.DATA_TYPE.RESPONSE, LCD_RESPONSE.LCD_DISPLAY_MODE_MENU));

                    break;
                
                case IDTechSDK.EMV_LCD_DISPLAY_MODE.PROMPT:
                    interpretedValue.Add(new DataStreamModel(LCDDisplayControlMessage, DataStreamModel.DATA_TYPE.RESPONSE, "MENU_PROMPT (wait for user action)"));
                    break;

                case IDTechSDK.EMV_LCD_DISPLAY_MODE.DATA:
                    List<DataStreamModel> data = interpretLCDDisplayModeMessage(index, displayControl);
                    interpretedValue.AddRange(data);
                    break;

                case IDTechSDK.EMV_LCD_DISPLAY_MODE.LANGUAGE_SELECT:
                    // Language lists use the same layout as menus and replace the stored choices
                    // in the same way.
                    storeMenuChoices(index, displayControl);
                    interpretedValue.Add(new DataStreamModel(LCDDisplayControlMessage, DataStreamModel.DATA_TYPE.RESPONSE, LCD_RESPONSE.LCD_DISPLAY_MODE_LANGUAGE_SELECT));
                    break;
                case IDTechSDK.EMV_LCD_DISPLAY_MODE.CLEAR_SCREEN:
                    interpretedValue.Add(new DataStreamModel(LCDDisplayControlMessage, DataStreamModel.DATA_TYPE.RESPONSE, LCD_RESPONSE.LCD_DISPLAY_MODE_CLEAR_SCREEN));
                    break;

                default:
                    interpretedValue.Add(new DataStreamModel(LCDDisplayControlMessage, DataStreamModel.DATA_TYPE.DATA, "Data"));
                    break;
            }

            return interpretedValue;
        }

        /// <summary>
        /// Reads one leading byte, a two-byte length (low byte first) and the display mode, and
        /// takes the user's choice from the final byte.
        /// </summary>
        private List<DataStreamModel> interpretLCDResponse(string LCDResponse)
        {
            List<DataStreamModel> interpretedValue = new List<DataStreamModel>();

            //parse message into hex array
            string[] messageAsHexBytes = LCDResponse.Split(' ');

            int index = 0;
            string LCDResponseBytes = messageAsHexBytes[index++];

            //message length
            int messageLength = int.Parse(messageAsHexBytes[index + 1] + messageAsHexBytes[index], System.Globalization.NumberStyles.HexNumber);
            index += 2;

            //LCD Mode
            IDTechSDK.EMV_LCD_DISPLAY_MODE lcdMode = (IDTechSDK.EMV_LCD_DISPLAY_MODE)Convert.ToInt32(messageAsHexBytes[index++], 16);

            //user selection - always last bytes in hex string
            int userSelection = int.Parse(LCDResponse.Substring(LCDResponse.Length - 2), System.Globalization.NumberStyles.HexNumber);

            string modeString = getModeString(lcdMode);
            // A choice missing from previousLCDMenu gives a default pair with a null Value, so
            // only the number is shown. Example: choice byte 02 with {2: "Yes"} stored gives
            // MENU_SELECTION: 2 (Yes); with nothing stored, it gives MENU_SELECTION: 2.
            string actualMessage = previousLCDMenu.FirstOrDefault(menu => menu.Key == userSelection).Value;

            interpretedValue.Add(new DataStreamModel(LCDResponse, DataStreamModel.DATA_TYPE.RESPONSE, 
                String.Format("{0}_SELECTION: {1}", modeString, actualMessage != null ? String.Format("{0} ({1})", userSelection, actualMessage) : userSelection.ToString())));

            return interpretedValue;
        }

        /// <summary>
        /// DATA is reported as MESSAGE; CLEAR_SCREEN and any other unlisted mode give UNKNOWN.
        /// </summary>
        private string getModeString(IDTechSDK.EMV_LCD_DISPLAY_MODE mode)
        {
            switch (mode)
            {
                case IDTechSDK.EMV_LCD_DISPLAY_MODE.MENU:
                    return "MENU";
                
                case IDTechSDK.EMV_LCD_DISPLAY_MODE.PROMPT:
                    return "PROMPT";
                
                case IDTechSDK.EMV_LCD_DISPLAY_MODE.DATA:
                    return "MESSAGE";
                
                case IDTechSDK.EMV_LCD_DISPLAY_MODE.LANGUAGE_SELECT:
                    return "LANGUAGE";
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// index points just past the mode byte. Clearing first means only the latest menu or
        /// language list is kept. The three 16-bit fields are read low byte first and only move
        /// index forward; each separator character is taken from one byte.
        /// </summary>
        private void storeMenuChoices(int index, DisplayControl displayControl)
        {
            //clear choice menu
            previousLCDMenu.Clear();

            //get iconDataStringIndex
            int iconDataStringIndex = int.Parse(displayControl.messageAsHexBytes[index + 1] + displayControl.messageAsHexBytes[index], 
                                                System.Globalization.NumberStyles.HexNumber);
            index += 2;

            //get iconMetaDataIndex
            int iconMetaDataIndex = int.Parse(displayControl.messageAsHexBytes[index + 1] + displayControl.messageAsHexBytes[index],
                                                System.Globalization.NumberStyles.HexNumber);
            index += 2;

            //get separatorStringLength
            int separatorStringLength = int.Parse(displayControl.messageAsHexBytes[index + 1] + displayControl.messageAsHexBytes[index],
                                                System.Globalization.NumberStyles.HexNumber);
            index += 2;

            //store separtorString    
            string separatorString = "";
            for (int length = 0; length < separatorStringLength; length++)
                separatorString += Convert.ToChar(Convert.ToInt32(displayControl.messageAsHexBytes[index++], 16)).ToString();

            //get static message
            int staticMessageLength = int.Parse(displayControl.messageAsHexBytes[index + 1] + displayControl.messageAsHexBytes[index], System.Globalization.NumberStyles.HexNumber);
            index += 2;

            //store each line from the static message
            while (index != -1)
            {
                // processLineMessage returns the next line's index, or -1 when its end test
                // matches, which ends the loop.
                index = processLineMessage(index, displayControl);              
            }
        }

        /// <summary>
        /// Reads one line: a choice byte, then characters up to the 0x1C separator byte, which is
        /// consumed. A repeated choice number within one menu makes Dictionary.Add throw. Example:
        /// 01 41 1C stores {1: "A"}.
        /// </summary>
        private int processLineMessage(int index, DisplayControl displayControl)
        {
            //first byte is menu choice
            int menuChoice = int.Parse(displayControl.messageAsHexBytes[index++], System.Globalization.NumberStyles.HexNumber);

            //get the message in the next bytes
            string message = "";
            for (char currentChar = Convert.ToChar(Convert.ToInt32(displayControl.messageAsHexBytes[index++], 16));
                        currentChar != '\u001C';
                        currentChar = Convert.ToChar(Convert.ToInt32(displayControl.messageAsHexBytes[index++], 16)))
            {
                message += currentChar.ToString();
            }

            previousLCDMenu.Add(menuChoice, message);

            //check if this is the end
            if (index == displayControl.messageAsHexBytes.Length || index + 4 == displayControl.messageAsHexBytes.Length)
                return -1;

            return index;
        }

        /// <summary>
        /// index points just past the mode byte. The field list is replaced so that entries from an
        /// earlier message do not carry over. A nonzero two-byte prompt type means a choice is
        /// expected; zero leads to the no-key layout.
        /// </summary>
        private List<DataStreamModel> interpretLCDDisplayModeMessage(int index, DisplayControl displayControl)
        {
            interpretedLCDDisplayModeMessage = new List<DataStreamModel>(); 
            
            //get prompt type
            int promptType = int.Parse(displayControl.messageAsHexBytes[index + 1] + displayControl.messageAsHexBytes[index],
                                                System.Globalization.NumberStyles.HexNumber);
            index += 2;

            if (promptType != 0)
                interpretedLCDDisplayModeMessage.Add(new DataStreamModel(displayControl.message, DataStreamModel.DATA_TYPE.RESPONSE, "MENU_CHOICE (wait for user selection)"));
            else
                interpretNoKeyInputMessage(index, displayControl);

            return interpretedLCDDisplayModeMessage;
        }

        /// <summary>
        /// Reads a length-prefixed language string, a two-byte icon index and a one-byte message
        /// length whose 0x80 bit marks a predefined message. Example: 85 has the bit set and goes
        /// to storePredefinedMessage; 05 gives the plain MENU_MESSAGE entry.
        /// </summary>
        private void interpretNoKeyInputMessage(int index, DisplayControl displayControl)
        {            
            //get language string length
            int languageStringLength = int.Parse(displayControl.messageAsHexBytes[index + 1] + displayControl.messageAsHexBytes[index],
                                                System.Globalization.NumberStyles.HexNumber);
            index += 2;

            //store language    
            string language = "";
            for (int length = 0; length < languageStringLength; length++)
                language += Convert.ToChar(Convert.ToInt32(displayControl.messageAsHexBytes[index++], 16)).ToString();

            // Kept on displayControl because storePredefinedMessage needs it to look up the text.
            displayControl.language = language;

            //get iconDataStringIndex
            int iconDataStringIndex = int.Parse(displayControl.messageAsHexBytes[index + 1] + displayControl.messageAsHexBytes[index],
                                                System.Globalization.NumberStyles.HexNumber);
            index += 2;

            //get message string length
            int messageStringLength = int.Parse(displayControl.messageAsHexBytes[index++], System.Globalization.NumberStyles.HexNumber);

            //check if EMV_PREDEFINED_MESSAGE flag set -- means we could use predefined message
            const int EMV_PREDEFINED_MESSAGE = 0x80;
            if ((messageStringLength & EMV_PREDEFINED_MESSAGE)  == EMV_PREDEFINED_MESSAGE)
                storePredefinedMessage(index, displayControl);
            else
                interpretedLCDDisplayModeMessage.Add(new DataStreamModel(displayControl.message, DataStreamModel.DATA_TYPE.RESPONSE, "MENU_MESSAGE (display on LCD)"));
        }

        /// <summary>
        /// Turns the language string into one byte per character and uses the next byte as the
        /// message ID. Together they select text from DeviceTerminalInfo.getDisplayMessage, which
        /// is shown upper-cased in quotes after the callback label.
        /// </summary>
        private void storePredefinedMessage(int index, DisplayControl displayControl)
        {
            //convert language to byte-array
            byte[] languageBytes = displayControl.language
                .ToCharArray()                                  //string to char[]
                .Select(languageChar => Convert.ToByte(languageChar))      //foreach char convert to byte
                .ToArray();                                             //convert to byte[]

            //get message id byte
            int messageIDByte = int.Parse(displayControl.messageAsHexBytes[index++], System.Globalization.NumberStyles.HexNumber);

            string predefinedMsg = KioskIIIDemo.DeviceTerminalInfo.getDisplayMessage(languageBytes, messageIDByte);
            interpretedLCDDisplayModeMessage.Add(new DataStreamModel(displayControl.message, DataStreamModel.DATA_TYPE.RESPONSE, 
                String.Format("{0} (\"{1}\")", LCD_RESPONSE.EMV_CALLBACK_TYPE_LCD, predefinedMsg.ToUpper())));
        }

        /// <summary>
        /// Label strings used as entry descriptions for LCD display-control results.
        /// </summary>
        public static class LCD_RESPONSE
        {
            public static string LCD_DISPLAY_MODE_MENU { get { return "LCD_DISPLAY_MODE_MENU"; } }

            public static string LCD_DISPLAY_MODE_LANGUAGE_SELECT { get { return "LCD_DISPLAY_MODE_LANGUAGE_SELECT"; } }
            public static string LCD_DISPLAY_MODE_CLEAR_SCREEN { get { return "LCD_DISPLAY_MODE_CLEAR_SCREEN"; } }

            public static string EMV_CALLBACK_TYPE_LCD { get { return "EMV_CALLBACK_TYPE_LCD"; } }
        }
    }
}
