/*
 * Gives readable names to reader commands and LCD frames by their hex text. The static table is
 * searched either for entries that begin with some text or for one exact key. Both searches are
 * case-sensitive, so callers must pass hex in the same uppercase form as the keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace contact_emv_demo
{
    /// <summary>
    /// The commands the SDK sends to the reader, and the LCD frames it exchanges, by their hex prefix.
    /// </summary>
    class CommandDatabaseModel
    {
        public CommandDatabaseModel(string _command, string _commandDescription)
        {
            command = _command;
            commandDescription = _commandDescription;
        }

        public string command { get; set; }
        public string commandDescription { get; set; }

        /// <summary>
        /// Keys are 4, 6 or 8 hex digits long and none is repeated, so an exact look-up finds at
        /// most one entry.
        /// </summary>
        static readonly List<CommandDatabaseModel> commandDatabase = new List<CommandDatabaseModel>
        {
            new CommandDatabaseModel("72460101", "Retrieve Application Data"),
            new CommandDatabaseModel("72460102", "Remove Application Data"),
            new CommandDatabaseModel("72460103", "Set Application Data"),
            new CommandDatabaseModel("72460104", "Remove All Application Data"),
            new CommandDatabaseModel("72460201", "Retrieve Terminal Data"),
            new CommandDatabaseModel("72460202", "Remove Terminal Data"),
            new CommandDatabaseModel("72460203", "Set Terminal Data"),
            new CommandDatabaseModel("72460301", "Retrieve AID List"),
            new CommandDatabaseModel("72460401", "Retrieve CAPK"),
            new CommandDatabaseModel("72460402", "Remove CAPK"),
            new CommandDatabaseModel("72460403", "Set CAPK"),
            new CommandDatabaseModel("72460404", "Remove All CAPKs"),
            new CommandDatabaseModel("72460405", "Retrieve CAPK List"),
            new CommandDatabaseModel("72460501", "Start Transaction"),
            new CommandDatabaseModel("72460502", "Authenticate Transaction"),
            new CommandDatabaseModel("72460503", "Complete Transaction"),
            new CommandDatabaseModel("724606", "Cancel Transaction"),
            new CommandDatabaseModel("72460701", "Retrieve Transaction Result"),
            new CommandDatabaseModel("72460802", "Get EMV Kernel Version"),
            new CommandDatabaseModel("72460901", "Get EMV Kernel Check Value"),
            new CommandDatabaseModel("72460902", "Get EMV Configuration Check Value"),
            new CommandDatabaseModel("72468501", "Retrieve CRL List"),
            new CommandDatabaseModel("72468502", "Remove CRL"),
            new CommandDatabaseModel("72468503", "Set CRL"),
            new CommandDatabaseModel("72468504", "Remove All CRLs"),
            new CommandDatabaseModel("72530128", "Set Terminal Major Configuration"),
            new CommandDatabaseModel("497201", "LCD Display Control"),
            new CommandDatabaseModel("724901", "LCD Response"),
            new CommandDatabaseModel("72490206", "PIN Response"),
            new CommandDatabaseModel("72490306", "MSR Response"),
            new CommandDatabaseModel("5222", "Get Firmware Version"),
            new CommandDatabaseModel("524E", "Get Serial Number"),
            new CommandDatabaseModel("463E03", "Get MAC KSN"),
        };

        /// <summary>
        /// True when the argument is the start of at least one key. "7246" and the whole "72460501"
        /// both match, but "7246050100" does not, because it is longer than any key. An empty
        /// string matches every key, and null makes StartsWith throw ArgumentNullException.
        /// </summary>
        public static bool isPartOfCommandInDatabase(string hexPrefix)
        {
            return commandDatabase.Any(entry => entry.command.StartsWith(hexPrefix));
        }

        /// <summary>
        /// Needs the whole key, so a bare prefix such as "7246" gives null, as does a key not in
        /// the table. Null is turned away before the search.
        /// </summary>
        public static CommandDatabaseModel getCommandFromDatabase(string hexCommand)
        {
            if (hexCommand == null) return null;
            return commandDatabase.FirstOrDefault(entry => entry.command == hexCommand);
        }
    }
}
