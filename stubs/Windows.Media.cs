// Stand-in for the Windows Runtime types of Windows.Media.Capture, .MediaProperties, .Core and .Playback that RecPlayerCore calls
// (no UWP, no audio device here): the capture device writes silence into the stream at the profile's constant bit rate for the time it
// records; a MediaSource takes its Duration from the length of its data; the player's session advances Position with time while Playing
// and ends in Paused at the end.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media.MediaProperties
{
    public enum AudioEncodingQuality { Auto }

    public sealed class MediaEncodingProfile
    {
        internal const uint Mp3Bitrate = 128000;

        internal uint Bitrate { get; private set; }

        public static MediaEncodingProfile CreateMp3(AudioEncodingQuality quality)
        {
            return new MediaEncodingProfile { Bitrate = Mp3Bitrate };
        }
    }
}

namespace Windows.Media.Capture
{
    public enum StreamingCaptureMode { Audio = 1 }

    public sealed class MediaCaptureInitializationSettings
    {
        public StreamingCaptureMode StreamingCaptureMode { get; set; }
    }

    public sealed class MediaCaptureFailedEventArgs
    {
        public uint Code { get; }
        public string Message { get; }
    }

    public delegate void RecordLimitationExceededEventHandler(MediaCapture sender);

    public delegate void MediaCaptureFailedEventHandler(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs);

    public sealed class MediaCapture : IDisposable
    {
        InMemoryRandomAccessStream target;
        uint bitrate;
        DateTime started;

        /// <summary>
        /// Neither event is ever raised in this stub; Windows raises RecordLimitationExceeded when
        /// a recording reaches its length limit and Failed when capture fails.
        /// </summary>
        public event RecordLimitationExceededEventHandler RecordLimitationExceeded;
        public event MediaCaptureFailedEventHandler Failed;

        /// <summary>
        /// Ignores its settings and completes at once in this stub, whereas Windows opens the
        /// capture device and fails when there is none or access is denied.
        /// </summary>
        public Task InitializeAsync(MediaCaptureInitializationSettings mediaCaptureInitializationSettings)
        {
            return Task.CompletedTask;
        }

        public Task StartRecordToStreamAsync(MediaEncodingProfile encodingProfile, InMemoryRandomAccessStream stream)
        {
            target = stream;
            bitrate = encodingProfile.Bitrate;
            started = DateTime.Now;
            return Task.CompletedTask;
        }

        public Task StopRecordAsync()
        {
            // Nothing reaches the stream while recording; at stop, this stub appends zero bytes
            // numbering elapsed seconds times bit rate over 8 (2 s at 128000 bit/s gives 32000),
            // whereas Windows writes the encoded audio as it records.
            target.Write(new byte[(long)((DateTime.Now - started).TotalSeconds * bitrate / 8)]);
            target = null;
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }
}

namespace Windows.Media.Core
{
    public sealed class MediaSourceOpenOperationCompletedEventArgs { }

    public sealed class MediaSource
    {
        public TimeSpan? Duration { get; private set; }

        public event TypedEventHandler<MediaSource, MediaSourceOpenOperationCompletedEventArgs> OpenOperationCompleted;

        // ms-appx:/// names a file of the app's folder; a WAV file's byte rate stands in its header
        public static MediaSource CreateFromUri(Uri uri)
        {
            byte[] wav = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, uri.AbsolutePath.TrimStart('/')));
            return new MediaSource { Duration = TimeSpan.FromSeconds((wav.Length - 44) / (double)BitConverter.ToInt32(wav, 28)) };
        }

        public static MediaSource CreateFromStream(InMemoryRandomAccessStream stream, string contentType)
        {
            // Ignores contentType and the profile and times the data at a fixed 128000 bit/s,
            // whereas Windows reads the duration from the stream's content.
            return new MediaSource { Duration = TimeSpan.FromSeconds(stream.Size * 8.0 / MediaEncodingProfile.Mp3Bitrate) };
        }

        internal void Open()
        {
            OpenOperationCompleted?.Invoke(this, new MediaSourceOpenOperationCompletedEventArgs());
        }
    }
}

namespace Windows.Media.Playback
{
    public enum MediaPlaybackState { None, Opening, Buffering, Playing, Paused }

    public sealed class MediaPlaybackCommandManager
    {
        public bool IsEnabled { get; set; } = true;
    }

    public sealed class MediaPlaybackSession
    {
        MediaPlaybackState state;
        TimeSpan duration, position;
        DateTime playedAt;

        public MediaPlaybackState PlaybackState
        {
            get { lock (this) { Advance(); return state; } }
        }

        public TimeSpan Position
        {
            get { lock (this) { Advance(); return position; } }
        }

        internal void Open(MediaSource source)
        {
            lock (this)
            {
                state = source == null ? MediaPlaybackState.None : MediaPlaybackState.Paused;
                duration = source?.Duration ?? TimeSpan.Zero;
                position = TimeSpan.Zero;
            }
        }

        internal void Play()
        {
            lock (this)
            {
                if (state == MediaPlaybackState.None || state == MediaPlaybackState.Playing) return;
                if (position >= duration) position = TimeSpan.Zero;
                state = MediaPlaybackState.Playing;
                playedAt = DateTime.Now;
            }
        }

        internal void Pause()
        {
            lock (this)
            {
                Advance();
                if (state == MediaPlaybackState.Playing) state = MediaPlaybackState.Paused;
            }
        }

        void Advance()
        {
            if (state != MediaPlaybackState.Playing) return;
            DateTime now = DateTime.Now;
            position += now - playedAt;
            playedAt = now;
            if (position < duration) return;
            position = duration;
            state = MediaPlaybackState.Paused;
        }
    }

    public sealed class MediaPlayer
    {
        MediaSource source;

        public MediaPlaybackCommandManager CommandManager { get; } = new MediaPlaybackCommandManager();

        public MediaPlaybackSession PlaybackSession { get; } = new MediaPlaybackSession();

        internal MediaSource Source
        {
            get { return source; }
            set
            {
                source = value;
                PlaybackSession.Open(value);
                if (value != null) Task.Run(() => value.Open());
            }
        }

        public void Play() { PlaybackSession.Play(); }

        public void Pause() { PlaybackSession.Pause(); }
    }
}
