/*
 * Maps sixteen fixed emoji symbols to tiles of a 4x4 image atlas read from an embedded resource,
 * and declares the presence and call-state enums and the audio, sign-in, friends and public-room
 * service contracts. Make looks up the symbol's index, loads the atlas once on first use, crops
 * and freezes that tile, caches it by index, and wraps it in a new non-interactive Image sized to
 * the request. Any failure, including an unknown symbol or a missing resource, yields null instead
 * of an exception.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace RalriVo
{
    internal static class VelsaVoEmojiArt
    {
        /// <summary>
        /// The position in this array is the tile index: sixteen entries fill the 4x4 grid row by
        /// row.
        /// </summary>
        static readonly string[] Symbols = { "😀","😂","😊","😉","😍","😎","🥳","🤔","😢","😱","😴","😋","👍","👋","👏","🤗" };
        /// <summary>
        /// Cache of cropped tiles keyed by index; it also serves as the lock that guards the
        /// one-time atlas load.
        /// </summary>
        static readonly Dictionary<int, System.Windows.Media.ImageSource> Tiles = new Dictionary<int, System.Windows.Media.ImageSource>();
        static System.Windows.Media.Imaging.BitmapImage atlas;
        internal static System.Windows.FrameworkElement Make(string symbol, double size)
        {
            // Example: "🥳" is index 6, so it sits in column 6 % 4 = 2 and row 6 / 4 = 1.
            int tile = Array.IndexOf(Symbols, symbol);
            if (tile < 0) return null;
            try
            {
                System.Windows.Media.ImageSource image;
                lock (Tiles)
                    if (!Tiles.TryGetValue(tile, out image))
                    {
                        // OnLoad decodes the whole image during EndInit, so the atlas stays usable
                        // after the using block disposes the stream. Freezing makes it shareable
                        // across threads.
                        if (atlas == null)
                        using (System.IO.Stream source = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("emoji.velsavo-original-atlas.png"))
                        {
                            // Returning here leaves atlas null, so the next call tries the load
                            // again.
                            if (source == null) return null;
                            atlas = new System.Windows.Media.Imaging.BitmapImage();
                            atlas.BeginInit(); atlas.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            atlas.StreamSource = source; atlas.EndInit(); atlas.Freeze();
                        }
                        // Each tile is a quarter of the atlas in each direction. With a 256x256
                        // atlas, tile 6 crops the rectangle (128, 64, 64, 64).
                        int width = atlas.PixelWidth / 4, height = atlas.PixelHeight / 4;
                        var bitmap = new System.Windows.Media.Imaging.CroppedBitmap(atlas,
                            new System.Windows.Int32Rect(tile % 4 * width, tile / 4 * height, width, height));
                        bitmap.Freeze();
                        image = bitmap;
                        Tiles[tile] = image;
                    }
                // The cached ImageSource is shared, but each call returns a new element, because
                // one element can have only one parent.
                return new System.Windows.Controls.Image { Source = image, Width = size, Height = size,
                    Stretch = System.Windows.Media.Stretch.Uniform, IsHitTestVisible = false };
            }
            catch { return null; }
        }
    }
    public enum Presence { Online, Away, Busy, Invisible, Offline }
    public enum VoiceState { Calling, Ringing, Connected, Reconnecting, Ended, Failed }

    public interface IAudioCapture : IDisposable
    {
        /// <summary>
        /// Hands each captured frame to the callback.
        /// </summary>
        void Poll(Action<byte[]> frame);
    }
    public interface IAudioLevelOutput
    {
        double PlaybackLevel { get; }
    }

    public interface IAudioOutput : IDisposable
    {
        /// <summary>
        /// The bool result reports whether the frame was accepted.
        /// </summary>
        bool Play(byte[] frame);
        void Pump();
        int BufferedFrames { get; }
    }
    public interface IAuthService
    {
        string Register(Registration request);
        bool Verify(string id, string code);
        bool Login(string identity, string password);
        string Recover(string email);
    }

    public interface IFriendsService
    {
        IEnumerable<Buddy> Friends { get; }
        event EventHandler<PresenceChangedEventArgs> PresenceChanged;
        string RequestFriend(string id);
    }

    public interface IPublicRoomService
    {
        string CurrentRoomId { get; }
        event Action Changed;
        RoomSnapshot Snapshot(string id);
        string Join(string id, bool adultConfirmed);
        void Leave();
        void UpdateSelf(string name, Presence presence);
    }
}
