// Stands in for the RichHtmlTextBlock library (Microsoft.Windows.Controls.RichTextBox): a WPF
// RichTextBox with a settable Text in simple HTML. Only what CSPhoneControls' DropPage gives it is
// understood: <br/> starts a new paragraph, entities such as &nbsp; are decoded, and
// <a href="...">text</a> becomes a Hyperlink whose NavigateUri is the href.
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Documents;

namespace Microsoft.Windows.Controls
{
    public class RichTextBox : System.Windows.Controls.RichTextBox
    {
        private static readonly Regex lineBreak = new Regex(@"<br\s*/?>", RegexOptions.IgnoreCase);
        private static readonly Regex link = new Regex("<a\\s+href\\s*=\\s*\"([^\"]*)\"\\s*>(.*?)</a>", RegexOptions.IgnoreCase);

        private string text = "";

        public RichTextBox()
        {
            // Links react to a plain click only in a read-only box with an enabled document.
            IsReadOnly = true;
            IsDocumentEnabled = true;
        }

        /// <summary>
        /// The HTML last set. Setting it rebuilds the document in place, which raises TextChanged.
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? "";
                Document.Blocks.Clear();
                if (text.Length == 0)
                    return;

                foreach (string line in lineBreak.Split(text))
                {
                    Paragraph paragraph = new Paragraph();
                    int pos = 0;
                    foreach (Match m in link.Matches(line))
                    {
                        if (m.Index > pos)
                            paragraph.Inlines.Add(new Run(WebUtility.HtmlDecode(line.Substring(pos, m.Index - pos))));
                        Hyperlink hyperlink = new Hyperlink(new Run(WebUtility.HtmlDecode(m.Groups[2].Value)));
                        hyperlink.NavigateUri = new Uri(WebUtility.HtmlDecode(m.Groups[1].Value), UriKind.RelativeOrAbsolute);
                        paragraph.Inlines.Add(hyperlink);
                        pos = m.Index + m.Length;
                    }
                    if (pos < line.Length)
                        paragraph.Inlines.Add(new Run(WebUtility.HtmlDecode(line.Substring(pos))));
                    Document.Blocks.Add(paragraph);
                }
            }
        }
    }
}
