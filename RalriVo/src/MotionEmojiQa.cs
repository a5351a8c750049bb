using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RalriVo
{
    internal static class MotionEmojiQa
    {
        /// <summary>
        /// Shows every picker emoji in the window for a moment: the drawn faces must not fall back
        /// to text, every drawing must carry its motion, and the sheet is saved mid-motion as
        /// motion-emoji.png. The window's content is put back afterwards. A failed check throws.
        /// </summary>
        internal static async Task Check(Window window, string folder)
        {
            WrapPanel sheet = new WrapPanel { Width = 8 * 40, Margin = new Thickness(8) };
            foreach (string symbol in EmojiPicker.Symbols)
            {
                FrameworkElement art = EmojiPicker.Art(symbol, 32);
                if (MotionEmoji.Faces.Contains(symbol) && art is TextBlock) throw new Exception("Drawn emoji missing: " + symbol);
                if (!(art is TextBlock) && !(art.Resources["EmojiPlay"] is Action)) throw new Exception("Emoji motion missing: " + symbol);
                art.Margin = new Thickness(4);
                sheet.Children.Add(art);
            }
            Border host = new Border { Child = sheet };
            host.SetResourceReference(Border.BackgroundProperty, "Panel");
            object content = window.Content;
            window.Content = host;
            try
            {
                // Loaded starts each animation; the picture is taken 0.3 s into it.
                await Dispatcher.Yield(DispatcherPriority.Background);
                await Task.Delay(300);
                Save(host, Path.Combine(folder, "motion-emoji.png"));
            }
            finally { window.Content = content; }
        }
        internal static void Save(FrameworkElement visual, string file)
        {
            visual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            visual.Arrange(new Rect(visual.DesiredSize));
            visual.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(visual.ActualWidth)), Math.Max(1, (int)Math.Ceiling(visual.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            PngBitmapEncoder png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (FileStream stream = File.Create(file)) png.Save(stream);
        }
    }
}
