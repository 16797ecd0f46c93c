/*
 * Harmony patches make the phone valuable silent until a player grabs it. The vanilla ring method
 * is skipped, a CursedPhone component is attached after PhoneValuable.Start, and each of the two
 * value-setting methods on ValuableObject is followed by ForceValue, which only acts on objects
 * that also carry a PhoneValuable. CursedPhone then polls every frame: it re-applies the weakest
 * durability preset, decides from the grab state whether to ring, restarts the looping sound
 * whenever it has stopped, and on the host sends enemies to investigate its position at intervals.
 * After the first grab, hard collisions on the host force breaks in addition to the game's own
 * damage rules.
 */
using HarmonyLib;
using System.Text;
using UnityEngine;

namespace CursedPhoneMod
{
    [HarmonyPatch(typeof(PhoneValuable), "PhoneRing")]
    internal static class PhoneRingPatch
    {
        [HarmonyPrefix]
        static bool Prefix() => false;       // skip the vanilla ring entirely
    }

    [HarmonyPatch(typeof(PhoneValuable), "Start")]
    internal static class PhoneStartPatch
    {
        [HarmonyPostfix]
        static void Postfix(PhoneValuable __instance)
        {
            try
            {
                // Guards against adding a second component to the same phone.
                if (__instance.GetComponent<CursedPhone>() == null)
                    __instance.gameObject.AddComponent<CursedPhone>();
            }
            catch (System.Exception e)
            {
                CursedPhonePlugin.Log.LogError("PhoneValuable.Start postfix failed: " + e);
            }
        }
    }

    // Re-applies the configured value after the game has set its own
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    internal static class ValueLogicPatch
    {
        /// <summary>
        /// ForceValue returns at once for any ValuableObject without a PhoneValuable, so other
        /// valuables keep their values.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(ValuableObject __instance) => CursedPhone.ForceValue(__instance);
    }

    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetRPC")]
    internal static class ValueRpcPatch
    {
        /// <summary>
        /// Covers the RPC path as well, so both value-setting methods end with the configured
        /// figure.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(ValuableObject __instance) => CursedPhone.ForceValue(__instance);
    }

    internal class CursedPhone : MonoBehaviour
    {
        private PhysGrabObject _pgo;
        private ValuableObject _valuable;
        private PhysGrabObjectImpactDetector _impact;

        private AudioSource _source;
        /// <summary>
        /// Throttles KeepSoundPlaying's restart attempts.
        /// </summary>
        private float _nextStartTry;
        private float _nextLure;
        private int _lureCount;

        private bool _ringing;
        /// <summary>
        /// Set on the first grab and never cleared. It gates forced breaks and
        /// KeepRingingAfterDrop.
        /// </summary>
        private bool _everHeld;
        private float _born;
        private float _nextFragilityApply;
        /// <summary>
        /// Starting at -10 means the 0.6 s cooldown has already passed when the first forced break
        /// comes.
        /// </summary>
        private float _lastBreak = -10f;
        private bool _loggedPreset;

        /// <summary>
        /// Shared by all phones and searched only once. A failed search leaves null, and it is not
        /// retried because _weakSearched is already true.
        /// </summary>
        private static Durability _weakPreset;
        private static bool _weakSearched;

        private void Start()
        {
            _born = Time.time;
            // Each component may sit on the phone or on a parent, and any of them may be null; the
            // rest of the class checks before use.
            _pgo = GetComponent<PhysGrabObject>() ?? GetComponentInParent<PhysGrabObject>();
            _valuable = GetComponent<ValuableObject>() ?? GetComponentInParent<ValuableObject>();
            _impact = GetComponent<PhysGrabObjectImpactDetector>() ?? GetComponentInParent<PhysGrabObjectImpactDetector>();

            CursedPhonePlugin.Log.LogInfo("Phone armed: '" + gameObject.name + "' pgo=" + (_pgo != null) + " valuable=" + (_valuable != null) + " impact=" + (_impact != null) + " host=" + SemiFunc.IsMasterClientOrSingleplayer());

            // Applied here as well, in case the game's value logic ran before this component
            // existed.
            ForceValue(_valuable);
            ApplyFragility();
        }

