/*
 * Holds one interpreted log line: its timestamp, labelled byte entries and summary.
 */
using System.Collections.Generic;

namespace contact_emv_demo
{
    class LogModel
    {
        public string summary { get; set; }
        public string timestamp { get; set; }
        public List<DataStreamModel> dataStream { get; set; }
    }
}
