/*
 * Loads a CSV tag dictionary into one static list and answers lookups by tag string.
 * processCSVFile must run before any lookup; until then both lookups report nothing found. Loading
 * replaces the list, skips the header row and adds one entry per later row. Any exception is
 * written to debug output and swallowed, so the list keeps whatever rows were read before the
 * failure.
 */
using IDTechSDK;
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.VisualBasic.FileIO;

namespace contact_emv_demo
{
    class TLVDatabaseModel
    {
        /// <summary>
        /// Shared by every caller and replaced on each load; null until processCSVFile has run.
        /// </summary>
        public static List<TLVDatabaseModel> TLVDatabase;

        /// <summary>
        /// Any column left out reads "N/A".
        /// </summary>
        public TLVDatabaseModel(string _tag = "N/A", string _name = "N/A", string _description = "N/A", string _format = "N/A", string _minLength = "N/A", string _maxLength = "N/A")
        {
            tag                       = _tag;
            name                      = _name;
            description               = _description;
            format                    = _format;
            minLength                 = _minLength;
            maxLength                 = _maxLength;
        }

        public string                tag                                  { get; set; }
        public string                name                                 { get; set; }
        public string                description                          { get; set; }
        public string                format                               { get; set; }
        public string                minLength                            { get; set; }
        public string                maxLength                            { get; set; }

        #region Local Methods
        public static void processCSVFile()
        {
            try
            {
                parseAndStoreTLVsFromCSV();
            }
            catch (Exception ex)
            {
                handleError(ex);
            }
        }

        public static bool isInTLVDatabase(string tag)
        {
            // Matching is exact on the stored tag, so a query with spaces, such as "9F 02", is not
            // found here, although getTLVDataFromDatabase would find it.
            if (TLVDatabase == null || TLVDatabase.Count == 0) return false;

            object TLV = TLVDatabase.FirstOrDefault(TLVModelObject => TLVModelObject.tag == tag);
            if (TLV != null) return true;
            return false;
        }

        public static TLVDatabaseModel getTLVDataFromDatabase(string tag)
        {
            if (TLVDatabase == null || TLVDatabase.Count == 0  ) return null;
            // Spaces are removed from the query before matching, so "9F 02" finds a row stored as
            // "9F02"; null is returned when nothing matches.
            return TLVDatabase.FirstOrDefault(TLVModelObject => TLVModelObject.tag == tag.Replace(" ", "") );
        }

        private static void parseAndStoreTLVsFromCSV()
        {
            // The new list is assigned before the file is opened, so a missing file leaves an
            // empty list instead of a stale one.
            TLVDatabase = new List<TLVDatabaseModel>();
            // The relative path resolves against the process's current working directory.
            using (TextFieldParser csvParser = new TextFieldParser("./TAG_DATABASE.csv"))
            {
                processFileWithParser(csvParser);
            }
        }

        private static void processFileWithParser(TextFieldParser parser)
        {
            parser.TextFieldType = FieldType.Delimited;
            parser.SetDelimiters(",");
            // The first record is read and dropped here so the header line never becomes a
            // database entry.
            string[] headerFields = parser.ReadFields();
            while (!parser.EndOfData)
            {
                processTLV(headerFields, parser);
            }
        }

        private static void processTLV(string[] fields, TextFieldParser parser)
        {
            // The passed-in fields are overwritten by the next record. Every row needs at least
            // six columns; a shorter row throws, and processCSVFile's catch then stops loading at
            // that row.
            fields = parser.ReadFields();
            // The replacement character (U+FFFD) is stripped from every column.
            string tag          = fields[0].Replace("�", "");
            string name         = fields[1].Replace("�", "");
            string description  = fields[2].Replace("�", "");
            string format       = fields[3].Replace("�", "");
            string minlength    = fields[4].Replace("�", "");
            string maxLength    = fields[5].Replace("�", "");
            TLVDatabase.Add(new TLVDatabaseModel(tag, name, description, format, minlength, maxLength));
        }

        private static void handleError(Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }

        #endregion


    }
}
