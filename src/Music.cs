using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;

namespace Demo
{
    /// <summary>
    /// Class for loading and playing music
    /// </summary>
    class Music
    {
        AudioEngine audioEngine;
        WaveBank waveBank;
        SoundBank soundBank;

        Cue music = null;

        public Music(Game game)
        {
            audioEngine = new AudioEngine("Content/Audio/music.xgs");
            waveBank = new WaveBank(audioEngine, "Content/Audio/Wave Bank.xwb");
            soundBank = new SoundBank(audioEngine, "Content/Audio/Sound Bank.xsb");
        }

        /// <summary>
        /// Start playing the soundbank
        /// </summary>
        public void startMusic()
        {
            // The cue is fetched only once, so repeated calls do not start overlapping playback.
            if (music == null)
            {
                music = soundBank.GetCue("demotest");
                music.Play();
            }
        }

        public void stopMusic()
        {
            // Dropping the cue lets the next startMusic play it anew.
            if (music != null)
            {
                music.Stop(AudioStopOptions.Immediate);
                music = null;
            }
        }

        /// <summary>
        /// Update audio engine
        /// </summary>
        public void update()
        {
            // The XACT engine must be updated every frame for its cues to keep playing.
            audioEngine.Update();
        }
    }
}
