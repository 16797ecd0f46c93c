/*
 * Plays a clip as a 3D sound. It first builds one of the game's Sound objects and plays it at a
 * Transform or a point. If there is no AudioManager, if Sound.Play throws, or if it returns no
 * source, it instead creates its own AudioSource GameObject routed to the game's mixer. A range in
 * metres becomes the game's falloff multiplier, measured against the default source's maxDistance,
 * which is looked up lazily and cached. Callers keep the AudioSource they get back and pass it to
 * Stop.
 */
using UnityEngine;

namespace CursedPhoneMod
{
    /// <summary>
    /// Sound playback through the game's Sound class, with a plain AudioSource as fallback.
    /// </summary>
    internal static class ModAudio
    {
        /// <summary>
        /// -1 means not yet measured. It stays that way, and is looked up again on each call, until
        /// a default source with maxDistance above 1 is found.
        /// </summary>
        private static float _defaultRange = -1f;

        private static float DefaultRange()
        {
            if (_defaultRange > 0f) return _defaultRange;
            AudioManager m = AudioManager.instance;
            AudioSource src = m != null && m.AudioDefault != null ? m.AudioDefault.GetComponent<AudioSource>() : null;
            if (src != null && src.maxDistance > 1f) _defaultRange = src.maxDistance;
            // The 30 m fallback is not cached, so a later call can still pick up the real value
            // once the AudioManager exists.
            return _defaultRange > 0f ? _defaultRange : 30f;
        }

        /// <summary>range = hearing distance in metres (game default is ~30 m).</summary>
        internal static AudioSource Play(AudioClip clip, Transform follow, Vector3 position, float volume,
                                         float range, float pitch = 1f, float reverbMix = 1f, bool loop = false)
        {
            if (clip == null) return null;
            // A followed Transform overrides the position passed in.
            if (follow != null) position = follow.position;

            AudioManager m = AudioManager.instance;
            if (m != null)
            {
                try
                {
                    Sound sound = new Sound();
                    sound.Sounds = new[] { clip };
                    sound.Type = AudioManager.AudioType.Default;
                    sound.Volume = volume;
                    sound.VolumeRandom = 0f;
                    sound.Pitch = pitch;
                    sound.PitchRandom = 0f;
                    sound.SpatialBlend = 1f;
                    sound.Doppler = 0f;
                    sound.ReverbMix = reverbMix;
                    // With a 30 m default, a range of 90 gives 3. A range of 1 gives 0.033, which
                    // is clamped up to 0.05.
                    sound.FalloffMultiplier = Mathf.Max(0.05f, range / DefaultRange());
                    sound.OffscreenVolume = 1f;
                    sound.OffscreenFalloff = 1f;
                    sound.LowPassIgnoreColliders = new System.Collections.Generic.List<Collider>();

                    AudioSource src = follow != null ? sound.Play(follow, 1f, 1f, 1f, 1f) : sound.Play(position, 1f, 1f, 1f, 1f);
                    if (src != null)
                    {
                        src.loop = loop;                                   // Sound.Loop stays false; loop the source ourselves
                        return src;
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[ModAudio] game Sound.Play failed, using fallback: " + e.Message);
                }
            }
            // Reached when there is no AudioManager, when Sound.Play threw, or when it returned
            // null.
            return Fallback(clip, follow, position, volume, range, pitch, reverbMix, loop);
        }

        private static AudioSource Fallback(AudioClip clip, Transform follow, Vector3 position, float volume,
                                            float range, float pitch, float reverbMix, bool loop)
        {
            GameObject go = new GameObject("ModSound_" + clip.name);
            go.transform.position = position;
            // worldPositionStays keeps the position just set, and from then on the object moves
            // with the followed Transform.
            if (follow != null) go.transform.SetParent(follow, true);

            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.pitch = pitch;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
            src.reverbZoneMix = reverbMix;
            src.loop = loop;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // Full volume out to 8% of the range, but at least 1 m; a range of 90 gives 7.2 m.
            src.minDistance = Mathf.Max(1f, range * 0.08f);
            src.maxDistance = range;

            AudioManager m = AudioManager.instance;
            if (m != null)
            {
                AudioSource def = m.AudioDefault != null ? m.AudioDefault.GetComponent<AudioSource>() : null;
                // Uses the default source's mixer group, or the sound master group when the
                // default source has none.
                src.outputAudioMixerGroup = def != null && def.outputAudioMixerGroup != null ? def.outputAudioMixerGroup : m.SoundMasterGroup;
            }

            src.Play();
            // One-shot sounds destroy themselves after the clip length divided by pitch (pitch
            // floored at 0.1), plus half a second; a 4 s clip at pitch 2 goes after 2.5 s. Looping
            // sources stay until Stop is called.
            if (!loop) Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
            return src;
        }

        internal static void Stop(AudioSource source)
        {
            if (source == null) return;
            source.Stop();
            // Destroys the whole GameObject holding the source, so the source must not be used
            // after this call.
            Object.Destroy(source.gameObject);
        }
    }
}
