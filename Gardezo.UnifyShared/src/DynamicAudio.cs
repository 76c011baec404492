/*
 * Forwards start, stop, frequency-and-amplitude updates and fade-out for continuously varying
 * audio to the shared audio service. Each call does nothing when no service is registered or the
 * service reports dynamic audio unsupported. Unlike Beeper, it takes no lock and applies no
 * cool-down.
 */
namespace Gardezo.UnifyShared
{
    public static class DynamicAudio
    {
        public static void Start()
        {
            if (AppResources.Audio != null &&
                AppResources.Audio.DynamicAudioSupported)
            {
                AppResources.Audio.StartDynamicAudio();
            }
        }

        public static void Stop()
        {
            if (AppResources.Audio != null &&
                AppResources.Audio.DynamicAudioSupported)
            {
                AppResources.Audio.StopDynamicAudio();
            }
        }

        public static void Update(double freq_Hz, double amplitude)
        {
            if (AppResources.Audio != null &&
                AppResources.Audio.DynamicAudioSupported)
            {
                AppResources.Audio.UpdateDynamicAudio(freq_Hz, amplitude);
            }
        }

        public static void FadeOut()
        {
            if (AppResources.Audio != null &&
                AppResources.Audio.DynamicAudioSupported)
            {
                AppResources.Audio.FadeOutDynamicAudio();
            }
        }

        /// <summary>
        /// Does not check DynamicAudioSupported, so it reports the service's flag even where the
        /// other calls are skipped.
        /// </summary>
        public static bool Playing => AppResources.Audio != null &&
            AppResources.Audio.DynamicAudioPlaying;

    }
}
