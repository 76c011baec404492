/*
 * Plays alert sounds through one shared MediaPlayer, so each Play replaces whatever was loaded
 * before. Looping is done by rewinding when playback ends, and Playing tracks activity: Play and
 * Stop set it, and both a failure and a non-looping end clear it.
 */
using System;
using System.IO;
using System.Windows.Media;
using Gardezo.UnifyShared.Interfaces;

namespace Gardezo.UnifyWindows
{
    /// <summary>
    /// Plays the alert sounds from the Sounds folder beside the program, once or in a loop. WPF has
    /// no sample-level output, so the dynamic (generated) audio is not supported here.
    /// </summary>
    public class Audio : IAudio
    {
        readonly MediaPlayer m_player = new MediaPlayer();
        bool m_loop;

        public Audio()
        {
            m_player.MediaEnded += OnMediaEnded;
            m_player.MediaFailed += (s, e) => Playing = false;
        }

        public bool Playing { get; private set; }

        public void Play(string fileName, bool loop)
        {
            // The flag is read by OnMediaEnded, so this call's choice governs what happens when
            // this file finishes.
            m_loop = loop;
            m_player.Open(new Uri(Path.Combine(AppContext.BaseDirectory, "Sounds", fileName)));
            m_player.Play();
            // Set once playback is requested, not confirmed; a later MediaFailed resets it.
            Playing = true;
        }

        public void Stop()
        {
            m_player.Stop();
            Playing = false;
        }

        void OnMediaEnded(object sender, EventArgs e)
        {
            if (m_loop)
            {
                // Rewinds before replaying, so the sound keeps looping at each end until Stop or a
                // non-looping Play.
                m_player.Position = TimeSpan.Zero;
                m_player.Play();
            }
            else
            {
                Playing = false;
            }
        }

        public bool DynamicAudioSupported => false;

        public bool DynamicAudioPlaying => false;

        /// <summary>
        /// DynamicAudioSupported is false, so these members throw instead of silently doing
        /// nothing.
        /// </summary>
        public void StartDynamicAudio() => throw new NotSupportedException();

        public void StopDynamicAudio() => throw new NotSupportedException();

        public void UpdateDynamicAudio(double freq_Hz, double amplitude) => throw new NotSupportedException();

        public void FadeOutDynamicAudio() => throw new NotSupportedException();
    }
}
