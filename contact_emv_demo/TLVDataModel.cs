/*
 * Keeps one TLV item as three raw byte lists: tag, length and value.
 */
using System.Collections.Generic;

namespace contact_emv_demo
{
    class TLVDataModel
    {
        /// <summary>
        /// Each list defaults to null, so a model built with no arguments has no tag, length or
        /// value until they are set.
        /// </summary>
        public TLVDataModel(List<byte> _tag = null,
                             List<byte> _length = null,
                             List<byte> _value = null)
        {
            tag         = _tag;
            length      = _length;
            value       = _value;
        }

        public List<byte>    tag                           { get; set; }
        public List<byte>    length                        { get; set; }
        public List<byte>    value                         { get; set; }
    }
}
