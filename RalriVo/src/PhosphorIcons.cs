// The Phosphor icon art is not in the repository, so Make finds no icon for any kind and UiIcons
// draws its own paths.
using System.Windows;

namespace RalriVo
{
    internal static class PhosphorIcons
    {
        /// <summary>
        /// Always null: UiIcons then falls back to its built-in path table.
        /// </summary>
        internal static FrameworkElement Make(string kind, double size) { return null; }
    }
}