        /// <summary>Pins the phone to the configured value.</summary>
        internal static void ForceValue(ValuableObject v)
        {
            if (v == null || v.GetComponent<PhoneValuable>() == null) return;
            float value = CursedPhonePlugin.DollarValue.Value;
            float old = v.dollarValueOriginal;
            // The override, the original and the current value all get the configured figure; only
            // the integer override is rounded, so 30000.6 gives 30001 and 30000.6.
            v.dollarValueOverride = Mathf.RoundToInt(value);
            v.dollarValueOriginal = value;
            v.dollarValueCurrent = value;
            v.dollarValueSet = true;
            CursedPhonePlugin.Log.LogInfo("Phone value forced: " + old.ToString("0") + " -> " + value.ToString("0"));
        }

        // The weakest preset found is set on the valuable object, and its fragility and durability
        // are copied onto the impact detector as well.

        private static Durability FindWeakPreset()
        {
            if (_weakSearched) return _weakPreset;
            _weakSearched = true;
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, so
            // presets are found even when nothing in the level uses them.
            Durability[] all = Resources.FindObjectsOfTypeAll<Durability>();
            string[] prefer = { "Durability Weak+++", "Durability Weak++", "Durability Weak+", "Durability Weak" };
            // Because the outer loop follows the preference order, the weakest name present wins
            // wherever it sits in the array. Only exact name matches count.
            foreach (string want in prefer)
            {
                foreach (Durability d in all)
                {
                    if (d != null && d.name == want)
                    {
                        _weakPreset = d;
                        CursedPhonePlugin.Log.LogInfo("Using durability preset '" + d.name + "' fragility=" + d.fragility + " durability=" + d.durability);
                        return _weakPreset;
                    }
                }
            }
            // Lists every preset name found, so the log shows what can be matched.
            StringBuilder sb = new StringBuilder();
            foreach (Durability d in all) sb.Append(d != null ? d.name : "null").Append("; ");
            CursedPhonePlugin.Log.LogWarning("No 'Durability Weak' preset found. Presets present: " + sb);
            return null;
        }

        private void ApplyFragility()
        {
            if (!CursedPhonePlugin.WeakestDurability.Value) return;
            Durability preset = FindWeakPreset();
            if (preset == null) return;

            // Logs the detector's own values once, before they are first overwritten.
            if (!_loggedPreset && _impact != null)
            {
                _loggedPreset = true;
                CursedPhonePlugin.Log.LogInfo("Phone durability before: fragility=" + _impact.fragility + " durability=" + _impact.durability + " preset=" + (_valuable != null && _valuable.durabilityPreset != null ? _valuable.durabilityPreset.name : "none"));
            }

            if (_valuable != null) _valuable.durabilityPreset = preset;
            if (_impact != null)
            {
                _impact.fragility = preset.fragility;
                _impact.durability = preset.durability;
            }
        }

        private bool IsHeld()
        {
            if (_pgo == null) return false;
            if (_pgo.grabbed) return true;
            // Either the grabbed flag or a non-empty list of grabbing players counts as held.
            return _pgo.playerGrabbing != null && _pgo.playerGrabbing.Count > 0;
        }

        private void Update()
        {
            // Re-apply the preset every ~0.1 s for the first 5 s, then once a second.
            if (Time.time >= _nextFragilityApply)
            {
                ApplyFragility();
                // For a phone spawned at t=10 the preset is applied at 10, 10.1, 10.2 and so on
                // until 15, then once a second.
                _nextFragilityApply = Time.time + (Time.time - _born < 5f ? 0.1f : 1f);
            }

            bool held = IsHeld();
            if (held && !_everHeld)
            {
                _everHeld = true;
                CursedPhonePlugin.Log.LogInfo("Phone picked up by '" + HolderName() + "'");
            }
            bool ring = held || (CursedPhonePlugin.KeepRingingAfterDrop.Value && _everHeld);
            // A dead physics object never rings, even while held.
            if (_pgo != null && _pgo.dead) ring = false;

            // Only a change of state resets the lure counter and timer, so the first lure of each
            // ringing spell runs in this same frame.
            if (ring != _ringing)
            {
                _ringing = ring;
                _lureCount = 0;
                _nextLure = 0f;
                CursedPhonePlugin.Log.LogInfo(_ringing ? "Phone starts ringing" : "Phone stops ringing");
                if (!_ringing) StopSound();
            }

            if (_ringing)
            {
                KeepSoundPlaying();
                LureEnemies();
            }
        }

