// Stand-in for Unity's UnityEngine.Video player. There is no decoder: a file that exists
// prepares on the next frame, one that does not raises errorReceived there, and every clip lasts
// ClipLength seconds.
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { RenderTexture }

    public enum VideoAudioOutputMode { AudioSource }

    public class VideoPlayer : Component
    {
        public const double ClipLength = 10;

        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;
        public event EventHandler loopPointReached;

        private string _url;
        private bool _preparing;

        public VideoRenderMode renderMode { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public double time { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public bool isPrepared { get; private set; }

        // A new source starts unprepared at time 0.
        public string url
        {
            get => _url;
            set { Stop(); _url = value; }
        }

        // No audio is mixed by the stand-in.
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        // Keeps time, so a time set before Prepare is where playback starts.
        public void Prepare() => _preparing = !isPrepared;

        public void Play()
        {
            Prepare();
            isPlaying = true;
            isPaused = false;
        }

        public void Pause()
        {
            isPlaying = false;
            isPaused = true;
        }

        public void Stop()
        {
            isPlaying = isPaused = isPrepared = _preparing = false;
            time = 0;
        }

        // One frame: a pending Prepare finishes, or a playing clip moves on and ends.
        internal void Advance(double seconds)
        {
            if (_preparing)
            {
                _preparing = false;
                isPrepared = File.Exists(url);
                if (isPrepared) prepareCompleted?.Invoke(this);
                else errorReceived?.Invoke(this, $"Cannot read file {url}");
            }
            else if (isPlaying && isPrepared)
            {
                time += seconds;
                if (time < ClipLength) return;
                time = ClipLength;
                isPlaying = false;
                loopPointReached?.Invoke(this);
            }
        }
    }
}
