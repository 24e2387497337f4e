/*
 * Records microphone audio as MP3 into an in-memory stream, then plays it back, and exposes
 * progress as bindable millisecond values. A 50 ms DispatcherTimer drives the progress values:
 * while recording it derives elapsed time from the wall clock and stops the recording once it
 * reaches totalTime; otherwise it samples the playback position. StopRecord makes the recorded
 * buffer the player's source, and that source's open callback replaces the elapsed-time estimate
 * with the decoded duration. Play and Pause do nothing while recording.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace QuariLor
{
    /// <summary>
    /// StartRecord returns a Task because capture initialization is asynchronous, while StopRecord
    /// returns nothing to await.
    /// </summary>
    internal interface IRecPlayerClass
    {
        void Pause();
        void Play();
        Task StartRecord();
        void StopRecord();
    }

    internal sealed class RecPlayerCore : IRecPlayerClass, INotifyPropertyChanged
    {
        MediaPlayerElement mp3MediaElement;
        DispatcherTimer timer;
        /// <summary>
        /// Wall-clock start of the current recording, in DateTime ticks of 100 ns.
        /// </summary>
        long recStartTime;
        /// <summary>
        /// Milliseconds: the stop limit while recording, and the clip length afterwards.
        /// </summary>
        double totalTime;
        double nowTime;
        /// <summary>
        /// Last playback state seen by timer_Tick, used to detect state transitions.
        /// </summary>
        MediaPlaybackState lastState;
        MediaCapture capture;
        /// <summary>
        /// Receives the encoded recording and becomes the playback source; a new one replaces it at
        /// each recording start.
        /// </summary>
        InMemoryRandomAccessStream buffer;
        bool record;
        public double TotalMiliSeconds { get { return totalTime; } }
        public double NowMiliSeconds { get { return nowTime; } }
        public bool IsRecording { get { return record; } }
        public bool CanPlayOrPause
        {
            // Relies on enum order: true for Playing and Paused, false for None, Opening and
            // Buffering.
            get { return mp3MediaElement.MediaPlayer.PlaybackSession.PlaybackState >= MediaPlaybackState.Playing; }
        }

        public bool IsPlaying
        {
            get { return mp3MediaElement.MediaPlayer.PlaybackSession.PlaybackState == MediaPlaybackState.Playing; }
        }

        public RecPlayerCore()
        {
            this.mp3MediaElement = new MediaPlayerElement();
            this.mp3MediaElement.Source = MediaSource.CreateFromUri(new System.Uri("ms-appx:///Assets/front_left.wav"));
            // Keeps this player out of the system media transport controls.
            this.mp3MediaElement.MediaPlayer.CommandManager.IsEnabled = false;

            // We need not to play, but to fit paybackSession.
            this.mp3MediaElement.Source = null;

            this.timer = new DispatcherTimer();
            // Progress updates come at most 20 times per second, and the recording limit can be
            // passed by up to one interval.
            this.timer.Interval = TimeSpan.FromMilliseconds(50);
            this.timer.Tick += timer_Tick;
            this.timer.Start();

            this.totalTime = 2;
        }
        private void timer_Tick(object sender, object e)
        {
            if (record)
            {
                long curTicks = DateTime.Now.Ticks - recStartTime;
                // Integer division drops fractions, e.g. 15,004,999 ticks give 1500 ms.
                nowTime = curTicks / TimeSpan.TicksPerMillisecond;
                this.RaisePropertyChanged("TotalMiliSeconds");
                this.RaisePropertyChanged("NowMiliSeconds");
                // With the 30000 ms limit set by StartRecord, recording stops on the first tick at
                // or after 30 s; the capture event handlers lower totalTime so this fires sooner.
                if (nowTime >= totalTime)
                    StopRecord();
            }
            else if (IsPlaying)
            {
                nowTime = (long)this.mp3MediaElement.MediaPlayer.PlaybackSession.Position.TotalMilliseconds;
                this.RaisePropertyChanged("NowMiliSeconds");
            }

            // Any state transition rereads the position; a position within 1 ms of the end snaps
            // to 0, so a finished clip shows its start.
            if (lastState != mp3MediaElement.MediaPlayer.PlaybackSession.PlaybackState)
            {
                nowTime = (long)this.mp3MediaElement.MediaPlayer.PlaybackSession.Position.TotalMilliseconds;
                if (nowTime >= totalTime - 1)
                    nowTime = 0;
                this.RaisePropertyChanged("NowMiliSeconds");
                this.RaisePropertyChanged("IsPlaying");
                this.RaisePropertyChanged("CanPlayOrPause");
                // Stored so each transition raises its notifications only once.
                lastState = mp3MediaElement.MediaPlayer.PlaybackSession.PlaybackState;
            }
        }
        public void Play()
        {
            // Playback controls are ignored while capture is writing the buffer.
            if (record) return;
            this.mp3MediaElement.MediaPlayer.Play();
        }

        public void Pause()
        {
            if (record) return;
            this.mp3MediaElement.MediaPlayer.Pause();
        }
        private void Mediasource_OpenOperationCompleted(MediaSource sender, MediaSourceOpenOperationCompletedEventArgs args)
        {
            // If no duration is known, GetValueOrDefault yields a zero TimeSpan and totalTime
            // becomes 0.
            totalTime = sender.Duration.GetValueOrDefault().TotalMilliseconds;
            this.RaisePropertyChanged("TotalMiliSeconds");
        }

        /// <summary>
        /// Disposes the previous buffer and capture, then creates a fresh stream and an audio-only
        /// MediaCapture, so each recording starts empty; returns true or throws.
        /// </summary>
        async Task<bool> RecordProcess()
        {
            {
                // init recorder
                if (buffer != null) buffer.Dispose();
                buffer = new InMemoryRandomAccessStream();
                if (capture != null) capture.Dispose();
            }

            //Init media capture
            try
            {
                capture = new MediaCapture();

                var captureSetting = new MediaCaptureInitializationSettings()
                {
                    StreamingCaptureMode = StreamingCaptureMode.Audio,
                };
                await capture.InitializeAsync(captureSetting);

                // Raised off the UI thread: the timer stops the recording at its next tick
                capture.RecordLimitationExceeded += (MediaCapture sender) =>
                {
                    totalTime = nowTime;
                };
                capture.Failed += (MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs) =>
                {
                    totalTime = nowTime;
                };
            }
            catch (Exception handleException)
            {
                // A wrapped access denial is rethrown unwrapped so callers can catch
                // UnauthorizedAccessException directly; other errors rethrow with their stack
                // intact.
                if (handleException.InnerException != null && handleException.InnerException.GetType() == typeof(System.UnauthorizedAccessException))
                {
                    throw handleException.InnerException;
                }
                else
                {
                    throw;
                }
            }

            return true;
        }
        public async Task StartRecord()// https://stackoverflow.com/questions/26187405/record-audio-in-wav-using-mediacapture-and-startrecordtostreamasync 
        {
            {
                this.mp3MediaElement.Source = null; // 重要，怕buffer有鎖，不設為空一連續錄音會有問題
                if (record) return;

                try
                {
                    await RecordProcess();

                    // MP3 encoding here matches the "audio/mp3" type StopRecord uses to read the
                    // buffer back.
                    await capture.StartRecordToStreamAsync(MediaEncodingProfile.CreateMp3(AudioEncodingQuality.Auto), buffer);
                    if (record) throw new System.InvalidOperationException();
                    // The start time is taken only after capture has begun, so initialization
                    // delay is not counted.
                    recStartTime = DateTime.Now.Ticks;
                    record = true;
                    this.RaisePropertyChanged("IsRecording");
                    // Recording limit in milliseconds, checked by timer_Tick.
                    totalTime = 30000;
                    nowTime = 2;
                    this.RaisePropertyChanged("TotalMiliSeconds");
                    this.RaisePropertyChanged("NowMiliSeconds");
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Async void: the timer and other callers cannot await it, and a failure only re-raises
        /// IsRecording.
        /// </summary>
        public async void StopRecord()
        {
            {
                if (record)
                {
                    // Cleared before awaiting so ticks during StopRecordAsync do not call
                    // StopRecord again.
                    record = false;
                    try // Do a try since buffer doesn't belong to this code
                    {
                        await capture.StopRecordAsync();
                        var source = MediaSource.CreateFromStream(buffer, "audio/mp3");
                        source.OpenOperationCompleted += Mediasource_OpenOperationCompleted;
                        this.mp3MediaElement.Source = source;
                        this.RaisePropertyChanged("IsRecording");
                        // Elapsed wall-clock time serves as the duration until
                        // Mediasource_OpenOperationCompleted supplies the decoded one.
                        totalTime = nowTime;
                        nowTime = 0;
                        this.RaisePropertyChanged("TotalMiliSeconds");
                        this.RaisePropertyChanged("NowMiliSeconds");
                    }
                    catch (Exception)
                    {
                        this.RaisePropertyChanged("IsRecording");
                    }
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string name)
        {
            // Copying to a local means a handler removed between the check and the call cannot
            // cause a null dereference.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
