/*
 * Drives RecPlayerCore against the Windows stubs, where a recording is silence sized by elapsed
 * time and the playback position moves with the clock, so the asserts check wall-clock ranges.
 * Each test gets its own core because xUnit creates a new instance per test.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using QuariLor;
using Xunit;

namespace Tests
{
    public class QuariLorTests
    {
        readonly RecPlayerCore core = new RecPlayerCore();

        [Fact]
        public void RecordThenStopGivesThePlayableRecording()
        {
            var changed = new ConcurrentQueue<string>();
            core.PropertyChanged += (sender, e) => changed.Enqueue(e.PropertyName);
            core.StartRecord();
            Assert.True(core.IsRecording);
            // Play during recording does not start playback, while NowMiliSeconds keeps counting
            // the recording time, about 600 ms after the sleep.
            core.Play();
            Thread.Sleep(600);
            Assert.False(core.IsPlaying);
            Assert.InRange(core.NowMiliSeconds, 400, 800);

            core.StopRecord();
            // Gives the stub's MediaSource time to open on its background task before the asserts
            // read the result.
            Thread.Sleep(100);
            Assert.False(core.IsRecording);
            Assert.InRange(core.TotalMiliSeconds, 500, 900);
            Assert.True(core.CanPlayOrPause);
            Assert.Contains("IsRecording", changed);
            Assert.Contains("CanPlayOrPause", changed);
        }

        [Fact]
        public void PlayFollowsThePlaybackAndPauseStopsIt()
        {
            core.StartRecord();
            Thread.Sleep(1000);
            core.StopRecord();
            Thread.Sleep(100);
            core.Play();
            Thread.Sleep(400);
            Assert.True(core.IsPlaying);
            Assert.InRange(core.NowMiliSeconds, 200, 600);

            core.Pause();
            Thread.Sleep(100);
            double paused = core.NowMiliSeconds;
            Thread.Sleep(200);
            Assert.False(core.IsPlaying);
            Assert.Equal(paused, core.NowMiliSeconds);
        }

        [Fact]
        public void RecordingStopsByItselfAtTheLimit()
        {
            core.StartRecord();
            // The 30 s limit, shortened
            typeof(RecPlayerCore).GetField("totalTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(core, 300.0);
            Thread.Sleep(800);
            Assert.False(core.IsRecording);
            Assert.InRange(core.TotalMiliSeconds, 250, 600);
        }
    }
}
