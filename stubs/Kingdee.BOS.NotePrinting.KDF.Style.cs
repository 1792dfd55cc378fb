// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting.KDF.Style): an element's style. Not the host's code; it only lets the library run here.
using System;
using System.Drawing;

namespace Kingdee.BOS.NotePrinting.KDF.Style
{
    public class StyleAttributes
    {
        public string FontName { get; private set; }
        public float FontSize { get; private set; }

        /// <summary>Copies what it needs from the font, which the caller may dispose.</summary>
        public void setFont(Font font)
        {
            FontName = font.Name;
            FontSize = font.Size;
        }
    }

    public class ShareStyleAttributes : StyleAttributes
    {
        public ShareStyleAttributes(string languageId = null)
        {
            LanguageId = languageId;
        }

        public string LanguageId { get; set; }
        public string getLanguageID() => LanguageId;
    }
}
