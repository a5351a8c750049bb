/*
 * Draws reaction emoji as vector art and animates them. Art first tries VelsaVoEmojiArt, then
 * draws the characters in Faces itself and sends every other symbol to HeartArt. Each drawing is a
 * 100-by-100 canvas inside a Viewbox scaled to the requested size. Faces that can blink store
 * their eye transform in the canvas resources under "Blink". Attach adds pulse, wiggle or bob
 * animations to the returned visual, finds that transform, and keeps a play action so Preview can
 * start it on demand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RalriVo {
  // Drawn image assets for common reactions.
  internal static class MotionEmoji {
    /// <summary>
    /// Brush freezes each colour, so the same instances can be reused by every drawing.
    /// </summary>
    private static Brush Ink = Brush("#543126"), Pink = Brush("#F58A91"), White = Brush("#FFFDF4");
    private const string Faces = "😀😃😄😁😆😂🤣😊🙂😉😍🥰😘😎🤩🥳😇🤔🤭😴😢😭😤😡😱🥺🤗🤫🙃😅😋🤤";
    private static Brush Brush(string hex) { var item = new SolidColorBrush((Color) ColorConverter.ConvertFromString(hex)); item.Freeze(); return item; }
    /// <summary>
    /// Membership is a substring test, so multi-character symbols, such as a heart with its
    /// variation selector, match like single ones.
    /// </summary>
    private static bool Is(string value, string set) { return set.Contains(value); }
    private static void Oval(Canvas c, double x, double y, double w, double h, Brush fill, double opacity = 1) {
      var e = new Ellipse { Width = w, Height = h, Fill = fill, Opacity = opacity }; Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e);
    }
    private static void Shape(Canvas c, string path, Brush fill, Brush stroke = null, double width = 3) {
      c.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(path), Fill = fill, Stroke = stroke, StrokeThickness = width, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round });
    }
    /// <summary>
    /// The outline is drawn in a 100-unit box and scaled by size/100, so size 24 draws it at 0.24
    /// scale.
    /// </summary>
    private static void Heart(Canvas c, double x, double y, double size, Brush color) {
      var heart = new System.Windows.Shapes.Path { Data = Geometry.Parse("M50,88 C-10,48 4,4 34,14 L50,30 L66,14 C96,4 110,48 50,88 Z"), Fill = color, RenderTransform = new ScaleTransform(size / 100, size / 100) };
      Canvas.SetLeft(heart, x); Canvas.SetTop(heart, y); c.Children.Add(heart);
    }
    /// <summary>
    /// Large eyes are 17 by 20 with a 6 by 7 highlight, and small ones are 9 by 13 with a 3 by 4
    /// highlight. The highlight is inset 2 units.
    /// </summary>
    private static void Eye(Canvas c, double x, double y, bool large = false) {
      double w = large ? 17 : 9, h = large ? 20 : 13; Oval(c, x, y, w, h, Ink); Oval(c, x + 2, y + 2, large ? 6 : 3, large ? 7 : 4, White);
    }
    /// <summary>
    /// All coordinates below are in the canvas's 100-unit space. HeartArt returns null for symbols
    /// it does not list, so unknown symbols give null.
    /// </summary>
    internal static FrameworkElement Art(string symbol, double size) {
      // Special visuals live in their own drawing module. It returns null for
      // every other reaction, at which point the face/heart renderer below
      // provides the normal fallback.
      FrameworkElement special = VelsaVoEmojiArt.Make(symbol, size);
      if (special != null) return special;
      if (!Is(symbol, Faces)) return HeartArt(symbol, size);
      var c = new Canvas { Width = 100, Height = 100, IsHitTestVisible = false };
      Oval(c, 18, 84, 64, 7, Brush("#D48424"), .16);
      var face = new RadialGradientBrush { GradientOrigin = new Point(.32, .22), Center = new Point(.42, .38), RadiusX = .65, RadiusY = .7 };
      // The angry face changes all three gradient stops, while the screaming face changes only the
      // lightest one.
      face.GradientStops.Add(new GradientStop((Color) ColorConverter.ConvertFromString(symbol == "😡" ? "#FFC093" : symbol == "😱" ? "#B8E9F7" : "#FFF1A5"), 0));
      face.GradientStops.Add(new GradientStop((Color) ColorConverter.ConvertFromString(symbol == "😡" ? "#F78D58" : "#FFD164"), .55));
      face.GradientStops.Add(new GradientStop((Color) ColorConverter.ConvertFromString(symbol == "😡" ? "#DD5645" : "#F3AA39"), 1));
      face.Freeze();
      Oval(c, 10, 8, 80, 80, face); Oval(c, 25, 15, 30, 10, White, .32); Oval(c, 19, 49, 16, 9, Pink, .35); Oval(c, 65, 49, 16, 9, Pink, .35);

      // The eyes get their own full-size canvas so that one transform can squash all of them
      // during a blink.
      var eyes = new Canvas { Width = 100, Height = 100 }; c.Children.Add(eyes);
      // These flags choose the eye style, decide which faces blink, and select the brows, mouths
      // and tears further down.
      bool closedSmile = Is(symbol, "😄😆😂🤣😊🥰😇🤗🤭😋"), sad = Is(symbol, "😢😭🥺"), wink = Is(symbol, "😉😘");
      if (symbol == "😎") {
        Shape(eyes, "M20,34 L44,34 L43,47 Q32,55 23,46 Z M56,34 L80,34 L77,46 Q67,55 57,47 Z", Brush("#243B58"), null, 3);
        Shape(eyes, "M43,38 Q50,34 57,38", null, Ink, 4); Shape(eyes, "M25,37 L35,37 M61,37 L70,37", null, White, 2);
      } else if (symbol == "😍") {
        Heart(eyes, 23, 29, 24, Brush("#EC5B75")); Heart(eyes, 55, 29, 24, Brush("#EC5B75"));
      } else if (symbol == "🤩") {
        Shape(eyes, "M34,27 L37,35 L46,36 L39,42 L40,51 L33,46 L25,50 L27,41 L21,35 L30,34 Z M67,27 L70,35 L79,36 L72,42 L73,51 L66,46 L58,50 L60,41 L54,35 L63,34 Z", Brush("#9861DC"), null, 3);
      } else if (symbol == "😴" || symbol == "😭") {
        Shape(eyes, "M25,40 Q34,46 42,40 M58,40 Q67,46 75,40", null, Ink, 3);
      } else if (closedSmile) {
        Shape(eyes, "M24,42 Q33,29 43,42 M57,42 Q67,29 76,42", null, Ink, 3.5);
      } else {
        // Pleading eyes use the large size at a higher, wider spot. A wink replaces only the right
        // eye with an arc.
        Eye(eyes, symbol == "🥺" ? 24 : 29, symbol == "🥺" ? 31 : 33, symbol == "🥺");
        if (wink) Shape(eyes, "M58,41 Q68,36 76,41", null, Ink, 3); else Eye(eyes, symbol == "🥺" ? 59 : 62, symbol == "🥺" ? 31 : 33, symbol == "🥺");
      }
      // The centre (50, 40) is on the eye row, so scaling Y closes the eyes in place instead of
      // sliding them down.
      var blink = new ScaleTransform(1, 1, 50, 40);
      // Only faces with open eyes get this transform, and only these faces blink in Attach.
      if (!closedSmile && !wink && symbol != "😎" && symbol != "😍" && symbol != "🤩" && symbol != "😭" && symbol != "😴") { eyes.RenderTransform = blink; c.Resources["Blink"] = blink; }

      if (Is(symbol, "😡😤")) Shape(c, "M25,29 L43,35 M57,35 L75,29", null, Ink, 4);
      if (sad) Shape(c, "M24,26 Q32,29 40,25 M60,25 Q68,29 76,26", null, Ink, 2.5);
      // The first matching group picks the mouth: a frown, a round mouth sized for 😱 or 🤔, a small
      // one for 😴, a kiss, a smile, or otherwise a wide open mouth.
      if (Is(symbol, "😢🥺😡😤")) Shape(c, "M36,66 Q50,53 64,66", null, Ink, 3.5);
      else if (Is(symbol, "😱🤔")) Oval(c, symbol == "😱" ? 43 : 47, 57, symbol == "😱" ? 14 : 8, symbol == "😱" ? 21 : 9, Ink);
      else if (symbol == "😴") Oval(c, 46, 61, 8, 10, Ink);
      else if (symbol == "😘") Shape(c, "M48,57 Q61,59 51,64 Q63,69 49,70", null, Ink, 3);
      else if (Is(symbol, "🙂😊😉🥰😇🙃🤗")) Shape(c, "M34,58 Q50,76 66,58", null, Ink, 3.5);
      else { Shape(c, "M29,54 Q50,62 71,54 C69,86 31,86 29,54 Z", Ink, null, 3); Shape(c, "M34,58 Q50,62 66,58 L64,65 Q50,69 36,65 Z", White, null, 3); Oval(c, 40, 71, 23, 8, Pink); }
      if (symbol == "😋") Shape(c, "M49,64 L66,64 L65,74 Q58,85 50,75 Z", Pink, null, 3);
      // 🤤 gets a single drop near the mouth instead of the left tear. 😂, 🤣 and 😭 also get a right
      // tear.
      if (Is(symbol, "😂🤣😢😭😅🤤")) {
        var tears = new LinearGradientBrush((Color) ColorConverter.ConvertFromString("#A2E6FF"), (Color) ColorConverter.ConvertFromString("#56BCE8"), 90);
        bool drop = symbol == "🤤"; Shape(c, drop ? "M66,66 L70,78 Q77,90 66,89 Q60,85 66,66 Z" : "M20,44 L27,58 Q29,70 20,70 Q10,67 14,58 Z", tears, null, 3);
        if (Is(symbol, "😂🤣😭")) Shape(c, "M80,44 L87,58 Q91,70 81,70 Q72,69 76,58 Z", tears, null, 3);
      }
      if (Is(symbol, "🥰😘")) { Heart(c, 76, 60, 21, Brush("#EE6686")); if (symbol == "🥰") Heart(c, 2, 24, 20, Brush("#EE6686")); }
      if (symbol == "😇") { var halo = new Ellipse { Width = 58, Height = 12, Stroke = Brush("#88BFEF"), StrokeThickness = 4 }; Canvas.SetLeft(halo, 21); Canvas.SetTop(halo, 1); c.Children.Add(halo); }
      if (symbol == "😴") { var z = new TextBlock { Text = "z", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brush("#9871CF") }; Canvas.SetLeft(z, 79); Canvas.SetTop(z, 4); c.Children.Add(z); }
      if (Is(symbol, "🤭🤔🤫")) { Oval(c, symbol == "🤔" ? 52 : 43, 57, 24, 18, Brush("#FFE4A2")); if (symbol == "🤫") Shape(c, "M49,51 L52,42 Q56,40 58,44 L58,68", null, Brush("#FFE4A2"), 8); }
      if (symbol == "🤗") { Oval(c, 4, 65, 25, 15, Brush("#FFE4A2")); Oval(c, 71, 65, 25, 15, Brush("#FFE4A2")); }
      if (symbol == "🥳") { Shape(c, "M14,29 L22,0 L43,19 Z", Brush("#A58BE8"), null, 3); Shape(c, "M21,13 L34,20", null, White, 3); Shape(c, "M62,62 L90,72", null, Brush("#85CFC7"), 7); }
      // The canvas turns 180 degrees about its centre. Attach transforms the outer Viewbox, so the
      // two transforms do not clash.
      if (symbol == "🙃") c.RenderTransform = new RotateTransform(180, 50, 50);
      return new Viewbox { Child = c, Width = size, Height = size, IsHitTestVisible = false };
    }
    /// <summary>
    /// The first eight hearts each have their own colour. 💕, 💖 and 💔 (index 8 and above) share one
    /// pink, and Math.Min keeps the index inside the eight-entry array before that override.
    /// </summary>
    private static FrameworkElement HeartArt(string symbol, double size) {
      string[] order = { "❤️", "🧡", "💛", "💚", "💙", "💜", "🖤", "🤍", "💕", "💖", "💔" };
      int index = Array.IndexOf(order, symbol);
      if (index < 0) return null;
      string[] colors = { "#F16B83", "#FA9954", "#F8CA57", "#68CFA8", "#6DA6F5", "#AF83E7", "#606A84", "#E0E7F4" };
      Color color = (Color) ColorConverter.ConvertFromString(colors[Math.Min(index, 7)]);
      if (index >= 8) color = (Color) ColorConverter.ConvertFromString("#F16B98");
      var gradient = new LinearGradientBrush { StartPoint = new Point(.2, 0), EndPoint = new Point(.8, 1) };
      // The top stop is lighter by 30, 40 and 30 per channel, clamped at 255: a red of 241 gives
      // 255 rather than 271, so the byte cast cannot wrap.
      gradient.GradientStops.Add(new GradientStop(Color.FromRgb((byte)Math.Min(255, color.R + 30), (byte)Math.Min(255, color.G + 40), (byte)Math.Min(255, color.B + 30)), 0));
      gradient.GradientStops.Add(new GradientStop(color, 1));
      var c = new Canvas { Width = 100, Height = 100, IsHitTestVisible = false };
      Heart(c, 6, 9, 88, gradient); Oval(c, 25, 26, 17, 7, White, .4);
      if (symbol == "💔") Shape(c, "M52,22 L43,43 L59,52 L48,76", null, Brush("#FFEFDC"), 4);
      if (symbol == "💕") Heart(c, 66, 58, 29, Brush("#F8A8C0"));
      if (symbol == "💖") Shape(c, "M76,1 L80,11 L92,15 L80,19 L76,29 L72,19 L60,15 L72,11 Z", Brush("#FFEBA1"), null, 3);
      return new Viewbox { Child = c, Width = size, Height = size, IsHitTestVisible = false };
    }
    /// <summary>
    /// Builds a scale, rotate and translate group centred on the visual, and connects play and stop
    /// to loading, unloading and visibility.
    /// </summary>
    internal static void Attach(FrameworkElement visual, string symbol, bool autoplay) {
      var scale = new ScaleTransform(1, 1); var rotate = new RotateTransform(); var move = new TranslateTransform();
      var group = new TransformGroup(); group.Children.Add(scale); group.Children.Add(rotate); group.Children.Add(move);
      visual.RenderTransform = group; visual.RenderTransformOrigin = new Point(.5, .5);
      // BeginAnimation with null removes the running animation, so each property returns to its
      // base value; the eyes are found the same way play finds them.
      Action stop = () => { scale.BeginAnimation(ScaleTransform.ScaleXProperty, null); scale.BeginAnimation(ScaleTransform.ScaleYProperty, null); rotate.BeginAnimation(RotateTransform.AngleProperty, null); move.BeginAnimation(TranslateTransform.YProperty, null); var viewbox = visual as Viewbox; var canvas = viewbox == null ? null : viewbox.Child as Canvas; var eyes = canvas == null ? null : canvas.Resources["Blink"] as ScaleTransform; if (eyes != null) eyes.BeginAnimation(ScaleTransform.ScaleYProperty, null); };
      Action play = () => {
        // Stopping first keeps repeated calls, from Loaded, visibility changes and Preview, from
        // stacking animations.
        stop();
        // Nothing animates when Windows client-area animation is off or the visual is hidden.
        if (!SystemParameters.ClientAreaAnimation || !visual.IsVisible) return;
        bool love = Is(symbol, "❤️🧡💛💚💙💜🖤🤍💕💖💔");
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // Hearts pulse by 10%; other reactions stay under 4%.
        var pulse = new DoubleAnimation(1, love ? 1.100 : 1.035, TimeSpan.FromSeconds(1.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, FillBehavior = FillBehavior.Stop, EasingFunction = ease };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse); scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        // These symbols rock to -4, back to 0, to +4 and back to 0 degrees over 7.2 s; all others
        // bob instead.
        if (Is(symbol, "😂🤣🥳👋👏🎵🎶🎉🎊")) {
          var wiggle = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7.2), RepeatBehavior = RepeatBehavior.Forever, FillBehavior = FillBehavior.Stop };
          wiggle.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero), ease));
          wiggle.KeyFrames.Add(new EasingDoubleKeyFrame(-4, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.8)), ease));
          wiggle.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.6)), ease));
          wiggle.KeyFrames.Add(new EasingDoubleKeyFrame(4, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(5.4)), ease));
          wiggle.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(7.2)), ease));
          rotate.BeginAnimation(RotateTransform.AngleProperty, wiggle);
        } else move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -(double.IsNaN(visual.Height) ? visual.ActualHeight : visual.Height) * .025, TimeSpan.FromSeconds(1.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, FillBehavior = FillBehavior.Stop, EasingFunction = ease });
        var viewbox = visual as Viewbox; var canvas = viewbox == null ? null : viewbox.Child as Canvas; var eyes = canvas == null ? null : canvas.Resources["Blink"] as ScaleTransform;
        if (eyes != null) {
          // One clear blink per cycle with idle pauses.
          var blinking = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7.2), RepeatBehavior = RepeatBehavior.Forever, FillBehavior = FillBehavior.Stop };
          // The eyes stay open until 1.8 s, close to 8% height by 2.088 s, reopen by 2.448 s, then
          // stay open for the rest of the 7.2 s cycle.
          blinking.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.8))));
          blinking.KeyFrames.Add(new LinearDoubleKeyFrame(.08, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.088))));
          blinking.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.448))));
          eyes.BeginAnimation(ScaleTransform.ScaleYProperty, blinking);
        }
      };
      // This lets Preview start the animation even when autoplay is false.
      visual.Resources["EmojiPlay"] = play;
      visual.Loaded += (s, e) => { if (autoplay) play(); };
      visual.Unloaded += (s, e) => stop();
      // Hiding always stops the animation; showing again restarts it only with autoplay.
      visual.IsVisibleChanged += (s, e) => { if (!visual.IsVisible) stop(); else if (autoplay) play(); };
    }
    internal static void Preview(FrameworkElement visual) { Action play = visual.Resources["EmojiPlay"] as Action; if (play != null) play(); }
  }
}
