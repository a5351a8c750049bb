/*
 * Wraps message text in a borderless, read-only RichTextBox whose copy command outputs the
 * selected text with emoji images turned back into characters. Create moves the inlines built by
 * EmojiPicker.Message into its own document, and its copy handler uses SelectedText, which reads
 * each embedded element's string Tag.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RalriVo {
  // Retains multiline rendering while text stays comfortably selectable/copyable.
  internal static class MessageView {
    internal static RichTextBox Create(string text, RoomTextFormat style, Brush foreground) {
      var visual = EmojiPicker.Message(text);
      var paragraph = new Paragraph { Margin = new Thickness(0) };
      // Each inline is detached before it is added, because a WPF inline can have only one parent.
      while (visual.Inlines.FirstInline != null) {
        var inline = visual.Inlines.FirstInline;
        visual.Inlines.Remove(inline);
        paragraph.Inlines.Add(inline);
      }
      var document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
      var block = new RichTextBox { Document = document, IsReadOnly = true, IsReadOnlyCaretVisible = false, BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0), Background = Brushes.Transparent, FontFamily = new FontFamily(style.Font), FontSize = style.Size, Foreground = foreground, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, IsTabStop = false };
      DataObject.AddCopyingHandler(block, (s, e) => {
        // Copy the exact selected string ourselves, emoji included.
        string selected = SelectedText(block);
        // With an empty selection, the default copy runs. If setting the clipboard throws, the
        // text goes into the outgoing data object instead.
        if (selected.Length > 0) {
          try { System.Windows.Clipboard.SetText(selected); e.CancelCommand(); }
          catch { e.DataObject.SetData(System.Windows.DataFormats.UnicodeText, selected); }
        }
      });
      return block;
    }
    internal static string SelectedText(RichTextBox block) {
      var value = new StringBuilder();
      var position = block.Selection.Start;
      var end = block.Selection.End;
      while (position != null && position.CompareTo(end) < 0) {
        TextPointerContext context = position.GetPointerContext(LogicalDirection.Forward);
        if (context == TextPointerContext.Text) {
          string run = position.GetTextInRun(LogicalDirection.Forward);
          // The count is capped at the distance to the selection end, so a selection that ends
          // inside a run takes only the selected part.
          int count = Math.Min(run.Length, position.GetOffsetToPosition(end));
          if (count > 0) value.Append(run.Substring(0, count));
          // Math.Max moves the pointer forward at least one position even when count is zero.
          position = position.GetPositionAtOffset(Math.Max(1, count));
        } else {
          // For a selection over "hi " and an image tagged "😀", the result is "hi 😀". Other
          // element edges add nothing.
          if (context == TextPointerContext.EmbeddedElement && position.GetAdjacentElement(LogicalDirection.Forward) is FrameworkElement element && element.Tag is string emoji) {
            value.Append(emoji);
          }
          position = position.GetNextContextPosition(LogicalDirection.Forward);
        }
      }
      return value.ToString();
    }
  }
}
