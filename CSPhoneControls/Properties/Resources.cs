using System.IO;

namespace CSPhoneControls.Properties
{
    /// <summary>
    /// The sounds of the tray program, embedded in this assembly under their names ("call",
    /// "mail", "ringing_pickup").
    /// </summary>
    public class Resources
    {
        private static SoundResources resourceManager = new SoundResources();

        public static SoundResources ResourceManager
        {
            get { return resourceManager; }
        }
    }

    public class SoundResources
    {
        /// <summary>
        /// A new stream over the named WAV sound, or null when there is no such sound.
        /// </summary>
        public Stream GetStream(string name)
        {
            return typeof(SoundResources).Assembly.GetManifestResourceStream(name);
        }
    }
}
