/*
 * Plays one of five failure sound clips through the shared audio service, optionally looping. A
 * beep starts only when an audio service exists, nothing is playing, and the previous beep's
 * cool-down has passed; otherwise the call is silently dropped. Beep and Stop share one lock so
 * the check-then-play sequence cannot interleave.
 */
using System;
using Gardezo.UnifyShared.Models;

namespace Gardezo.UnifyShared
{
    public static class Beeper
    {
        public enum BeepType
        {
            Beep,
            BeepTwo,
            BeepFour,
            BeepLong,
            FiveBeeps
        }

        /// <summary>
        /// End of the current cool-down; it starts at type load, so the first Beep passes once the
        /// clock has moved past it.
        /// </summary>
        static DateTime m_nextBeepAllowed = DateTime.Now;

        static object m_lock = new object();

        public static void Beep(BeepType beepType = BeepType.BeepLong, bool loop = false)
        {
            lock (m_lock)
            {
                if (AppResources.Audio != null &&
                    !AppResources.Audio.Playing &&
                    DateTime.Now.Ticks > m_nextBeepAllowed.Ticks)
                {
                    switch (beepType)
                    {
                        case BeepType.Beep: AppResources.Audio.Play("fail-1beep.wav", loop); break;
                        case BeepType.BeepTwo: AppResources.Audio.Play("fail-2beeps.wav", loop); break;
                        case BeepType.BeepFour: AppResources.Audio.Play("fail-4beeps.wav", loop); break;
                        case BeepType.BeepLong: AppResources.Audio.Play("fail.wav", loop); break;
                        case BeepType.FiveBeeps: AppResources.Audio.Play("fail-5beeps.wav", loop); break;
                    }

                    // Cool-down after starting a beep: BeepLong 2000 ms, BeepFour 600 ms, BeepTwo
                    // 300 ms, and Beep and FiveBeeps both fall through to 150 ms.
                    m_nextBeepAllowed = DateTime.Now.AddMilliseconds(beepType == BeepType.BeepLong ? 2000 :
                                                                        (beepType == BeepType.BeepFour ? 600 :
                                                                        (beepType == BeepType.BeepTwo ? 300 : 150)));

                }
            }
        }

        public static void Stop()
        {
            lock (m_lock)
            {
                if (AppResources.Audio != null &&
                    AppResources.Audio.Playing)
                {
                    AppResources.Audio.Stop();
                }
            }
        }
    }
}
