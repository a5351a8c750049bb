/*
 * Builds vector artwork for a fixed set of face and heart emoji and attaches a short pulse, sway
 * or bob animation to an element. Art first uses whatever VelsaVoEmojiArt.Make returns when it is
 * not null. Otherwise it draws the faces listed in Faces on a 100-by-100 canvas wrapped in a
 * Viewbox, and leaves every other symbol to HeartArt. Face drawings put their eyes on an inner
 * canvas and store that canvas's ScaleTransform under the resource key "Blink", which Attach looks
 * up to close the eyes. Attach stores its play action under "EmojiPlay", which Preview reads, so
 * Preview does nothing on an element that Attach has not set up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RalriVo;

internal static class MotionEmoji
{
    /// <summary>
    /// The symbols Art draws as faces; Art tests membership with Is, so a symbol missing here never
    /// reaches the face drawing.
    /// </summary>
    internal const string Faces = "😀😃😄😁😆😂🤣😊🙂😉😍🥰😘😎🤩🥳😇🤔🤭😴😢😭😤😡😱🥺🤗🤫🙃😅😋🤤";
    /// <summary>
    /// Frozen brushes shared by every drawing; freezing makes them read-only, so one instance can
    /// sit in many element trees.
    /// </summary>
    private static Brush Ink = Brush("#543126"), Pink = Brush("#F58A91"), White = Brush("#FFFDF4");
    private static Brush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// A substring test, so a sequence of characters that appears unbroken inside set also counts
    /// as a member.
    /// </summary>
    private static bool Is(string value, string set) => set.Contains(value);
    private static void Oval(Canvas c, double x, double y, double w, double h, Brush fill, double opacity = 1)
    {
        var e = new Ellipse
        {
            Width = w,
            Height = h,
            Fill = fill,
            Opacity = opacity
        };
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        c.Children.Add(e);
    }
    /// <summary>
    /// The path uses the WPF geometry mini-language in the canvas's 100-unit coordinates. A null
    /// fill gives a stroke-only line and a null stroke gives a filled shape; round caps and joins
    /// soften the line ends.
    /// </summary>
    private static void Shape(Canvas c, string path, Brush fill, Brush? stroke = null, double width = 3)
    {
        c.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(path),
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
    }
    /// <summary>
    /// The heart path is drawn in a 100-unit box and scaled by size/100 around its top-left corner.
    /// For example, size 24 gives a scale of .24, so the heart is about 24 units wide, starting at
    /// (x, y).
    /// </summary>
    private static void Heart(Canvas c, double x, double y, double size, Brush color)
    {
        var p = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M50,88 C-10,48 4,4 34,14 L50,30 L66,14 C96,4 110,48 50,88 Z"),
            Fill = color,
            RenderTransform = new ScaleTransform(size / 100, size / 100)
        };
        Canvas.SetLeft(p, x);
        Canvas.SetTop(p, y);
        c.Children.Add(p);
    }
    /// <summary>
    /// Draws a dark oval with a small white highlight 2 units in from its top-left. The large eye
    /// is 17 by 20 with a 6 by 7 highlight; the normal eye is 9 by 13 with a 3 by 4 highlight.
    /// </summary>
    private static void Eye(Canvas c, double x, double y, bool large = false)
    {
        double width = large ? 17 : 9,
            height = large ? 20 : 13;
        Oval(c, x, y, width, height, Ink);
        Oval(c, x + 2, y + 2, large ? 6 : 3, large ? 7 : 4, White);
    }
    /// <summary>
    /// Children are drawn in the order they are added, so later shapes such as tears, hands and
    /// hearts cover the face and mouth. The 100-unit canvas is scaled to size by the Viewbox.
    /// </summary>
    internal static FrameworkElement Art(string symbol, double size)
    {
        var atlasArt = VelsaVoEmojiArt.Make(symbol, size);
        if (atlasArt is not null) return atlasArt;
        if (!Is(symbol, Faces)) return HeartArt(symbol, size);
        var art = new Canvas { Width = 100, Height = 100, IsHitTestVisible = false };
        // Faint oval under the face that acts as a shadow.
        Oval(art, 18, 84, 64, 7, Brush("#D48424"), .16);
        var fill = new RadialGradientBrush
        {
            GradientOrigin = new System.Windows.Point(.32, .22),
            Center = new System.Windows.Point(.42, .38),
            RadiusX = .65,
            RadiusY = .7
        };
        // Three-stop radial fill with its origin toward the upper left; 😡 uses its own colours at
        // all three stops, and 😱 changes only the centre stop.
        fill.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(
            symbol == "😡" ? "#FFC093" : symbol == "😱" ? "#B8E9F7" : "#FFF1A5"), 0));
        fill.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(
            symbol == "😡" ? "#F78D58" : "#FFD164"), .55));
        fill.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(
            symbol == "😡" ? "#DD5645" : "#F3AA39"), 1));
        fill.Freeze();
        Oval(art, 10, 8, 80, 80, fill);
        Oval(art, 25, 15, 30, 10, White, .32);
        Oval(art, 19, 49, 16, 9, Pink, .35);
        Oval(art, 65, 49, 16, 9, Pink, .35);
        // Eyes go on their own canvas so the blink transform squashes only the eyes; brows and
        // mouth are added to art and keep their shape.
        var face = new Canvas { Width = 100, Height = 100 }; art.Children.Add(face);
        bool smile = Is(symbol, "😄😆😂🤣😊🥰😇🤗🤭😋");
        bool sad = Is(symbol, "😢😭🥺");
        bool wink = Is(symbol, "😉😘");
        if (symbol == "😎")
        {
            Shape(face, "M20,34 L44,34 L43,47 Q32,55 23,46 Z M56,34 L80,34 L77,46 Q67,55 57,47 Z", Brush("#243B58"), null, 3);
            Shape(face, "M43,38 Q50,34 57,38", null, Ink, 4);
            Shape(face, "M25,37 L35,37 M61,37 L70,37", null, White, 2);
        }
        else if (symbol == "😍")
        {
            Heart(face, 23, 29, 24, Brush("#EC5B75")); Heart(face, 55, 29, 24, Brush("#EC5B75"));
        }
        else if (symbol == "🤩")
        {
            Shape(face, "M34,27 L37,35 L46,36 L39,42 L40,51 L33,46 L25,50 L27,41 L21,35 L30,34 Z M67,27 L70,35 L79,36 L72,42 L73,51 L66,46 L58,50 L60,41 L54,35 L63,34 Z", Brush("#9861DC"), null, 3);
        }
        else if (symbol is "😴" or "😭")
        {
            Shape(face, "M25,40 Q34,46 42,40 M58,40 Q67,46 75,40", null, Ink, 3);
        }
        else if (smile)
        {
            Shape(face, "M24,42 Q33,29 43,42 M57,42 Q67,29 76,42", null, Ink, 3.5);
        }
        else
        {
            // 🥺 gets the large eyes, moved slightly left and up; every other face here gets the
            // normal pair at y 33.
            Eye(face, symbol == "🥺" ? 24 : 29, symbol == "🥺" ? 31 : 33, symbol == "🥺");
            if (wink) Shape(face, "M58,41 Q68,36 76,41", null, Ink, 3);
            else Eye(face, symbol == "🥺" ? 59 : 62, symbol == "🥺" ? 31 : 33, symbol == "🥺");
        }
        // Only faces drawn with plain open eyes get a blink. Closed-eye arcs, the wink,
        // sunglasses, heart eyes and star eyes are left out.
        if (!smile && !wink && symbol != "😎" && symbol != "😍" && symbol != "🤩" && symbol != "😭" && symbol != "😴")
        {
            // The blink scales vertically around (50, 40), so the eyes close toward that line
            // rather than toward the top of the canvas.
            var blink = new ScaleTransform(1, 1, 50, 40); face.RenderTransform = blink; art.Resources["Blink"] = blink;
        }
        if (Is(symbol, "😡😤")) Shape(art, "M25,29 L43,35 M57,35 L75,29", null, Ink, 4);
        if (sad) Shape(art, "M24,26 Q32,29 40,25 M60,25 Q68,29 76,26", null, Ink, 2.5);
        // Mouth chain: the first matching branch draws the only mouth, and the final else draws an
        // open grinning mouth with teeth and a tongue.
        if (Is(symbol, "😢🥺😡😤")) Shape(art, "M36,66 Q50,53 64,66", null, Ink, 3.5);
        else if (Is(symbol, "😱🤔"))
            Oval(art, symbol == "😱" ? 43 : 47, 57, symbol == "😱" ? 14 : 8, symbol == "😱" ? 21 : 9, Ink);
        else if (symbol == "😴") Oval(art, 46, 61, 8, 10, Ink);
        else if (symbol == "😘") Shape(art, "M48,57 Q61,59 51,64 Q63,69 49,70", null, Ink, 3);
        else if (Is(symbol, "🙂😊😉🥰😇🙃🤗")) Shape(art, "M34,58 Q50,76 66,58", null, Ink, 3.5);
        else
        {
            Shape(art, "M29,54 Q50,62 71,54 C69,86 31,86 29,54 Z", Ink, null, 3);
            Shape(art, "M34,58 Q50,62 66,58 L64,65 Q50,69 36,65 Z", White, null, 3);
            Oval(art, 40, 71, 23, 8, Pink);
        }
        if (symbol == "😋") Shape(art, "M49,64 L66,64 L65,74 Q58,85 50,75 Z", Pink, null, 3);
        // Tears share one vertical gradient. 🤤 gets a single drop near the mouth, the others a
        // left tear, and 😂, 🤣 and 😭 add a right tear.
        if (Is(symbol, "😂🤣😢😭😅🤤"))
        {
            var tear = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#A2E6FF"),
                (Color)ColorConverter.ConvertFromString("#56BCE8"), 90);
            Shape(art, symbol == "🤤" ? "M66,66 L70,78 Q77,90 66,89 Q60,85 66,66 Z"
                : "M20,44 L27,58 Q29,70 20,70 Q10,67 14,58 Z", tear, null, 3);
            if (Is(symbol, "😂🤣😭")) Shape(art, "M80,44 L87,58 Q91,70 81,70 Q72,69 76,58 Z", tear, null, 3);
        }
        if (Is(symbol, "🥰😘")) { Heart(art, 76, 60, 21, Brush("#EE6686")); if (symbol == "🥰") Heart(art, 2, 24, 20, Brush("#EE6686")); }
        if (symbol == "😇") { var halo = new Ellipse { Width = 58, Height = 12, Stroke = Brush("#88BFEF"), StrokeThickness = 4 }; Canvas.SetLeft(halo, 21); Canvas.SetTop(halo, 1); art.Children.Add(halo); }
        if (symbol == "😴") { var z = new TextBlock { Text = "z", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brush("#9871CF") }; Canvas.SetLeft(z, 79); Canvas.SetTop(z, 4); art.Children.Add(z); }
        // Hand ovals cover part of the mouth because they are added after it; 🤫 adds a thick
        // stroke shaped like a raised finger.
        if (Is(symbol, "🤭🤔🤫")) { Oval(art, symbol == "🤔" ? 52 : 43, 57, 24, 18, Brush("#FFE4A2")); if (symbol == "🤫") Shape(art, "M49,51 L52,42 Q56,40 58,44 L58,68", null, Brush("#FFE4A2"), 8); }
        if (symbol == "🤗") { Oval(art, 4, 65, 25, 15, Brush("#FFE4A2")); Oval(art, 71, 65, 25, 15, Brush("#FFE4A2")); }
        if (symbol == "🥳") { Shape(art, "M14,29 L22,0 L43,19 Z", Brush("#A58BE8"), null, 3); Shape(art, "M21,13 L34,20", null, White, 3); Shape(art, "M62,62 L90,72", null, Brush("#85CFC7"), 7); }
        // Rotates the whole drawing about its centre (50, 50), turning the smiling face upside
        // down.
        if (symbol == "🙃") art.RenderTransform = new RotateTransform(180, 50, 50);
        return new Viewbox { Child = art, Width = size, Height = size, IsHitTestVisible = false };
    }
    /// <summary>
    /// Returns null for a symbol not in the list, and Art passes that null on.
    /// </summary>
    private static FrameworkElement? HeartArt(string symbol, double size)
    {
        var symbols = new[] { "❤️", "🧡", "💛", "💚", "💙", "💜", "🖤", "🤍", "💕", "💖", "💔" };
        int index = Array.IndexOf(symbols, symbol);
        if (index < 0) return null;
        string[] colors = { "#F16B83", "#FA9954", "#F8CA57", "#68CFA8", "#6DA6F5", "#AF83E7", "#606A84", "#E0E7F4" };
        // The first eight symbols take the colour at their own index. Indices 8 to 10 (💕, 💖, 💔)
        // are clamped to the last entry and then replaced with a shared pink.
        var color = (Color)ColorConverter.ConvertFromString(colors[Math.Min(index, 7)]);
        if (index >= 8) color = (Color)ColorConverter.ConvertFromString("#F16B98");
        var fill = new LinearGradientBrush { StartPoint = new System.Windows.Point(.2, 0), EndPoint = new System.Windows.Point(.8, 1) };
        // The top-left stop lightens each channel, capped at 255; a red of 240 becomes 255 rather
        // than wrapping round to 14 in the byte cast.
        fill.GradientStops.Add(new GradientStop(Color.FromRgb((byte)Math.Min(255, color.R + 30), (byte)Math.Min(255, color.G + 40), (byte)Math.Min(255, color.B + 30)), 0));
        fill.GradientStops.Add(new GradientStop(color, 1));
        var art = new Canvas { Width = 100, Height = 100, IsHitTestVisible = false };
        Heart(art, 6, 9, 88, fill); Oval(art, 25, 26, 17, 7, White, .4);
        if (symbol == "💔") Shape(art, "M52,22 L43,43 L59,52 L48,76", null, Brush("#FFEFDC"), 4);
        if (symbol == "💕") Heart(art, 66, 58, 29, Brush("#F8A8C0"));
        if (symbol == "💖") Shape(art, "M76,1 L80,11 L92,15 L80,19 L76,29 L72,19 L60,15 L72,11 Z", Brush("#FFEBA1"), null, 3);
        return new Viewbox { Child = art, Width = size, Height = size, IsHitTestVisible = false };
    }
    /// <summary>
    /// Scale, rotation and translation are grouped around the element's centre so each animation
    /// can drive its own transform without replacing the others.
    /// </summary>
    internal static void Attach(FrameworkElement visual, string symbol, bool autoplay)
    {
        ScaleTransform scale = new(1, 1); RotateTransform rotate = new(); TranslateTransform move = new();
        var group = new TransformGroup(); group.Children.Add(scale); group.Children.Add(rotate); group.Children.Add(move);
        visual.RenderTransform = group; visual.RenderTransformOrigin = new System.Windows.Point(.5, .5);
        // Passing null to BeginAnimation removes the running animation, so each property goes back
        // to its base value.
        Action stop = () =>
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            move.BeginAnimation(TranslateTransform.YProperty, null);
            // The blink lookup only works when visual is the Viewbox-over-Canvas shape built by
            // Art or HeartArt and that canvas stores "Blink".
            if (visual is Viewbox view && view.Child is Canvas art && art.Resources["Blink"] is ScaleTransform blink)
                blink.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        };
        Action play = () =>
        {
            // Stopping first makes a repeat call restart from the beginning instead of stacking
            // animations.
            stop();
            // Nothing plays when the system turns off client-area animation or the element is not
            // visible.
            if (!SystemParameters.ClientAreaAnimation || !visual.IsVisible) return;
            bool heart = Is(symbol, "❤️🧡💛💚💙💜🖤🤍💕💖💔");
            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            // Hearts pulse to 110 per cent and faces to 103.5 per cent. A 0.6 second rise that
            // reverses and repeats twice lasts 2.4 seconds, and FillBehavior.Stop then returns the
            // scale to 1.
            var pulse = new DoubleAnimation(1, heart ? 1.10 : 1.035, TimeSpan.FromSeconds(.6))
            { AutoReverse = true, RepeatBehavior = new RepeatBehavior(2), FillBehavior = FillBehavior.Stop, EasingFunction = ease };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse); scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            // Listed symbols rock between -4 and 4 degrees in a 1.2 second cycle played twice,
            // again 2.4 seconds in all. Every other symbol bobs instead.
            if (Is(symbol, "😂🤣🥳👋👏🎵🎶🎉🎊"))
            {
                var sway = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.2), RepeatBehavior = new RepeatBehavior(2), FillBehavior = FillBehavior.Stop };
                sway.KeyFrames.Add(new EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero), ease));
                sway.KeyFrames.Add(new EasingDoubleKeyFrame(-4, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.3)), ease));
                sway.KeyFrames.Add(new EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.6)), ease));
                sway.KeyFrames.Add(new EasingDoubleKeyFrame(4, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.9)), ease));
                sway.KeyFrames.Add(new EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2)), ease));
                rotate.BeginAnimation(RotateTransform.AngleProperty, sway);
            }
            else move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0,
                -(double.IsNaN(visual.Height) ? visual.ActualHeight : visual.Height) * .025, TimeSpan.FromSeconds(.6))
            { AutoReverse = true, RepeatBehavior = new RepeatBehavior(2), FillBehavior = FillBehavior.Stop, EasingFunction = ease });
            if (visual is Viewbox v && v.Child is Canvas a && a.Resources["Blink"] is ScaleTransform b)
            {
                // A single blink in a 2.4 second run: the eyes stay open until 0.6 s, shut to 8
                // per cent by 0.7 s, and are open again at 0.8 s.
                var blink = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(2.4), FillBehavior = FillBehavior.Stop };
                blink.KeyFrames.Add(new LinearDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.6))));
                blink.KeyFrames.Add(new LinearDoubleKeyFrame(.08, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.7))));
                blink.KeyFrames.Add(new LinearDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.8))));
                b.BeginAnimation(ScaleTransform.ScaleYProperty, blink);
            }
        };
        // Stored so Preview can replay the animation later without holding a reference to the
        // closure.
        visual.Resources["EmojiPlay"] = play;
        // Leaving the tree or becoming hidden stops the animations; autoplay decides only whether
        // loading starts one.
        visual.Loaded += (_, _) => { if (autoplay) play(); }; visual.Unloaded += (_, _) => stop();
        visual.IsVisibleChanged += (_, _) => { if (!visual.IsVisible) stop(); };
    }
    internal static void Preview(FrameworkElement visual) { if (visual.Resources["EmojiPlay"] is Action play) play(); }
}
