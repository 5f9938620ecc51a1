using System.Collections.Generic;

namespace contact_emv_demo
{
    /// <summary>
    /// A tag found in the reader's data, as its raw bytes.
    /// </summary>
    class ParsedTLVModel
    {
        public List<byte> rawData { get; set; }
    }
}
