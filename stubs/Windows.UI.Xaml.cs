// Stand-in for the Windows Runtime types of Windows.UI.Xaml(.Controls) that RecPlayerCore calls (no UWP here):
// the XAML dispatcher timer raises Tick at its Interval, one tick at a time; the player element hands its Source to its MediaPlayer.
using System;
using System.Threading;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Windows.UI.Xaml
{
    public class DispatcherTimer
    {
        Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            timer = new Timer(state => { lock (this) Tick?.Invoke(this, null); }, null, Interval, Interval);
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public sealed class MediaPlayerElement
    {
        public MediaPlayer MediaPlayer { get; } = new MediaPlayer();

        public MediaSource Source
        {
            get { return MediaPlayer.Source; }
            set { MediaPlayer.Source = value; }
        }
    }
}
