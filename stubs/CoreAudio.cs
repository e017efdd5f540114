// Stand-in for AudioSwitcher's CoreAudio API (Windows' audio devices), which is not served here:
// one default playback device in memory, the same device whichever controller asks.
namespace AudioSwitcher.AudioApi.CoreAudio
{
    public class CoreAudioController
    {
        private static readonly CoreAudioDevice DefaultDevice = new CoreAudioDevice();

        public CoreAudioDevice DefaultPlaybackDevice => DefaultDevice;
    }

    public class CoreAudioDevice
    {
        public bool IsMuted { get; private set; }

        public double Volume { get; set; }

        public bool Mute(bool mute) => IsMuted = mute;
    }
}
