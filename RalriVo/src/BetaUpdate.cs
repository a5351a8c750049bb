using System;
using System.Threading.Tasks;
using System.Windows;

namespace RalriVo
{
    /// <summary>
    /// The Help menu's update check over ManualWindowsRelease: the latest published version.
    /// </summary>
    internal static class BetaUpdate
    {
        internal static Task<Version> LatestVersionAsync() { return ManualWindowsRelease.LatestVersionAsync(); }
        /// <summary>
        /// Missing build and revision parts become 0, so "999.0.0" compares as 999.0.0.0 and
        /// "1.0.0" equals the 1.0.0.0 of the running assembly instead of counting as older.
        /// A malformed string throws, like Version.Parse.
        /// </summary>
        internal static Version Parse(string text)
        {
            Version version = Version.Parse(text);
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }
        /// <summary>
        /// An update may be applied only from an idle top-level window: not from a child window,
        /// not while it owns open child windows, and not while it is disabled by a pending login or
        /// account operation.
        /// </summary>
        internal static bool SafeToApply(Window window) { return window.IsEnabled && window.Owner == null && window.OwnedWindows.Count == 0; }
    }
}
