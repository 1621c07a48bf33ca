/*
 * Shows dropped text in a rich text box and makes its hyperlinks act on phone data. Each
 * TextChanged walks the document and attaches one RequestNavigate handler to every hyperlink it
 * finds. That handler starts mailto links, copies the rest of "copy to clipboard: " links, and for
 * "click to call: " links raises OnCancelClick and then CallNumber with the rest of the address.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Windows.Controls;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;

namespace CSPhoneControls
{
    /// <summary>
    /// Interaction logic for DropPage.xaml
    /// </summary>
    public partial class DropPage : UserControl
    {
        public event EventHandler OnCancelClick;
        public event Action<string> CallNumber;

        public DropPage()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private void mClose_Click(object sender, EventArgs e)
        {
            if (OnCancelClick != null)
            {
                OnCancelClick(this, e);
            }
        }

        public void SetActiveFocus()
        {
        }
        public void SetText(string simpleString)
        {
            // The toolkit RichTextBox parses this string into the document, which raises
            // TextChanged and rewires the links.
            HtmlRichTextBox.Text = simpleString;
        }

        private void HtmlRichTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            System.Windows.Controls.RichTextBox richTB = sender as System.Windows.Controls.RichTextBox;
            if ((richTB != null)&&(richTB.Document != null))
            {
                // Only top-level blocks are searched, and lookForHyperLink descends only into
                // paragraphs and spans, so links inside lists or tables are not reached.
                foreach (Block b in richTB.Document.Blocks)
                {
                    lookForHyperLink(b);
                }
            }
        }
        /// <summary>
        /// Hyperlink is checked first because it is itself a Span; its children are not searched
        /// further.
        /// </summary>
        void lookForHyperLink(object o)
        {
            Hyperlink hl = o as Hyperlink;
            if (hl != null)
            {
                // Removing before adding keeps exactly one subscription when TextChanged revisits
                // the same link.
                hl.RequestNavigate -= new RequestNavigateEventHandler(RequestNavigateHandler);
                hl.RequestNavigate += new RequestNavigateEventHandler(RequestNavigateHandler);
                hl.ToolTip = hl.NavigateUri;
                
                return;
            }
            Span s = o as Span;
            if (s != null)
            {
                foreach (Inline i in s.Inlines)
                {
                    lookForHyperLink(i);
                }
            }
            Paragraph p = o as Paragraph;
            if (p != null)
            {
                foreach (Inline i in p.Inlines)
                {
                    lookForHyperLink(i);
                }
            }
        }
        public void RequestNavigateHandler(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                String strTextLinkAddress = e.Uri.ToString();
                // Prefixes are compared in lower case, while the text after the prefix is cut from
                // the original string and keeps its case.
                if (strTextLinkAddress.ToLower().StartsWith("mailto:"))
                {
                    Process.Start(strTextLinkAddress);
                }
                String copyprefix = "copy to clipboard: ";
                if (strTextLinkAddress.ToLower().StartsWith(copyprefix))
                {
                    string copyToClipboard = strTextLinkAddress.Substring(copyprefix.Length);
                    Clipboard.SetData(System.Windows.DataFormats.Text, copyToClipboard);
                }
                String clicktodialprefix = "click to call: ";
                if (strTextLinkAddress.ToLower().StartsWith(clicktodialprefix))
                {
                    string clickToDial = strTextLinkAddress.Substring(clicktodialprefix.Length);
                    ClickToDial(clickToDial);
                }
                // update visited color
                Hyperlink l = sender as Hyperlink;
                // Every clicked link turns navy, including ones that match no prefix; an exception
                // earlier in the handler skips this and is swallowed.
                if (l != null)
                {
                    l.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Navy);
                }
            }
            catch (Exception)
            {
            }
        }

        private void ClickToDial(string textData)
        {
            // The null sender and arguments tell listeners nothing, and the window hosting this
            // page hides on this event.
            if (OnCancelClick != null)
            {
                OnCancelClick(null, null);
            }
            if (CallNumber != null)
            {
                CallNumber(textData);
            }
        }
    }
}
