/*
 * Modifier key flags combine by bitwise OR, e.g. Ctrl|Shift = 6.
 */
using System;

namespace UnManaged
{
    [Flags]
    public enum KeyModifier
    {
        None = 0,
        Alt = 1,
        Ctrl = 2,
        Shift = 4,
        Win = 8,
        NoRepeat = 16384
    }
}
