namespace contact_emv_demo
{
    /// <summary>
    /// One piece of a logged frame: its hex text, what kind of piece it is, and a short description.
    /// </summary>
    class DataStreamModel
    {
        public enum DATA_TYPE { STX, DATA_LENGTH, COMMAND, RESPONSE, DATA, DATA_VALUE, LRC, CHECKSUM, ETX, RAW }

        public DataStreamModel(string _value, DATA_TYPE _type, string _context)
        {
            value = _value;
            type = _type;
            context = _context;
        }

        public string value { get; set; }
        public DATA_TYPE type { get; set; }
        public string context { get; set; }
    }
}
