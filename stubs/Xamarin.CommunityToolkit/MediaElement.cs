// Stand-in for the Xamarin Community Toolkit's MediaElement: a player with no picture. Play() "plays"
// for Duration (fixed, as there is no video file to read), then raises MediaEnded on the main thread.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class MediaElement : View
    {
        public static readonly BindableProperty AspectProperty =
            BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(MediaElement), Aspect.AspectFit);

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(MediaElement), true);

        public static readonly BindableProperty ShowsPlaybackControlsProperty =
            BindableProperty.Create(nameof(ShowsPlaybackControls), typeof(bool), typeof(MediaElement), false);

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(string), typeof(MediaElement), null);

        public static readonly BindableProperty VolumeProperty =
            BindableProperty.Create(nameof(Volume), typeof(double), typeof(MediaElement), 1.0);

        static readonly TimeSpan length = TimeSpan.FromSeconds(3);

        readonly object gate = new object();
        readonly Stopwatch clock = new Stopwatch();
        TimeSpan startPosition;
        bool playing;
        int run;

        public event EventHandler MediaEnded;

        public Aspect Aspect
        {
            get => (Aspect)GetValue(AspectProperty);
            set => SetValue(AspectProperty, value);
        }

        /// <summary>
        /// Stored only: a true value never starts playback here, while the toolkit starts the media
        /// on its own once it has loaded.
        /// </summary>
        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public bool ShowsPlaybackControls
        {
            get => (bool)GetValue(ShowsPlaybackControlsProperty);
            set => SetValue(ShowsPlaybackControlsProperty, value);
        }

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public double Volume
        {
            get => (double)GetValue(VolumeProperty);
            set => SetValue(VolumeProperty, value);
        }

        /// <summary>
        /// Three seconds whatever Source names; the toolkit gives the loaded media's own length,
        /// and null before it is known.
        /// </summary>
        public TimeSpan? Duration => length;

        public TimeSpan Position
        {
            get
            {
                lock (gate)
                {
                    if (!playing)
                        return startPosition;
                    TimeSpan position = startPosition + clock.Elapsed;
                    return position > length ? length : position;
                }
            }
            set
            {
                lock (gate)
                {
                    startPosition = value < TimeSpan.Zero ? TimeSpan.Zero : value > length ? length : value;
                    if (playing)
                        Schedule();
                }
            }
        }

        /// <summary>
        /// Play is the only control here; the toolkit also has Pause and Stop, so a run started
        /// here ends only when it reaches the end.
        /// </summary>
        public void Play()
        {
            lock (gate)
            {
                if (playing)
                    return;
                if (startPosition >= length)
                    startPosition = TimeSpan.Zero;
                playing = true;
                Schedule();
            }
        }

        // Called under the lock: (re)starts the clock and ends playing once the rest of the video has run.
        void Schedule()
        {
            int current = ++run;
            clock.Restart();
            TimeSpan remaining = length - startPosition;
            if (remaining <= TimeSpan.Zero)
            {
                End(current);
                return;
            }
            Task.Delay(remaining).ContinueWith(_ =>
            {
                lock (gate)
                    End(current);
            });
        }

        // Called under the lock; a run replaced by a later Play or Position does nothing.
        void End(int endingRun)
        {
            if (!playing || endingRun != run)
                return;
            playing = false;
            clock.Reset();
            startPosition = length;
            Device.BeginInvokeOnMainThread(() => MediaEnded?.Invoke(this, EventArgs.Empty));
        }
    }
}
