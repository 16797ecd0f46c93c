/*
 * Plugin entry point: Awake records the logger and the plugin DLL's folder, binds every setting
 * into static ConfigEntry fields, starts an asynchronous load of the looping sound, and then
 * applies all Harmony patches in the assembly. The other classes read these static fields live, so
 * changed config values take effect without a restart. The patches are applied before the sound
 * has finished loading, so every reader must treat Clip as possibly null until LoadClip stores it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace CursedPhoneMod
{
    [BepInPlugin(Guid, "Cursed Phone", "1.0.0")]
    public class CursedPhonePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "com.owner.cursedphone";

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> DollarValue;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<float> SoundRange;
        internal static ConfigEntry<float> ReverbMix;
        internal static ConfigEntry<float> LureRange;
        internal static ConfigEntry<float> LureInterval;
        internal static ConfigEntry<bool> KeepRingingAfterDrop;
        internal static ConfigEntry<bool> WeakestDurability;
        internal static ConfigEntry<float> ExtraBreakSpeed;

        /// <summary>
        /// Null until LoadClip succeeds. If the file is missing or unreadable it stays null for the
        /// session, and CursedPhone never starts the sound.
        /// </summary>
        internal static AudioClip Clip;

        private static string _dir;

        void Awake()
        {
            Log = Logger;
            // LoadClip looks for the OGG file in this folder, next to the DLL.
            _dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            DollarValue = Config.Bind("Phone", "DollarValue", 30000f, "What the phone is worth, in dollars.");
            WeakestDurability = Config.Bind("Phone", "UseWeakestDurability", true,
                "Give the phone the game's weakest durability preset (Weak+++).");
            // A value of 0 or below makes CursedPhone.OnCollisionEnter return at once.
            ExtraBreakSpeed = Config.Bind("Phone", "ExtraBreakSpeed", 3f,
                "After the phone has been picked up once, any hit harder than this relative speed (m/s) forces a break, "
                + "on top of the game's own damage rules. 0 turns this off.");
            Volume = Config.Bind("Sound", "Volume", 1f, "Loudness of the looping sound.");
            SoundRange = Config.Bind("Sound", "RangeMetres", 90f, "How far away (m) the sound can still be heard.");
            ReverbMix = Config.Bind("Sound", "ReverbMix", 1.1f, "How much of the game's 3D reverb / echo is applied (0 to 1.1).");
            KeepRingingAfterDrop = Config.Bind("Sound", "KeepRingingAfterDrop", false,
                "If true, once picked up the phone never stops ringing, even when dropped.");
            LureRange = Config.Bind("Enemies", "LureRangeMetres", 500f,
                "Enemies within this distance (m) of the phone are sent to it. The default covers the whole map.");
            LureInterval = Config.Bind("Enemies", "LureIntervalSeconds", 2f,
                "How often (s) the lure is repeated while the phone is ringing.");

            // Runs as a coroutine, so Awake returns at once and Clip is only filled in on a later
            // frame.
            StartCoroutine(LoadClip("cb.ogg"));
            new Harmony(Guid).PatchAll();
            Log.LogInfo("Cursed Phone loaded");
        }

        private IEnumerator LoadClip(string file)
        {
            float t0 = Time.realtimeSinceStartup;
            // UnityWebRequest loads local files through a file URI, not a bare path.
            string uri = new System.Uri(Path.Combine(_dir, file)).AbsoluteUri;   // escapes '&' and friends
            using (var req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                // On failure Clip is left as it was and the coroutine ends.
                if (req.result != UnityWebRequest.Result.Success) { Log.LogError("Failed to load " + file + " (" + uri + "): " + req.error); yield break; }
                AudioClip c = DownloadHandlerAudioClip.GetContent(req);
                if (c == null) { Log.LogError("Loaded " + file + " but the clip is null (bad OGG?)"); yield break; }
                // The name shows up in ModAudio's fallback GameObject name, for example
                // ModSound_cb.ogg.
                c.name = file;
                Clip = c;
                Log.LogInfo("Loaded " + file + ": " + c.length.ToString("0.0") + " s in " + (Time.realtimeSinceStartup - t0).ToString("0.00") + " s");
            }
        }
    }
}
