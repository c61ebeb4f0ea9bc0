// Stand-in for XNA Framework 2.0: XACT audio. There is no sound device; a cue remembers that it plays or was stopped.
namespace Microsoft.Xna.Framework.Audio
{
    public enum AudioStopOptions
    {
        AsAuthored,
        Immediate
    }

    public class AudioEngine
    {
        public AudioEngine(string settingsFile)
        {
        }

        public void Update()
        {
        }
    }

    public class WaveBank
    {
        public WaveBank(AudioEngine audioEngine, string nonStreamingWaveBankFilename)
        {
        }
    }

    public class SoundBank
    {
        public SoundBank(AudioEngine audioEngine, string filename)
        {
        }

        public Cue GetCue(string name)
        {
            return new Cue(name);
        }
    }

    public class Cue
    {
        internal Cue(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public bool IsPlaying { get; private set; }
        public bool IsStopped { get; private set; }

        public void Play()
        {
            IsPlaying = true;
            IsStopped = false;
        }

        /// <summary>
        /// Options are ignored, so the cue stops at once, unlike XACT, where AsAuthored plays the
        /// authored release first.
        /// </summary>
        public void Stop(AudioStopOptions options)
        {
            IsPlaying = false;
            IsStopped = true;
        }
    }
}
