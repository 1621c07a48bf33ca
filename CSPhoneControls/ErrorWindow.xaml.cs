using System;
using System.Windows;
using CSPhoneSettings;

namespace CSPhoneControls
{
    public partial class ErrorWindow : Window
    {
        public ErrorPage ErrorPage
        {
            get { return ErrorView; }
        }

        public ErrorWindow()
        {
            InitializeComponent();
            Title = SettingsMain.Label["AppFullName"];
        }

        private void ErrorView_CancelClick(object sender, EventArgs e)
        {
            // Unlike the pad windows, this one closes for good and cannot be shown again.
            Close();
        }
    }
}
