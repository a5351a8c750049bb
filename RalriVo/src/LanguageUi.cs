using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RalriVo
{
    /// <summary>
    /// Connects windows to Locale: list items and static labels are written as English keys and
    /// shown in the current language, again after every change.
    /// </summary>
    internal static class LanguageUi
    {
        /// <summary>
        /// The English key of an element's main text (TextBlock.Text, string Content, Header or a
        /// window's Title) and of its ToolTip, so a later change translates from the key and not
        /// from text that is already translated. Shown holds what was written last: text the
        /// owner has written there since is its own and is left alone.
        /// </summary>
        static readonly DependencyProperty EnglishProperty = DependencyProperty.RegisterAttached("English", typeof(string), typeof(LanguageUi)),
            ShownProperty = DependencyProperty.RegisterAttached("Shown", typeof(object), typeof(LanguageUi)),
            EnglishTipProperty = DependencyProperty.RegisterAttached("EnglishTip", typeof(string), typeof(LanguageUi)),
            ShownTipProperty = DependencyProperty.RegisterAttached("ShownTip", typeof(object), typeof(LanguageUi));
        /// <summary>
        /// ItemTemplate for lists and combos whose items are English keys. The second binding
        /// only makes LanguageItemConverter run again when the language changes.
        /// </summary>
        internal static DataTemplate Items()
        {
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            MultiBinding binding = new MultiBinding { Converter = new LanguageItemConverter() };
            binding.Bindings.Add(new Binding());
            binding.Bindings.Add(new Binding(nameof(Locale.Language)) { Source = Locale.Current });
            text.SetBinding(TextBlock.TextProperty, binding);
            return new DataTemplate { VisualTree = text };
        }
        /// <summary>
        /// Translates the texts the window holds now and again on every language change while it
        /// is open. Elements added later are not picked up; their owners refresh them.
        /// </summary>
        internal static void Static(Window window)
        {
            List<DependencyObject> items = new List<DependencyObject>();
            Collect(window, items);
            Action translate = delegate { foreach (DependencyObject item in items) Translate(item); };
            translate();
            Watch(window, translate);
        }
        /// <summary>
        /// Runs refresh after every language change until the window closes. Locale.Changed is
        /// static, so the handler is removed on Closed or it would keep the window alive.
        /// </summary>
        internal static void Watch(Window window, Action refresh)
        {
            Locale.Changed += refresh;
            window.Closed += delegate { Locale.Changed -= refresh; };
        }
        /// <summary>
        /// Shows English text in the current language. If the block belongs to a window that
        /// Static watches, it follows later changes too. Text a caller has already translated is
        /// taken back to its key first.
        /// </summary>
        internal static void Text(TextBlock block, string english)
        {
            block.SetValue(EnglishProperty, Locale.UiKey(english));
            block.SetValue(ShownProperty, block.Text);
            Apply(block, TextBlock.TextProperty, EnglishProperty, ShownProperty);
        }
        static DependencyProperty TextProperty(DependencyObject item)
        {
            if (item is TextBlock) return TextBlock.TextProperty;
            if (item is Window) return Window.TitleProperty;
            if (item is HeaderedItemsControl) return HeaderedItemsControl.HeaderProperty;
            if (item is HeaderedContentControl) return HeaderedContentControl.HeaderProperty;
            return item is ContentControl ? ContentControl.ContentProperty : null;
        }
        /// <summary>
        /// Walks the logical tree, which exists before the window is shown. Bound values are
        /// left to their bindings, and UiKey recovers the English key of text that was already
        /// translated when Static runs.
        /// </summary>
        static void Collect(DependencyObject item, List<DependencyObject> items)
        {
            DependencyProperty main = TextProperty(item);
            bool found = false;
            if (main != null && item.GetValue(EnglishProperty) == null && item.GetValue(main) is string text && text.Length > 0 && !BindingOperations.IsDataBound(item, main))
            { item.SetValue(EnglishProperty, Locale.UiKey(text)); item.SetValue(ShownProperty, text); found = true; }
            if (item is FrameworkElement element && element.ToolTip is string tip && tip.Length > 0)
            { item.SetValue(EnglishTipProperty, Locale.UiKey(tip)); item.SetValue(ShownTipProperty, tip); found = true; }
            if (found || item.GetValue(EnglishProperty) != null || item is TextBlock) items.Add(item);
            foreach (object child in LogicalTreeHelper.GetChildren(item))
                if (child is DependencyObject next) Collect(next, items);
        }
        static void Translate(DependencyObject item)
        {
            Apply(item, TextProperty(item), EnglishProperty, ShownProperty);
            Apply(item, FrameworkElement.ToolTipProperty, EnglishTipProperty, ShownTipProperty);
        }
        /// <summary>
        /// Writes the key's translation unless the owner has since put other text or an element
        /// (an icon, say) there.
        /// </summary>
        static void Apply(DependencyObject item, DependencyProperty property, DependencyProperty key, DependencyProperty shown)
        {
            if (!(item.GetValue(key) is string english) || !Equals(item.GetValue(property), item.GetValue(shown))) return;
            string text = Locale.T(english);
            item.SetValue(property, text);
            item.SetValue(shown, text);
        }
    }
}
