/*
 * Holds a three-part numeric version parsed from dotted text and compares it field by field to
 * decide whether the online build differs from the local one. Also defines the launcher states
 * that drive the window's controls.
 */
using System;

namespace TelreVex
{
    internal struct Version
    {
        private readonly short major;
        private readonly short minor;
        private readonly short subMinor;

        internal static Version zero = new Version(0, 0, 0);

        internal Version(short major, short minor, short subMinor)
        {
            this.major = major;
            this.minor = minor;
            this.subMinor = subMinor;
        }

        /// <summary>
        /// Missing or non-numeric parts become 0, and parts after the third are ignored. For
        /// example, "1.2" gives 1.2.0 and "1.x.3" gives 1.0.3.
        /// </summary>
        internal Version(string s)
        {
            string[] parts = s.Split('.', StringSplitOptions.None);
            short tmp;
            major = (parts.Length > 0 && short.TryParse(parts[0], out tmp)) ? tmp : (short)0;
            minor = (parts.Length > 1 && short.TryParse(parts[1], out tmp)) ? tmp : (short)0;
            subMinor = (parts.Length > 2 && short.TryParse(parts[2], out tmp)) ? tmp : (short)0;
        }

        /// <summary>
        /// This reports only inequality; it does not say which version is newer.
        /// </summary>
        internal bool IsDifferentThan(Version o) =>
            major != o.major || minor != o.minor || subMinor != o.subMinor;

        public override string ToString() => $"{major}.{minor}.{subMinor}";
    }

    internal enum LauncherStatus
    {
        ready,
        failed,
        downloadingGame,
        downloadingUpdate,
        checking,
    }
}
