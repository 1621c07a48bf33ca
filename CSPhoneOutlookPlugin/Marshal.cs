using System;

namespace CSPhone
{
    /// <summary>
    /// The add-in's Marshal.ReleaseComObject calls (OutlookMod, ContactCache) resolve here: Outlook's
    /// COM objects are released as usual; a plain .NET object (the stand-in Outlook's) holds no COM
    /// reference, so there is nothing to release, where the framework's method would throw.
    /// </summary>
    internal static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            return System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;
        }
    }
}
