using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace RalriVo
{
    /// <summary>
    /// Emoji in messages and the picker that puts them into a composer. Each emoji is drawn by
    /// MotionEmoji (atlas tile, drawn face or heart) or, when no art exists, shown as text; either
    /// way the element's Tag holds the emoji text so copying gives it back.
    /// </summary>
    internal sealed class EmojiPicker
    {
        /// <summary>
        /// What the picker offers: the drawn faces, the atlas hands and the hearts.
        /// </summary>
        internal static readonly string[] Symbols = Split(MotionEmoji.Faces + "👍👋👏❤️🧡💛💚💙💜🖤🤍💕💖💔");
        readonly Window owner;
        readonly Button anchor;
        readonly TextBox target;
        Popup popup;
        internal EmojiPicker(Window owner, Button anchor, TextBox target) { this.owner = owner; this.anchor = anchor; this.target = target; }
        static string[] Split(string text)
        {
            TextElementEnumerator parts = StringInfo.GetTextElementEnumerator(text);
            var list = new System.Collections.Generic.List<string>();
            while (parts.MoveNext()) list.Add(parts.GetTextElement());
            return list.ToArray();
        }
        /// <summary>
        /// Pictographs (U+1F000 and up), the symbol and dingbat blocks, and whatever the picker
        /// offers count as emoji. A lone surrogate is plain text.
        /// </summary>
        static bool IsEmoji(string part)
        {
            int code = char.IsSurrogatePair(part, 0) ? char.ConvertToUtf32(part, 0) : part[0];
            return code >= 0x1F000 || code >= 0x2600 && code <= 0x27BF || Array.IndexOf(Symbols, part) >= 0;
        }
        /// <summary>
        /// The emoji's art with its motion attached, or the emoji as text when MotionEmoji has
        /// none (the atlas hands while the atlas is absent, any emoji outside the drawn set).
        /// </summary>
        internal static FrameworkElement Art(string symbol, double size)
        {
            FrameworkElement art = MotionEmoji.Art(symbol, size);
            if (art != null) MotionEmoji.Attach(art, symbol, true);
            else art = new TextBlock { Text = symbol, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = size * 0.8, IsHitTestVisible = false };
            art.Tag = symbol;
            return art;
        }
        /// <summary>
        /// Splits text into runs and emoji containers. Text elements keep a surrogate pair and
        /// its variation selector together, so "❤️" stays one emoji.
        /// </summary>
        internal static TextBlock Message(string text)
        {
            TextBlock block = new TextBlock { TextWrapping = TextWrapping.Wrap };
            StringBuilder plain = new StringBuilder();
            foreach (string part in Split(text ?? ""))
            {
                if (!IsEmoji(part)) { plain.Append(part); continue; }
                if (plain.Length > 0) { block.Inlines.Add(new Run(plain.ToString())); plain.Clear(); }
                block.Inlines.Add(new InlineUIContainer(Art(part, 20)) { BaselineAlignment = BaselineAlignment.Center });
            }
            if (plain.Length > 0) block.Inlines.Add(new Run(plain.ToString()));
            return block;
        }
        /// <summary>
        /// Opens the picker above the button. A pick goes in at the caret (replacing any
        /// selection) and closes it; a click elsewhere closes it too.
        /// </summary>
        internal void Open()
        {
            popup = new Popup { Child = Sheet(), PlacementTarget = anchor, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true };
            popup.Closed += delegate { target.Focus(); };
            popup.IsOpen = true;
        }
        Border Sheet()
        {
            WrapPanel grid = new WrapPanel { Width = 8 * 38 };
            foreach (string symbol in Symbols)
            {
                Button pick = new Button { Content = Art(symbol, 24), ContentTemplate = null, ToolTip = symbol, Width = 38, Height = 38, Padding = new Thickness(4), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
                pick.Click += delegate { Insert(symbol); if (popup != null) popup.IsOpen = false; };
                pick.MouseEnter += delegate { MotionEmoji.Preview((FrameworkElement)pick.Content); };
                grid.Children.Add(pick);
            }
            // The popup is outside the window's tree, so it shares the window's theme brushes.
            Border sheet = new Border { Child = new ScrollViewer { Content = grid, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Padding = new Thickness(6), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Resources = owner.Resources };
            sheet.SetResourceReference(Border.BackgroundProperty, "Panel");
            sheet.SetResourceReference(Border.BorderBrushProperty, "Edge");
            return sheet;
        }
        void Insert(string symbol)
        {
            int at = target.SelectionStart;
            target.SelectedText = symbol;
            target.CaretIndex = at + symbol.Length;
            target.Focus();
        }
        /// <summary>
        /// QA: a message keeps its emoji as tagged elements between text runs, a pick lands at the
        /// caret, and the picker sheet is saved as emoji-picker.png. A failed check throws.
        /// </summary>
        internal static void Check(string folder, Window window)
        {
            TextBlock message = Message("Hi 😀❤️👍!");
            string tags = string.Concat(message.Inlines.OfType<InlineUIContainer>().Select(c => ((FrameworkElement)c.Child).Tag as string));
            if (message.Inlines.Count != 5 || tags != "😀❤️👍") throw new Exception("Emoji message failure");
            TextBox box = new TextBox { Text = "ab" };
            box.CaretIndex = 1;
            EmojiPicker picker = new EmojiPicker(window, new Button(), box);
            picker.Insert("😀");
            if (box.Text != "a😀b" || box.CaretIndex != 3) throw new Exception("Emoji insert at caret failure");
            MotionEmojiQa.Save(picker.Sheet(), Path.Combine(folder, "emoji-picker.png"));
        }
    }
}
