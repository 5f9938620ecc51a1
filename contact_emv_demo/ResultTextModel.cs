/*
 * Holds one piece of result text together with how it should be shown: line feed, bold, color,
 * hover highlight, plain or rich tooltip, and the parsed tag it came from.
 */
using System.Windows.Media;

namespace contact_emv_demo
{
    class ResultTextModel
    {
        /// <summary>
        /// Every argument is optional, so a call like new ResultTextModel("text") gives unstyled
        /// text with no tooltip that still ends with a line feed, since isAddLineFeed defaults to
        /// true and the other flags default to false.
        /// </summary>
        public ResultTextModel(string _text = null, string _tooltipText = null, bool _isAddLineFeed = true, bool _isHighlightOnHover = false, bool _isBold = false, bool _isUseRichTooltip = false, Brush _textColor = null, ParsedTLVModel _correspondingTag = null)
        {
            text = _text;
            tooltipText = _tooltipText;
            isAddLineFeed = _isAddLineFeed;
            isHighlightOnHover = _isHighlightOnHover;
            isBold = _isBold;
            isUseRichTooltip = _isUseRichTooltip;
            textColor = _textColor;
            correspondingTag = _correspondingTag;
        }

        public string        text                    { get; set; }
        public string        tooltipText             { get; set; }
        public bool          isAddLineFeed           { get; set; }
        public bool          isHighlightOnHover      { get; set; }
        public bool          isBold                  { get; set; }
        public bool          isUseRichTooltip        { get; set; }
        public Brush          textColor               { get; set; }
        public ParsedTLVModel correspondingTag        { get; set; }
    }
}
