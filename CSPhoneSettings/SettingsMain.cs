using System.Collections.Generic;

namespace CSPhoneSettings
{
    /// <summary>
    /// The product's labels: names, addresses and texts that the other assemblies show or build
    /// paths and registry keys from. Plain neutral values; a branded build replaces this table.
    /// </summary>
    public static class SettingsMain
    {
        public static readonly Dictionary<string, string> Label = new Dictionary<string, string>
        {
            { "AppFullName", "CSPhone Desktop" },
            { "AppName", "CSPhone" },
            { "CompanyName", "CSPhone" },
            { "Email", "support@example.com" },
            { "LogoImage", "logo.png" },
            { "LogoRef", "https://www.example.com/" },
            { "MyWebAccount", "https://www.example.com/account?" },
            { "TeleWebRef", "https://www.example.com/account" },
            { "TextAbout", "CSPhone Desktop: click to call from your desktop through your desk phone." },
            { "ReuseCS10SettingsRegistryPath", @"HKEY_CURRENT_USER\Software\CSPhone\CSPhone 1.0" },
            { "ReuseCS20SettingsFilePath", "CSPhone" },
            { "ReuseCS20SettingsConfigFileName", "config.properties" },
        };
    }
}
