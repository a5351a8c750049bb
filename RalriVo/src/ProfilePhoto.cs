/*
 * Turns image files into small square JPEGs stored as base64 text, turns that text back into
 * images, and shows them in a round frame. Encode crops and scales a file to a 96x96 JPEG of at
 * most 6144 bytes. Decode checks such text and returns a frozen bitmap, or the caller's fallback
 * when anything is off. Frame wraps an Image in a circular Border coloured from the "AccentPurple"
 * and "Field" resources.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalriVo
{
    // プロフィール画像。base64文字列（square96）
    internal static class ProfilePhoto
    {
        // 円形の画像＋常設の薄いリング
        internal static Border Frame(Image image, double size)
        {
            // The 1-pixel border and 1-pixel padding on each side take 4 from size, so size 40
            // leaves a 36-pixel image; Math.Max keeps tiny sizes at least 1.
            double d=Math.Max(1, size-4);
            image.Width=image.Height=d;
            image.Stretch=Stretch.UniformToFill;
            image.Margin=new Thickness(0);
            // The clip matches the image's own d-by-d box, so UniformToFill overflow is cut to a
            // circle.
            image.Clip=new EllipseGeometry(new Point(d/2,d/2),d/2,d/2);
            Border b=new Border{Width=size,Height=size,CornerRadius=new CornerRadius(size/2),BorderThickness=new Thickness(1),Padding=new Thickness(1),Child=image,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center};
            b.SetResourceReference(Border.BorderBrushProperty,"AccentPurple");
            b.SetResourceReference(Border.BackgroundProperty,"Field");
            return b;
        }

        // base64 JPEG を表示用に復元する。想定外は既定の画像を返す（投稿データは信用しない）
        internal static ImageSource Decode(string value, ImageSource fallback)
        {
            // Cheap checks on length and character pattern run before any base64 or image
            // decoding.
            if(string.IsNullOrEmpty(value) || value.Length>8192 || !Regex.IsMatch(value,"^/9j/[A-Za-z0-9+/]*={0,2}$")) return fallback;
            try{
                byte[] data=Convert.FromBase64String(value);
                using(MemoryStream ms=new MemoryStream(data)){
                    // DelayCreation lets frame count and pixel size be read without a full decode.
                    BitmapDecoder d=BitmapDecoder.Create(ms,BitmapCreateOptions.DelayCreation,BitmapCacheOption.Default);
                    if(d.Frames.Count!=1 || d.Frames[0].PixelWidth>192 || d.Frames[0].PixelHeight>192) return fallback;
                    // Rewinds because the decoder has already read from the stream.
                    ms.Position=0;
                    var bi=new BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads everything during EndInit, so the bitmap outlives the disposed
                    // stream.
                    bi.CacheOption=BitmapCacheOption.OnLoad;
                    bi.DecodePixelWidth=96;
                    bi.StreamSource=ms;
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }
            }catch{ return fallback; }
        }

        // 画像ファイルを square96 の JPEG(base64) にする
        internal static string Encode(string file)
        {
            if(new FileInfo(file).Length>5242880L) throw new IOException();
            BitmapImage src=new BitmapImage();
            src.BeginInit();
            src.CacheOption=BitmapCacheOption.OnLoad;
            // Height follows the aspect ratio, so very tall images still fail the height check
            // below.
            src.DecodePixelWidth=96;
            src.UriSource=new Uri(file);
            src.EndInit();
            if(src.PixelHeight>4096) throw new IOException();
            DrawingVisual dv=new DrawingVisual();
            double shortSide=Math.Min(src.PixelWidth,src.PixelHeight);
            // The short side fills 96; a 96x144 bitmap gives unit 1, drawn at y=-24, cropping 24
            // pixels top and bottom.
            double unit=96.0/shortSide;
            using(DrawingContext dc=dv.RenderOpen()){
                dc.DrawRectangle(Brushes.White,null,new Rect(0,0,96,96));
                dc.DrawImage(src,new Rect((96-src.PixelWidth*unit)/2,(96-src.PixelHeight*unit)/2,src.PixelWidth*unit,src.PixelHeight*unit));
            }
            RenderTargetBitmap rtb=new RenderTargetBitmap(96,96,96,96,PixelFormats.Pbgra32);
            rtb.Render(dv);
            // 品質を下げて 6KiB 以内に収める
            foreach(int q in new[]{80,60,40}){
                JpegBitmapEncoder enc=new JpegBitmapEncoder{QualityLevel=q};
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using(MemoryStream ms=new MemoryStream()){
                    enc.Save(ms);
                    if(ms.Length<=6144) return Convert.ToBase64String(ms.ToArray());
                }
            }
            throw new IOException();
        }
    }
}
