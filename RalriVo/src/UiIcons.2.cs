/*
 * Builds line-art icons for buttons and a default avatar image, and supplies two small voice
 * helpers. Make tries PhosphorIcons first and otherwise draws a built-in path on a 24-unit canvas
 * scaled by a Viewbox, with its stroke colour taken from the enclosing Button. Install wraps the
 * current implicit Button style in a content template. In that template ButtonIconConverter maps
 * each button's Content and Name through ActionKind to an icon, and ButtonLabelConverter hides the
 * "Aa" and "●" placeholder labels. VoiceListenGain rescales 16-bit little-endian PCM, and
 * VoiceCaptureOrder walks a ring of slots, keeping its position between Drain calls.
 */
using System;
using System.Globalization;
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
        /// The size sets the Viewbox width and height, while every built-in path is drawn in 24 by
        /// 24 units and scaled to fit.
        /// </summary>
        public static FrameworkElement Make(string kind, double size = 18)
        {
            // Only a null result falls through to the built-in shapes, so a kind known to
            // PhosphorIcons never uses the switch below.
            FrameworkElement phosphor = PhosphorIcons.Make(kind, size);
            if (phosphor != null) return phosphor;
            string data;
            switch (kind)
            {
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
                case "close": data = "M6,6 L18,18 M18,6 L6,18"; break;
                case "chevron": data = "M6,9 L12,15 L18,9"; break;
                // Any kind not listed above, including a misspelled one, gets this default shape
                // rather than an error.
                default: data = "M5,12 L5.1,12 M12,12 L12.1,12 M19,12 L19.1,12"; break;
            }
            // No Fill is set, so only outlines show. StrokeThickness is in canvas units and scales
            // with the Viewbox: at size 18 the 1.7 stroke renders about 1.7 × 18 / 24 ≈ 1.28 units
            // wide. Geometry.Parse throws if a path string is malformed.
            var path = new Path { Data = Geometry.Parse(data), StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            // The stroke follows the Foreground of the nearest ancestor Button, so the icon
            // recolours with the button's state. Outside a Button the binding finds no source and
            // the stroke stays unset.
            path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            // The canvas and Viewbox are excluded from hit testing, so the icon never becomes the
            // mouse target inside its button.
            var canvas = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
            canvas.Children.Add(path);
            return new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false };
        }
        /// <summary>
        /// Does nothing if the name is not found or does not belong to a Button. Otherwise it
        /// replaces the button's whole content with an icon at the default size of 18.
        /// </summary>
        public static void Set(Window window, string name, string kind)
        {
            var button = window.FindName(name) as Button;
            if (button != null) button.Content = Make(kind);
        }

        /// <summary>Installs an icon to the left of every ordinary text button's label, without
        /// changing any clickable button's name, content text or click handler. Installation derives
        /// from the existing Button style rather than replacing RalriVo's theme resources.</summary>
        public static void Install(ResourceDictionary resources)
        {
            // The base style is read at call time, so theme resources must already be in this
            // dictionary. If no Button style exists, the new style simply has no BasedOn.
            var baseStyle = resources[typeof(Button)] as Style;
            // Basing on the old style keeps all of its setters, and this style only adds a
            // ContentTemplate.
            var style = new Style(typeof(Button), baseStyle);
            // The icon is docked left, and LastChildFill lets the label take the remaining width.
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.SetValue(DockPanel.LastChildFillProperty, true);
            var iconHost = new FrameworkElementFactory(typeof(ContentPresenter));
            // The two bindings must stay in this order, because ButtonIconConverter reads
            // values[0] as the content and values[1] as the name.
            var icon = new MultiBinding { Converter = new ButtonIconConverter() };
            icon.Bindings.Add(new Binding("Content") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            icon.Bindings.Add(new Binding("Name") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            iconHost.SetValue(DockPanel.DockProperty, Dock.Left);
            iconHost.SetBinding(ContentPresenter.ContentProperty, icon);
            iconHost.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(iconHost);
            var label = new FrameworkElementFactory(typeof(ContentPresenter));
            // A binding with no path binds the template's data, which is the button's content. The
            // converter blanks that content only for the placeholder labels.
            label.SetBinding(ContentPresenter.ContentProperty, new Binding { Converter = new ButtonLabelConverter() });
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(label);
            style.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = panel }));
            // Overwrites the implicit Button style in this dictionary, so buttons that use the
            // implicit style pick up the template.
            resources[typeof(Button)] = style;
        }
        /// <summary>
        /// Resolves an icon kind in three stages: an exact button name, then an exact label (raw or
        /// passed through Locale.T), then a label substring. Null means no icon.
        /// </summary>
        public static string ActionKind(object content, string name)
        {
            switch (name)
            {
                case "Send":
                case "RoomSend": return "send";
                case "EnterRoom":
                case "Login":
                case "LoginTab": return "enter";
                case "LeaveRoom":
                case "VoiceEnd": return "leave";
                case "Register":
                case "RegisterTab": return "add";
                case "Verify": return "check";
                case "Forgot": return "lock";
                case "SettingsSave": return "save";
                case "TakeMic":
                case "VoiceMute": return "mic";
                case "LocalMute": return "speaker";
                case "LanRoom": return "network";
                case "JumpNew":
                case "RoomNew": return "chevron";
                case "RetrySend": return "save";
                case "PmTextFormat":
                case "RoomTextFormat": return "font";
                case "PmTextColor":
                case "RoomTextColor": return "palette";
                // Returning null here keeps this button without an icon, even if its text would
                // match a label below.
                case "SelfPresence": return null;
            }
            // Only string content or a TextBlock's Text can be matched. Any other content yields
            // null.
            string text = content as string;
            var contentLabel = content as TextBlock;
            if (contentLabel != null) text = contentLabel.Text;
            if (text == null) return null;
            // labels and kinds are parallel arrays of 25 entries each, paired by index, so an
            // insert in one needs the matching insert in the other. Matching here is exact and
            // case-sensitive: "Copy invitation" is index 8 and gives "copy".
            string[] labels = { "Edit profile", "Change avatar", "Choose microphone / speakers",
                "Manage blocked users", "Open blocked users", "Room rules and help", "Save", "Save local report", "Copy invitation", "Create invitation", "Create room invitation", "Join invitation",
                "End LAN session", "Message", "Add Friend", "Send Friend Request", "Submit report", "Accept call", "End call",
                "Mute", "Unmute", "Start audio", "Audio active", "Mute demo sender", "Unmute demo sender" };
            string[] kinds = { "people", "people", "speaker", "lock", "lock", "settings", "save", "save", "copy",
                "network", "network", "enter", "leave", "message", "add", "add", "send", "enter", "leave", "mic", "mic",
                "mic", "mic", "mic", "mic" };
            for (int i = 0; i < labels.Length; i++) if (text == labels[i] || text == Locale.T(labels[i])) return kinds[i];
            // Matching here is a case-insensitive substring search in array order, and the first
            // part found wins, even inside a longer word. For example, "Join room invitation" hits
            // "Join" before "invitation" and gives "enter", and "Clear history" hits "Clear" and
            // gives "close".
            string[] labelParts = { "Copy", "Join", "invitation", "Mute", "Unmute", "audio", "Audio", "call", "Save", "Clear", "Delete", "Remove", "Block", "blocked", "Add", "Profile", "profile",
                "Search", "Find", "Close", "Cancel", "End", "Accept", "Decline", "Connect", "Leave", "Enter", "Reset", "Start", "Retry",
                "help", "Help", "rules", "Test" };
            for (int i = 0; i < labelParts.Length; i++)
            {
                string part = labelParts[i];
                if (text.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0 && text.IndexOf(Locale.T(part), StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The parts reset, help, rules and test reach the default branch and get
                // "settings".
                switch (part.ToLowerInvariant())
                {
                    case "copy": return "copy"; case "join": case "accept": case "enter": return "enter"; case "save": case "retry": return "save";
                    case "clear": case "delete": case "remove": case "close": case "cancel": case "decline": return "close";
                    case "block": case "blocked": return "lock"; case "add": return "add"; case "profile": return "people";
                    case "search": case "find": return "search"; case "mute": case "unmute": case "audio": case "start": return "mic";
                    case "call": return "phone"; case "end": case "leave": return "leave";
                    case "connect": case "invitation": return "network"; default: return "settings";
                }
            }
            // Text that matches no name, label or part gets no icon.
            return null;
        }
        /// <summary>
        /// Draws a 48-unit avatar from a filled, outlined disc, a smaller circle and a closed
        /// curve. gold takes precedence over dark when choosing the three colours.
        /// </summary>
        public static ImageSource Avatar(bool dark, bool gold)
        {
            DrawingGroup drawing = new DrawingGroup();
            var face = new SolidColorBrush((Color)ColorConverter.ConvertFromString(gold ? "#3B3425" : dark ? "#253953" : "#E2EAF6"));
            var line = new SolidColorBrush((Color)ColorConverter.ConvertFromString(gold ? "#E7D3A3" : dark ? "#C5D8EF" : "#526B90"));
            var pen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(gold ? "#A88A49" : dark ? "#628CC4" : "#9AB4D8")), 1);
            drawing.Children.Add(new GeometryDrawing(face, pen, new EllipseGeometry(new Point(24, 24), 23, 23)));
            drawing.Children.Add(new GeometryDrawing(line, null, new EllipseGeometry(new Point(24, 18), 7, 7)));
            drawing.Children.Add(new GeometryDrawing(line, null, Geometry.Parse("M10,38 C10,23 38,23 38,38 Z")));
            // Freezing the drawing and then the image makes them immutable Freezables that can be
            // shared and used from other threads.
            drawing.Freeze();
            DrawingImage image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }
    }
    /// <summary>
    /// Builds the icon for the icon slot of the template that Install adds, given the button's
    /// content and name in that order.
    /// </summary>
    public sealed class ButtonIconConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string kind = UiIcons.ActionKind(values[0], values[1] as string);
            if (kind == null) return null;
            FrameworkElement icon = UiIcons.Make(kind, 16);
            // For the placeholder labels "Aa" and "●" the label is hidden, so the right margin
            // drops from 6 to 0 and the icon stays centred without a gap.
            bool icononly = values[0] as string == "Aa" || values[0] as string == "●";
            icon.Margin = new Thickness(0, 0, icononly ? 0 : 6, 0);
            return icon;
        }
        /// <summary>
        /// The bindings are one-way, so converting back is never supported.
        /// </summary>
        public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }
    public sealed class ButtonLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = value as string;
            // Any value other than the two placeholders passes through unchanged, including null
            // and non-string content.
            return s == "Aa" || s == "●" ? null : value;
        }
        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }

    /// <summary>A bounded signed-16-bit gain for this participant's local speaker output. 0 silences it;
    /// values above 100 soft-limit loud samples instead of clipping them hard.</summary>
    public sealed class VoiceListenGain
    {
        private int percent = 100;
        /// <summary>
        /// Accepts 0 to 200 inclusive. An out-of-range value throws and leaves the previous percent
        /// in place.
        /// </summary>
        public int Percent
        {
            get { return percent; }
            set
            {
                if (value < 0 || value > 200) throw new ArgumentOutOfRangeException("value");
                percent = value;
            }
        }
        /// <summary>
        /// Requires a non-empty byte array of even length, holding whole 16-bit samples. It always
        /// returns a new array, so the caller's buffer is never changed, even at 100 percent.
        /// </summary>
        public byte[] Process(byte[] pcm)
        {
            if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0) throw new ArgumentException("Invalid PCM");
            byte[] output = (byte[])pcm.Clone();
            if (percent == 100) return output;
            double gain = percent / 100.0;
            for (var i = 0; i < output.Length; i += 2)
            {
                // Joins the low byte and the high byte into a signed sample, scales it into the
                // range -1 to 1, and applies the gain.
                double value = ((short)(pcm[i] | (pcm[i + 1] << 8))) / 32768.0 * gain;
                double magnitude = Math.Abs(value);
                // Above 0.8 the magnitude bends toward a ceiling of 0.95 instead of growing
                // linearly. At 150 percent, a sample of 24576 (0.75) becomes 1.125, then 0.8 +
                // 0.15 × tanh(2.17) ≈ 0.946, which is about 31000. Gains of 100 percent or less
                // skip this step.
                if (percent > 100 && magnitude > 0.8) magnitude = 0.8 + 0.15 * Math.Tanh((magnitude - 0.8) / 0.15);
                int sample = (int)Math.Round(Math.Sign(value) * magnitude * 32768.0);
                // The clamp keeps the rounded value within the short range before it is split back
                // into bytes.
                sample = Math.Max(-32768, Math.Min(32767, sample));
                // Writes the low byte first, matching the read order. Masking with 0xFF also gives
                // the correct two's-complement bytes for negative samples.
                output[i] = (byte)(sample & 0xFF);
                output[i + 1] = (byte)((sample >> 8) & 0xFF);
            }
            return output;
        }
    }

    /// <summary>Consumes a fixed-slot capture in monotonic order, retaining missing slots for retry.</summary>
    public sealed class VoiceCaptureOrder
    {
        /// <summary>
        /// next persists across Drain calls, so each call resumes at the first slot not yet
        /// consumed.
        /// </summary>
        private int next;
        private readonly int count;
        public VoiceCaptureOrder(int count)
        {
            if (count < 1) throw new ArgumentOutOfRangeException("count");
            this.count = count;
        }
        /// <summary>
        /// Offers each slot at most once per call, starting at next and wrapping modulo count. For
        /// example, with count 4 and next 2, if slots 2 and 3 succeed and slot 0 fails, next ends
        /// at 0 and that slot is offered first on the following call.
        /// </summary>
        public void Drain(Func<int, bool> consume)
        {
            for (var seen = 0; seen < count; seen++)
            {
                // On a false return, next is not advanced, so the refused slot is kept for retry.
                // An exception thrown by consume also leaves next on that slot.
                if (!consume(next)) return;
                next = (next + 1) % count;
            }
        }
    }
}
