using System.Windows;

namespace CSPhone
{
    /// <summary>
    /// Interaction logic for PluginApplication.xaml
    /// </summary>
    public partial class PluginApplication : Application
    {
        /// <summary>
        /// Text shown by MessageWindow; set before Run, empty means nothing to report.
        /// </summary>
        public string Message = "";

        public PluginApplication() : base()
        {
        }
    }
}
