namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// The host's sound output: named sound files (Beeper) and a tone whose pitch and level
    /// follow a measurement (DynamicAudio).
    /// </summary>
    public interface IAudio
    {
        bool Playing { get; }

        void Play(string fileName, bool loop);

        void Stop();

        bool DynamicAudioSupported { get; }

        bool DynamicAudioPlaying { get; }

        void StartDynamicAudio();

        void StopDynamicAudio();

        void UpdateDynamicAudio(double freq_Hz, double amplitude);

        void FadeOutDynamicAudio();
    }
}
