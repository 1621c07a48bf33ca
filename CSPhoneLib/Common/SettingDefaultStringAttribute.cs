using System;

namespace CSPhone.Common
{
    /// <summary>
    /// Gives the default of a setting that SettingsContainer's own table leaves out; an assembly
    /// declares it for the settings that belong to it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class SettingDefaultStringAttribute : Attribute
    {
        public SettingType Setting { get; private set; }
        public string Value { get; private set; }

        public SettingDefaultStringAttribute(SettingType setting, string value)
        {
            Setting = setting;
            Value = value;
        }
    }
}
