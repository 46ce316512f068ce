/*
 * Measures how long it has been since the last keyboard or mouse input by asking user32 for that
 * input's tick count and subtracting it from the current tick count.
 */
using System;
using System.Runtime.InteropServices;

namespace DALNEMEX.Core
{
    /// <summary>The time since the user's last keyboard or mouse input on Windows.</summary>
    public static class IdleTimeDetector
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public static TimeSpan GetIdleTime()
        {
            // cbSize must hold the struct's size before the call.
            var lastInput = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref lastInput))
            {
                // A failed call reads as no idle time.
                return TimeSpan.Zero;
            }
            // Both counts are 32-bit milliseconds that wrap around, and the unchecked uint
            // subtraction stays right across a wrap: 5 - 4294967290 gives 11.
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - lastInput.dwTime));
        }
    }
}
