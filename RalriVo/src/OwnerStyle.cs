using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalriVo
{
    /// <summary>
    /// The site owner's cosmetic: a red name and a crowned avatar ring. It follows the account ID
    /// only, never the nickname, so nobody can take it by renaming.
    /// </summary>
    internal static class OwnerStyle
    {
        const string Owner = "SiteOwner";
        /// <summary>
        /// Account IDs are unique without regard to case, so "siteowner" is the same account, while
        /// "SiteOwner_1" is another one.
        /// </summary>
        internal static bool Matches(string id) { return string.Equals(id, Owner, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The round ProfilePhoto frame. For the owner the ring turns red and a crown sits on its
        /// top-right edge; the image then lies in a Grid inside the Border instead of directly in it.
        /// </summary>
        internal static Border Frame(Image image, double size, string id)
        {
            Border frame = ProfilePhoto.Frame(image, size);
            if (!Matches(id)) return frame;
            frame.Child = null;
            Grid art = new Grid();
            art.Children.Add(image);
            art.Children.Add(new TextBlock { Text = "♛", FontSize = Math.Max(8, size * 0.34), Foreground = Gradient(Color.FromRgb(0xF4, 0xC0, 0x3E), null),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -size * 0.18, -size * 0.12, 0), IsHitTestVisible = false });
            frame.Child = art;
            frame.BorderBrush = Gradient(Color.FromRgb(0xE5, 0x39, 0x35), null);
            return frame;
        }
        internal static void Name(TextBlock block, string id) { Name(block, id, false, null); }
        /// <summary>
        /// Draws the owner's name as a red gradient whose stops stay readable (4.5:1) over the
        /// background, which is the window's Panel brush when none is given. On a selected row the
        /// highlight colours the text, so the name keeps it. Other IDs are left as they are.
        /// </summary>
        internal static void Name(TextBlock block, string id, bool selected, Brush background)
        {
            if (!Matches(id) || selected) return;
            block.FontWeight = FontWeights.SemiBold;
            block.Foreground = Gradient(Color.FromRgb(0xE5, 0x39, 0x35), background ?? block.TryFindResource("Panel") as Brush);
        }
        /// <summary>
        /// A left-to-right gradient from the given colour to a warmer one, frozen so it can be shared.
        /// </summary>
        static Brush Gradient(Color start, Brush background)
        {
            Color end = Color.FromRgb((byte)Math.Min(255, start.R + 10), (byte)Math.Min(255, start.G + 70), (byte)Math.Max(0, start.B - 20));
            SolidColorBrush fill = background as SolidColorBrush;
            if (fill != null) { start = UiPalette.ReadableColor(start, fill.Color); end = UiPalette.ReadableColor(end, fill.Color); }
            LinearGradientBrush brush = new LinearGradientBrush(start, end, 0);
            brush.Freeze();
            return brush;
        }
    }
}
