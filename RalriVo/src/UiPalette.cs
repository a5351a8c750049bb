/*
 * Provides theme colours and brushes, plus a contrast check that adjusts text colours until they
 * read against their background. Contrast uses sRGB relative luminance. ReadableColor blends a
 * failing colour toward white or black until the ratio reaches 4.5, and ReadableText applies this
 * to solid brushes. Controls points system colour keys and implicit menu and combo box styles at
 * the Field, Ink, Edge, Panel and Outgoing resources.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace RalriVo
{
    public static class UiPalette
    {
        /// <summary>
        /// Converts a 0–255 sRGB channel to linear light, using a straight line up to 0.04045 of
        /// full scale and a 2.4 power curve above it.
        /// </summary>
        static double Linear(byte channel)
        {
            double s = channel / 255.0;
            return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        static double Luminance(Color c) { return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B); }
        /// <summary>
        /// The ratio of the lighter luminance to the darker, each offset by 0.05. It is symmetric
        /// in its arguments and runs from 1 for equal colours to 21 for black against white.
        /// </summary>
        internal static double Contrast(Color a, Color b)
        {
            double first = Luminance(a), second = Luminance(b);
            return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
        }
        /// <summary>
        /// Example: grey (100,100,100) on black has a ratio of about 3.55, so white is the target.
        /// Step 1 gives 107 (about 3.9), step 2 gives 115 (about 4.4), and step 3 gives 123 (about
        /// 5.0), which is returned.
        /// </summary>
        internal static Color ReadableColor(Color color, Color background)
        {
            if (Contrast(color, background) >= 4.5) return color;
            byte target = Contrast(System.Windows.Media.Colors.White, background) >= Contrast(System.Windows.Media.Colors.Black, background) ? (byte)255 : (byte)0;
            for (int step = 1; step <= 20; step++)
            {
                // The steps are 5 percent each, so step 20 equals the target itself; the byte
                // casts drop any fractions.
                double amount = step / 20.0;
                Color adjusted = Color.FromRgb(
                    (byte)(color.R + (target - color.R) * amount),
                    (byte)(color.G + (target - color.G) * amount),
                    (byte)(color.B + (target - color.B) * amount));
                if (Contrast(adjusted, background) >= 4.5) return adjusted;
            }
            return target == 255 ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Black;
        }
        /// <summary>
        /// Only solid brushes are checked, and anything else is returned unchanged. When a change
        /// is needed the result is a new frozen brush; otherwise the same instance comes back.
        /// </summary>
        internal static Brush ReadableText(Brush desired, Brush background)
        {
            SolidColorBrush text = desired as SolidColorBrush, fill = background as SolidColorBrush;
            if (text == null || fill == null) return desired;
            Color safe = ReadableColor(text.Color, fill.Color);
            if (safe == text.Color) return desired;
            SolidColorBrush result = new SolidColorBrush(safe);
            result.Freeze();
            return result;
        }
        public static void Controls(ResourceDictionary resources)
        {
            // These copy whatever the named resources hold now, and a missing key copies null.
            // Unlike the DynamicResource setters below, they do not follow later replacement of
            // those keys.
            resources[SystemColors.WindowBrushKey] = resources["Field"];
            resources[SystemColors.WindowTextBrushKey] = resources["Ink"];
            resources[SystemColors.ControlBrushKey] = resources["Panel"];
            resources[SystemColors.ControlTextBrushKey] = resources["Ink"];
            resources[SystemColors.HighlightBrushKey] = resources["Outgoing"];
            resources[SystemColors.HighlightTextBrushKey] = resources["Ink"];
            foreach (Type type in new[] { typeof(ContextMenu), typeof(MenuItem), typeof(ComboBox), typeof(ComboBoxItem) })
            {
                // These styles have no BasedOn, so they replace any existing implicit style for
                // these four types in this dictionary.
                Style style = new Style(type);
                style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Field")));
                style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Ink")));
                style.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Edge")));
                if (type == typeof(ComboBox))
                {
                    style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 8, 10, 8)));
                    // The transparent ToggleButton covers the whole box and binds IsDropDownOpen
                    // two-way, so a click anywhere opens or closes the popup. The popup is at
                    // least as wide as the combo box.
                    style.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse(
                        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ComboBox'>" +
                        "<Grid><Border Background='{DynamicResource Field}' BorderBrush='{DynamicResource Edge}' BorderThickness='1' CornerRadius='7' Padding='10,8'>" +
                        "<DockPanel><TextBlock DockPanel.Dock='Right' Text='⌄' Margin='10,0,0,0'/><ContentPresenter Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/></DockPanel></Border>" +
                        "<ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='Transparent'/></ControlTemplate></ToggleButton.Template></ToggleButton>" +
                        "<Popup Name='PART_Popup' IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' AllowsTransparency='True' Focusable='False'>" +
                        "<Border Background='{DynamicResource Field}' BorderBrush='{DynamicResource Edge}' BorderThickness='1' MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' Padding='6'><ScrollViewer MaxHeight='250' CanContentScroll='True'><ItemsPresenter/></ScrollViewer></Border>" +
                        "</Popup></Grid></ControlTemplate>")));
                }
                resources[type] = style;
            }
        }
        /// <summary>
        /// Each scheme is eleven hex colours in fixed positions, and gold takes precedence over
        /// dark.
        /// </summary>
        public static string[] Colors(bool dark, bool gold = false)
        {
            if (gold) return new[] { "#0C0D0E", "#161717", "#252625", "#F4F1E7", "#BCB7A7", "#605132", "#43361C", "#D9B56E", "#F4CB67", "#DCA83E", "#211807" };
            return dark
                ? new[] { "#080F1D", "#101B2C", "#1B2940", "#EFF3FF", "#AEBCD3", "#334563", "#592BD4", "#7DBAFF", "#C2A3FF", "#713BEE", "#FFFFFF" }
                : new[] { "#EEF3FC", "#FFFFFF", "#E8EFFA", "#172540", "#516582", "#C7D4EA", "#E5DAFC", "#235B9D", "#7040B0", "#713BEE", "#FFFFFF" };
        }

        public static Brush Shell(bool dark, bool gold = false)
        {
            // The gradient runs diagonally from the top-right corner to the bottom-left, with
            // three stops, and the brush is frozen read-only.
            LinearGradientBrush brush = new LinearGradientBrush { StartPoint = new Point(1, 0), EndPoint = new Point(0, 1) };
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(gold ? "#443318" : (dark ? "#123D7A" : "#DDEAFF")), 0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(gold ? "#0C0D0E" : (dark ? "#080F1D" : "#F3F6FC")), 0.5));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(gold ? "#30250F" : (dark ? "#35205B" : "#ECE1FC")), 1));
            brush.Freeze();
            return brush;
        }
    }
}
