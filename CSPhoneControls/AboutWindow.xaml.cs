using System;
using System.Windows;
using CSPhoneSettings;

namespace CSPhoneControls
{
    /// <summary>
    /// The About page is the window's Content, so a page handler can close the window through
    /// its Parent.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutPage AboutPage
        {
            get { return AboutView; }
        }

        public AboutWindow()
        {
            InitializeComponent();
            Title = SettingsMain.Label["AppFullName"];
        }

        private void AboutView_CancelClick(object sender, EventArgs e)
        {
            Close();
        }
    }
}
