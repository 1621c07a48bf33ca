using System.Drawing;
using System.Reflection;

namespace CSPhone.Properties
{
    /// <summary>
    /// The tray icons, embedded from Resources\*.ico (blank placeholders until the branded icons
    /// are dropped in).
    /// </summary>
    internal static class Resources
    {
        internal static Icon logo { get { return Load("logo.ico"); } }
        internal static Icon logo_disabled_16 { get { return Load("logo_disabled_16.ico"); } }

        private static Icon Load(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CSPhone.Resources." + name))
            {
                return new Icon(stream);
            }
        }
    }
}