        private string HolderName()
        {
            // Any exception while reading the holder's name is swallowed, and "?" is returned.
            try { if (_pgo != null && _pgo.lastPlayerGrabbing != null) return _pgo.lastPlayerGrabbing.playerName; } catch { }
            return "?";
        }

        private void KeepSoundPlaying()
        {
            // A live, playing source needs nothing. A null or stopped source leads to a restart
            // attempt.
            if (_source != null && _source.isPlaying) return;
            if (CursedPhonePlugin.Clip == null || Time.time < _nextStartTry) return;
            // At most four attempts a second, so a failing ModAudio.Play does not run every frame.
            _nextStartTry = Time.time + 0.25f;
            _source = ModAudio.Play(CursedPhonePlugin.Clip, transform, transform.position,
                CursedPhonePlugin.Volume.Value, CursedPhonePlugin.SoundRange.Value, 1f,
                CursedPhonePlugin.ReverbMix.Value, true);
            if (_source == null) CursedPhonePlugin.Log.LogWarning("Phone sound failed to start");
        }

        private void StopSound()
        {
            if (_source != null) ModAudio.Stop(_source);
            _source = null;
        }

        private void LureEnemies()
        {
            // Only the host or a single player lures enemies; other clients still ring but send no
            // lure.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (Time.time < _nextLure) return;
            // The interval is clamped to at least 0.5 s, so a setting of 0.1 still lures every 0.5
            // s.
            _nextLure = Time.time + Mathf.Max(0.5f, CursedPhonePlugin.LureInterval.Value);

            Vector3 pos = transform.position;
            SemiFunc.EnemyInvestigate(pos, CursedPhonePlugin.LureRange.Value, false);
            _lureCount++;
            // Logs the first lure and every fifteenth: #1, #15, #30 and so on.
            if (_lureCount == 1 || _lureCount % 15 == 0)
            {
                int spawned = EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null
                    ? EnemyDirector.instance.enemiesSpawned.Count : -1;
                CursedPhonePlugin.Log.LogInfo("Lure #" + _lureCount + " at " + pos + " range " + CursedPhonePlugin.LureRange.Value + " (enemies spawned: " + spawned + ")");
            }
        }

        // Once the phone has been grabbed this forces a break on the configured relative impact
        // speed, whatever it hits.
        private void OnCollisionEnter(Collision c)
        {
            float threshold = CursedPhonePlugin.ExtraBreakSpeed.Value;
            if (threshold <= 0f || !_everHeld || _impact == null || _pgo == null || _pgo.dead) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The 0.6 s cooldown stops one bounce from setting off several breaks.
            if (Time.time - _lastBreak < 0.6f) return;

            float speed = c.relativeVelocity.magnitude;
            if (speed < threshold) return;
            _lastBreak = Time.time;

            // Uses the phone's own position when the collision reports no contact points.
            Vector3 point = c.contactCount > 0 ? c.GetContact(0).point : transform.position;
            // Twice the threshold or more gives a heavy break, otherwise a medium one; with the
            // default 3 m/s, 4.5 m/s is medium and 6 m/s is heavy.
            if (speed >= threshold * 2f)
                _impact.BreakHeavy(point, true, 0f);
            else
                _impact.BreakMedium(point, true);
            CursedPhonePlugin.Log.LogInfo("Phone forced break: speed " + speed.ToString("0.0") + " m/s (" + (speed >= threshold * 2f ? "heavy" : "medium") + ")");
        }

        /// <summary>
        /// Stops and destroys the looping sound when the phone goes away.
        /// </summary>
        private void OnDestroy() { StopSound(); }
    }
}
