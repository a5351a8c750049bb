/*
 * Supplies vector icons for buttons and maps a button's name or caption to an icon kind. Make
 * prefers PhosphorIcons and otherwise strokes path data on a 24-unit canvas. Install adds an
 * implicit Button style whose content template docks an icon to the left of the label.
 * ButtonIconConverter picks that icon through ActionKind, and ButtonLabelConverter supplies the
 * label. Buttons whose caption is exactly Aa or ● show only the icon. Avatar draws a frozen
 * placeholder avatar image in one of three colour schemes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
namespace RalriVo
{
    public static class UiIcons
    {
        /// <summary>
        /// Returns the PhosphorIcons element whenever that lookup yields one; otherwise an unlisted
        /// kind falls through to the default path data instead of failing.
        /// </summary>
        public static FrameworkElement Make(string kind, double size = 18)
        {
            FrameworkElement phosphor = PhosphorIcons.Make(kind, size);
            if (phosphor != null) return phosphor;
            string data;
            switch (kind)
            {
                case "camera": data = "M3 6h12v12H3z M15 10l6-4v12l-6-4z"; break;
                case "bell": data = "M7 10a5 5 0 0 1 10 0v4l3 3H4l3-3z M10 21h4 M12 3v2"; break;
                case "message": data = "M6 5h12a3 3 0 0 1 3 3v7a3 3 0 0 1-3 3h-7l-6 3v-5a3 3 0 0 1-2-3V8a3 3 0 0 1 3-3z M7 10h10 M7 14h6"; break;
                case "music": data = "M9,17 L9,5 L20,3 L20,15 M9,5 L9,8 L20,6 M9,17 A3,3 0 1 1 8.99,17 M20,15 A3,3 0 1 1 19.99,15"; break;
                case "game": data = "M7,7 L17,7 C22,7 25,22 20,21 L16,17 L8,17 L4,21 C-1,22 2,7 7,7 Z M6,10 L6,15 M3.5,12.5 L8.5,12.5 M16,11 L16.1,11 M19,14 L19.1,14"; break;
                case "film": data = "M3,4 L21,4 L21,20 L3,20 Z M7,4 L7,20 M17,4 L17,20 M3,8 L7,8 M3,12 L7,12 M3,16 L7,16 M17,8 L21,8 M17,12 L21,12 M17,16 L21,16"; break;
                case "moon": data = "M17,3 C6,1 0,14 9,20 C15,25 23,18 21,13 C13,17 8,9 17,3 Z"; break;
                case "heart": data = "M12,21 C-3,12 1,1 9,4 L12,7 L15,4 C23,1 27,12 12,21 Z"; break;
                case "globe": data = "M12,2 A10,10 0 1 1 11.99,2 M2,12 L22,12 M12,2 C5,7 5,17 12,22 C19,17 19,7 12,2"; break;
                case "people": data = "M8 12a3 3 0 1 0 0-6 3 3 0 0 0 0 6 M3 20v-2a5 5 0 0 1 10 0v2 M17 12a2.5 2.5 0 1 0 0-5 M17 15a4 4 0 0 1 4 4v1"; break;
                case "add": data = "M12,5 L12,19 M5,12 L19,12"; break;
                case "search": data = "M10 17a7 7 0 1 0 0-14 7 7 0 0 0 0 14 M15 15l6 6"; break;
                case "settings": data = "M10,2 L14,2 L15,5 L18,6 L21,5 L23,9 L20,11 L20,14 L23,16 L21,20 L18,19 L15,20 L14,23 L10,23 L9,20 L6,19 L3,20 L1,16 L4,14 L4,11 L1,9 L3,5 L6,6 L9,5 Z M12,8 A4,4 0 1 1 11.99,8"; break;
                case "menu": data = "M4,6 L20,6 M4,12 L20,12 M4,18 L20,18"; break;
                case "back": data = "M11,5 L4,12 L11,19 M4,12 L21,12"; break;
                case "phone": data = "M6,3 L3,6 C3,14 10,21 18,21 L21,18 L16,14 L13,17 C10,16 8,14 7,11 L10,8 Z"; break;
                case "attach": data = "M7,16 L16,7 C20,3 24,7 20,11 L11,20 C5,26 -1,20 5,14 L14,5 C17,2 21,6 18,9 L9,18 C7,20 5,18 7,16 L15,8"; break;
                case "emoji": data = "M12,3 A9,9 0 1 1 11.99,3 M8,9 L8,10 M16,9 L16,10 M7,14 C9,19 15,19 17,14"; break;
                case "send": data = "M3 5l18 7-18 7 3-7z M6 12h15"; break;
                case "mic": data = "M9 5a3 3 0 0 1 6 0v7a3 3 0 0 1-6 0z M5 11v1a7 7 0 0 0 14 0v-1 M12 19v3 M8 22h8"; break;
                case "speaker-muted": data = "M4 9h4l5-4v14l-5-4H4z M17 9l5 6 M22 9l-5 6"; break;
                case "speaker": data = "M4 9h4l5-4v14l-5-4H4z M17 9a5 5 0 0 1 0 6 M20 6a9 9 0 0 1 0 12"; break;
                case "enter": data = "M14,3 L21,3 L21,21 L14,21 M3,12 L16,12 M11,7 L16,12 L11,17"; break;
                case "leave": data = "M10,3 L3,3 L3,21 L10,21 M8,12 L21,12 M16,7 L21,12 L16,17"; break;
                case "save": data = "M4,3 L17,3 L21,7 L21,21 L4,21 Z M8,3 L8,9 L16,9 L16,3 M8,21 L8,14 L17,14 L17,21"; break;
                case "lock": data = "M7,10 L7,7 C7,0 17,0 17,7 L17,10 M4,10 L20,10 L20,22 L4,22 Z M12,14 L12,18"; break;
                case "check": data = "M5,12 L10,17 L20,6"; break;
                case "network": data = "M8,3 L16,3 L16,9 L8,9 Z M12,9 L12,14 M4,14 L20,14 M4,14 L4,17 M20,14 L20,17 M1,17 L7,17 L7,22 L1,22 Z M17,17 L23,17 L23,22 L17,22 Z"; break;
                case "copy": data = "M8,8 L21,8 L21,22 L8,22 Z M16,5 L16,2 L3,2 L3,16 L5,16"; break;
                case "font": data = "M3,19 L10,4 L17,19 M6,13 L14,13 M19,11 L19,20 M16,17 L22,17"; break;
                case "palette": data = "M12,3 C0,3 0,21 10,21 C15,21 10,16 15,16 C25,16 24,3 12,3 Z M7,9 L7.1,9 M12,6 L12.1,6 M17,9 L17.1,9"; break;
                case "close":
                    data = "M6,6 L18,18 M18,6 L6,18";
                    break;
                case "chevron":
                    data = "M6,9 L12,15 L18,9";
                    break;
                default:
                    data = "M5,12 L5.1,12 M12,12 L12.1,12 M19,12 L19.1,12";
                    break;
            }
            // Only the stroke is set, so every shape renders as an outline, 1.7 units wide on the
            // 24-unit grid, with round caps and joins.
            Path path = new Path
            {
                Data = Geometry.Parse(data),
                StrokeThickness = 1.7,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            // The stroke follows the Foreground of the nearest enclosing Button, so the icon
            // recolours whenever that Foreground changes; outside a Button the binding finds no
            // source and nothing is stroked.
            path.SetBinding(Path.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            // The fixed 24×24 canvas is the coordinate space of all the path data above, and the
            // Viewbox scales it uniformly to size. Neither layer takes hit tests, so clicks reach
            // the button.
            Canvas canvas = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
            canvas.Children.Add(path);
            return new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false };
        }
        /// <summary>
        /// Looks up a named element in the window and replaces its content with the icon; a missing
        /// name or a non-Button element is silently ignored.
        /// </summary>
        public static void Set(Window window, string name, string kind)
        {
            Button button = window.FindName(name) as Button;
            if (button != null) button.Content = Make(kind);
        }
        /// <summary>
        /// Reads the current implicit Button style at call time and builds on it, so it must run
        /// after that style is in the dictionary; if none exists, the new style has no base.
        /// </summary>
        public static void Install(ResourceDictionary resources)
        {
            Style baseStyle = resources[typeof(Button)] as Style;
            Style style = new Style(typeof(Button), baseStyle);
            // LastChildFill gives the label the remaining width while the icon stays docked left.
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.SetValue(DockPanel.LastChildFillProperty, true);
            FrameworkElementFactory icon = new FrameworkElementFactory(typeof(ContentPresenter));
            // The icon depends on both Content and Name of the nearest Button ancestor, because
            // ActionKind checks the name before the caption.
            MultiBinding iconBinding = new MultiBinding { Converter = new ButtonIconConverter() };
            iconBinding.Bindings.Add(new Binding("Content") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            iconBinding.Bindings.Add(new Binding("Name") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            icon.SetValue(DockPanel.DockProperty, Dock.Left);
            icon.SetBinding(ContentPresenter.ContentProperty, iconBinding);
            icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(icon);
            FrameworkElementFactory label = new FrameworkElementFactory(typeof(ContentPresenter));
            // A Binding without a path takes the template's data context, which in a content
            // template is the button's Content itself.
            label.SetBinding(ContentPresenter.ContentProperty, new Binding { Converter = new ButtonLabelConverter() });
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(label);
            // Setting ContentTemplate rather than Template keeps the base style's chrome and
            // changes only how the content is laid out.
            style.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = panel }));
            // Replacing the implicit key makes every Button in this dictionary's scope that has no
            // explicit Style use the icon template.
            resources[typeof(Button)] = style;
        }
        /// <summary>
        /// Resolves an icon kind in three passes: exact control names, then exact captions or their
        /// Locale.T translations, then caption substrings. A null result means no icon.
        /// </summary>
        public static string ActionKind(object content, string name)
        {
            switch (name)
            {
                case "Send": case "RoomSend": return "send";
                case "EnterRoom": case "Login": case "LoginTab": return "enter";
                case "LeaveRoom": case "VoiceEnd": return "leave";
                case "Register": case "RegisterTab": return "add";
                case "Verify": return "check";
                case "Forgot": return "lock";
                case "SettingsSave": return "save";
                case "TakeMic": case "VoiceMute": return "mic";
                case "LocalMute": return "speaker";
                case "LanRoom": return "network";
                case "JumpNew": case "RoomNew": return "chevron";
                case "RetrySend": return "save";
                case "PmTextFormat": case "RoomTextFormat": return "font";
                case "PmTextColor": case "RoomTextColor": return "palette";
                // This explicit null keeps the button without an icon even if its caption would
                // match a later pass.
                case "SelfPresence": return null;
            }

            // Only string and TextBlock content yield a caption; any other content without a name
            // match gets no icon.
            string label = content as string;
            TextBlock block = content as TextBlock;
            if (block != null) label = block.Text;
            if (label == null) return null;
            // literal and mapped are parallel arrays, where entry i of one pairs with entry i of
            // the other, so both must keep the same length and order.
            string[] literal = { "Edit profile", "Change avatar", "Choose microphone / speakers", "Manage blocked users", "Open blocked users", "Room rules and help", "Save", "Save local report", "Copy invitation", "Create invitation", "Create room invitation", "Join invitation", "End LAN session", "Message", "Add Friend", "Send Friend Request", "Submit report", "Accept call", "End call", "Mute", "Unmute", "Start audio", "Audio active", "Mute demo sender", "Unmute demo sender" };
            string[] mapped = { "people", "people", "speaker", "lock", "lock", "settings", "save", "save", "copy", "network", "network", "enter", "leave", "message", "add", "add", "send", "enter", "leave", "mic", "mic", "mic", "mic", "mic", "mic" };
            for (int i = 0; i < literal.Length; i++) if (label == literal[i] || label == Locale.T(literal[i])) return mapped[i];
            // Tokens are tried in array order, and the first one found anywhere in the caption,
            // ignoring case, decides the kind. For example, with English strings, Delete message
            // misses Copy through Clear, matches Delete and yields close.
            string[] tokens = { "Copy", "Join", "invitation", "Mute", "Unmute", "audio", "Audio", "call", "Save", "Clear", "Delete", "Remove", "Block", "blocked", "Add", "Profile", "profile", "Search", "Find", "Close", "Cancel", "End", "Accept", "Decline", "Connect", "Leave", "Enter", "Reset", "Start", "Retry", "help", "Help", "rules", "Test" };
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if ((label.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0 || label.IndexOf(Locale.T(token), StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    switch (token.ToLowerInvariant())
                    {
                        case "copy": return "copy";
                        case "join": case "accept": case "enter": return "enter";
                        case "save": case "retry": return "save";
                        case "clear": case "delete": case "remove": case "close": case "cancel": case "decline": return "close";
                        case "block": case "blocked": return "lock";
                        case "add": return "add";
                        case "profile": return "people";
                        case "search": case "find": return "search";
                        case "mute": case "unmute": case "audio": case "start": return "mic";
                        case "call": return "phone";
                        case "end": case "leave": return "leave";
                        case "connect": case "invitation": return "network";
                        // Tokens without their own case, such as help, rules, Reset and Test, land
                        // here as settings.
                        default: return "settings";
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Draws on a 48-unit grid, where a background circle of radius 23 with a 1-unit outline
        /// just fits, and two foreground shapes go on top; gold overrides dark.
        /// </summary>
        public static ImageSource Avatar(bool dark, bool gold)
        {
            DrawingGroup group = new DrawingGroup();
            SolidColorBrush bg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(gold ? "#3B3425" : (dark ? "#253953" : "#E2EAF6")));
            SolidColorBrush fg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(gold ? "#E7D3A3" : (dark ? "#C5D8EF" : "#526B90")));
            Pen pen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(gold ? "#A88A49" : (dark ? "#628CC4" : "#9AB4D8"))), 1);
            group.Children.Add(new GeometryDrawing(bg, pen, new EllipseGeometry(new Point(24, 24), 23, 23)));
            group.Children.Add(new GeometryDrawing(fg, null, new EllipseGeometry(new Point(24, 18), 7, 7)));
            group.Children.Add(new GeometryDrawing(fg, null, Geometry.Parse("M10,38 C10,23 38,23 38,38 Z")));
            // Freezing the drawing and the image makes them read-only, so one instance can be
            // shared and used from any thread.
            group.Freeze();
            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }
    }
    /// <summary>
    /// values[0] is the button's Content and values[1] is its Name, in the order Install adds the
    /// bindings.
    /// </summary>
    public sealed class ButtonIconConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string kind = UiIcons.ActionKind(values[0], values[1] as string);
            if (kind == null) return null;
            FrameworkElement icon = UiIcons.Make(kind, 16);
            // ButtonLabelConverter hides these two captions, so no gap is left after the icon;
            // other buttons get 6 units of space before the label.
            bool icononly = values[0] as string == "Aa" || values[0] as string == "●";
            icon.Margin = new Thickness(0, 0, icononly ? 0 : 6, 0);
            return icon;
        }

        public object[] ConvertBack(object value, Type[] types, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Suppresses the label for the two icon-only captions and passes every other value through
    /// unchanged.
    /// </summary>
    public sealed class ButtonLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = value as string;
            return s == "Aa" || s == "●" ? null : value;
        }

        public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
    }
}
