/*
 * Hosts an options page in a dialog window that tells its caller through DialogResult whether the
 * user saved or cancelled. A separate converter turns one phone wrapper, or a sequence of them,
 * into menu items, each with a small colored bar whose background is bound to that phone's status.
 */
using System;
using System.Xaml;
using System.Windows;
using System.Windows.Data;
using CSPhoneSettings;

namespace CSPhoneControls
{
    public partial class OptionsWindow : Window
    {
        public OptionsWindow()
        {
            InitializeComponent();

            // The title comes from the settings label lookup and is set after InitializeComponent,
            // so it replaces any title given in XAML.
            Title = WindowTitle;
        }

        public string WindowTitle
        {
            get { return SettingsMain.Label["AppFullName"]; }
        }

        public OptionsPage OptionsPage
        {
            get { return OptionsView; }
        }

        private void OptionsView_CancelClick(object sender, EventArgs e)
        {
            // A false DialogResult tells the ShowDialog caller that the options were cancelled.
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void OptionsView_SaveClick(object sender, EventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }

    [ValueConversion(typeof(CSPhoneLib.Model.PhoneWrapper), typeof(System.Windows.Controls.MenuItem))]
    public sealed class PhoneWrapperToMenuItemConverter : System.Windows.Data.IValueConverter
    {
        public PhoneWrapperToMenuItemConverter() { }

        /// <summary>
        /// The XAML or code that uses this converter sets this; GetMenuItem hands it to each status
        /// binding to map a status to a brush.
        /// </summary>
        public IntToBrushConverter StatusConverter
        {
            get; set;
        }

        /// <summary>
        /// A single phone yields one MenuItem and anything else yields null. A sequence yields a
        /// list that is enumerated twice: first the phones with a status other than None, then the
        /// ones with None, each group in input order. For example, [A(None), B(Busy), C(None)]
        /// gives B, A, C.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var phone = value as CSPhoneLib.Model.PhoneWrapper;

            if (phone != null)
            {
                return GetMenuItem(phone);
            }
            else
            {
                var phones = value as System.Collections.Generic.IEnumerable<CSPhoneLib.Model.PhoneWrapper>;

                if (phones == null)
                {
                    return null;
                }

                var menuItems = new System.Collections.Generic.List<System.Windows.Controls.MenuItem>();

                foreach (var p in phones)
                {
                    if (p.PhoneStatus != CSPhoneLib.Model.PhoneStatusType.None)
                    {
                        var menuItem = GetMenuItem(p);
                        menuItems.Add(menuItem);
                    }
                }

                foreach (var p in phones)
                {
                    if (p.PhoneStatus == CSPhoneLib.Model.PhoneStatusType.None)
                    {
                        var menuItem = GetMenuItem(p);
                        menuItems.Add(menuItem);
                    }
                }

                return menuItems;
            }
        }

        private System.Windows.Controls.MenuItem GetMenuItem(CSPhoneLib.Model.PhoneWrapper p)
        {
            var menuItem = new System.Windows.Controls.MenuItem();
            // The tag carries the normalized number and the contact name as a pair, for whoever
            // handles the menu click.
            menuItem.Tag = new System.Collections.Generic.KeyValuePair<string, string>(p.NormalizedNumber, p.Contact.Name);
            menuItem.Background = System.Windows.Media.Brushes.White;
            // The header reads "Type: DisplayNumber", e.g. "Work: 555 0100", with " or " and the
            // extension added when Ext is not blank.
            menuItem.Header = p.Type + ": " + p.DisplayNumber;

            if (!string.IsNullOrWhiteSpace(p.Ext))
            {
                menuItem.Header += " or " + p.Ext;
            }

            var b = new System.Windows.Controls.Border();
            b.Width = 4;
            b.Height = 14;

            // The source is the phone itself, so the 4x14 bar's color tracks PhoneStatus as long
            // as the phone raises change notifications.
            var statusBinding = new Binding("PhoneStatus");
            statusBinding.Converter = StatusConverter;
            statusBinding.Source = p;

            b.SetBinding(System.Windows.Controls.Border.BackgroundProperty, statusBinding);


            menuItem.Icon = b;

            menuItem.VerticalContentAlignment = VerticalAlignment.Center;

            return menuItem;
        }

        /// <summary>
        /// The conversion is one-way, so nothing is converted back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
