using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using CursedPhoneMod;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The Unity stand-in is global state, so every test is in this one class and none runs beside another.
public class PluginTests : IDisposable
{
    /// <summary>
    /// Must match the path the plug-in's ConfigFile builds from its GUID, or the edited value below
    /// would not be read at load.
    /// </summary>
    const string ConfigPath = "BepInEx/config/com.owner.cursedphone.cfg";

    static readonly string LoadLog;

    // Loaded once, as BepInEx does, from a settings file that a user has edited; before any test.
    static PluginTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // Only DollarValue is edited, so every other key takes its default, which is what the load
        // test expects.
        File.WriteAllText(ConfigPath, "[Phone]\nDollarValue = 12345\n");
        LoadLog = Capture(Level.LoadPlugin);
    }

    Level level;
    readonly string buildLog;

    /// <summary>
    /// The captured build output holds the arming message checked by EveryPhoneIsArmedOnce.
    /// </summary>
    public PluginTests() { buildLog = Capture(() => level = new Level()); }

    GameObject Phone => level.Phones[0];
    PhysGrabObjectImpactDetector Impact => Phone.GetComponent<PhysGrabObjectImpactDetector>();

    public void Dispose()
    {
        // These are the defaults the load test finds in the file, put back after tests that change
        // them.
        CursedPhonePlugin.WeakestDurability.Value = true;
        CursedPhonePlugin.KeepRingingAfterDrop.Value = false;
        CursedPhonePlugin.LureInterval.Value = 2f;
        CursedPhonePlugin.ExtraBreakSpeed.Value = 3f;
        SemiFunc.masterClientOrSingleplayer = true;
        // One frame after the Destroy lets the old level go before the next test builds its own.
        Object.Destroy(level.Root);
        Level.Wait(0.1f);
    }

    static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        // The finally puts the console back even when the action throws, so a failing test can't
        // swallow later output.
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    [Fact]
    public void LoadingBindsTheSettingsPatchesAndLoadsTheClip()
    {
        string cfg = File.ReadAllText(ConfigPath);
        // The newlines on both sides make each key match a whole line, so Volume = 1 can't pass on
        // a longer value.
        foreach (string key in new[] { "DollarValue = 12345", "UseWeakestDurability = True", "ExtraBreakSpeed = 3", "Volume = 1", "RangeMetres = 90",
                                       "ReverbMix = 1.1", "KeepRingingAfterDrop = False", "LureRangeMetres = 500", "LureIntervalSeconds = 2" })
            Assert.Contains("\n" + key + "\n", cfg);
        Assert.Contains("## What the phone is worth, in dollars.\n", cfg);
        Assert.Equal(12345f, CursedPhonePlugin.DollarValue.Value);
        Assert.Equal(new[] { "DollarValueSetLogic", "DollarValueSetRPC", "PhoneRing", "Start" }, Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        // The last argument compares to two decimal places.
        Assert.Equal(2f, CursedPhonePlugin.Clip.length, 2);
        Assert.Contains("[Info   :Cursed Phone] Loaded cb.ogg: 2.0 s", LoadLog);
    }

    [Fact]
    public void AMissingOrBadSoundFileIsLoggedAndPhonesRingSilentlyButStillLure()
    {
        AudioClip loaded = CursedPhonePlugin.Clip;
        CursedPhonePlugin plugin = Resources.FindObjectsOfTypeAll<CursedPhonePlugin>().Single();
        // LoadClip is private, so it is reached by reflection and run as a coroutine on the loaded
        // plug-in.
        MethodInfo loadClip = typeof(CursedPhonePlugin).GetMethod("LoadClip", BindingFlags.Instance | BindingFlags.NonPublic);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(CursedPhonePlugin).Assembly.Location), "bad.ogg"), "not a sound");
        try
        {
            // Clearing the clip first shows that neither failed load sets one; the finally
            // restores it for later tests.
            CursedPhonePlugin.Clip = null;
            string log = Capture(() =>
            {
                foreach (string file in new[] { "missing.ogg", "bad.ogg" }) plugin.StartCoroutine((IEnumerator)loadClip.Invoke(plugin, new object[] { file }));
                Level.Wait(0.1f);
            });
            Assert.Contains("[Error  :Cursed Phone] Failed to load missing.ogg", log);
            Assert.Contains("[Error  :Cursed Phone] Loaded bad.ogg but the clip is null", log);
            Assert.Null(CursedPhonePlugin.Clip);

            level.Grab(Phone, "Alice");
            Level.Wait(0.1f);
            Assert.Null(Level.SoundOf(Phone));
            // Within 0.1 s of the grab the nearest enemy is lured once even though no sound plays.
            Assert.Equal(1, level.Enemies[0].investigations);
        }
        finally { CursedPhonePlugin.Clip = loaded; }
    }

    [Fact]
    public void TheVanillaRingNeverRuns()
    {
        // A hundred frames, long enough for the game's own ring to have run had it not been
        // blocked.
        Level.Wait(10f);
        Assert.Equal(0, Phone.GetComponent<PhoneValuable>().rings);
    }

    [Fact]
    public void EveryPhoneIsArmedOnce()
    {
        Assert.Contains("Phone armed: 'Phone 1' pgo=True valuable=True impact=True host=True", buildLog);
        // The game's Start again, say on a level reload, gives no second CursedPhone.
        typeof(PhoneValuable).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Phone.GetComponent<PhoneValuable>(), null);
        Level.Wait(0.1f);
        // Sorting by name puts Phone 1 before Phone 2, matching the order of level.Phones, so each
        // phone holds exactly one CursedPhone.
        Assert.Equal(level.Phones, Resources.FindObjectsOfTypeAll<CursedPhone>().Select(c => c.gameObject).OrderBy(g => g.name));
    }

    [Fact]
    public void APhonesValueIsPinnedAndOtherValuablesKeepTheirOwn()
    {
        ValuableObject value = Phone.GetComponent<ValuableObject>();
        Assert.Equal(12345f, value.dollarValueCurrent);
        value.DollarValueSetRPC(777f);
        level.Other.DollarValueSetRPC(777f);
        Assert.Equal((12345, 12345f, 12345f, true), (value.dollarValueOverride, value.dollarValueOriginal, value.dollarValueCurrent, value.dollarValueSet));
        Assert.Equal(777f, level.Other.dollarValueCurrent);
    }

    [Fact]
    public void TheWeakestDurabilityIsAppliedAndPutBackUnlessTurnedOff()
    {
        // The weakest preset is applied, and a fragility forced to 1 is put back within one frame.
        Durability weakest = Level.Presets.Single(p => p.name == "Durability Weak+++");
        Assert.Same(weakest, Phone.GetComponent<ValuableObject>().durabilityPreset);
        Assert.Equal((weakest.fragility, weakest.durability), (Impact.fragility, Impact.durability));
        Impact.fragility = 1f;
        Level.Wait(0.1f);
        Assert.Equal(weakest.fragility, Impact.fragility);

        // With the setting off, the forced fragility and the Medium preset both survive 2 s.
        CursedPhonePlugin.WeakestDurability.Value = false;
        Phone.GetComponent<ValuableObject>().durabilityPreset = Level.Presets[0];
        Impact.fragility = 1f;
        Level.Wait(2f);
        Assert.Equal(1f, Impact.fragility);
        Assert.Same(Level.Presets[0], Phone.GetComponent<ValuableObject>().durabilityPreset);
    }

    [Fact]
    public void AHeldPhoneRingsThroughTheGamesSoundAndStopsWhenDropped()
    {
        string log = Capture(() =>
        {
            level.Grab(Phone, "Alice");
            Level.Wait(0.1f);
        });
        Assert.Contains("Phone picked up by 'Alice'", log);
        AudioSource sound = Level.SoundOf(Phone);
        Assert.True(sound.loop);
        Assert.Equal(90f, sound.maxDistance);
        // The ring is routed through the mixer group of the AudioManager's default source.
        Assert.Same(AudioManager.instance.AudioDefault.GetComponent<AudioSource>().outputAudioMixerGroup, sound.outputAudioMixerGroup);
        Level.Drop(Phone);
        Level.Wait(0.1f);
        Assert.Null(Level.SoundOf(Phone));
    }

    [Fact]
    public void RingingRules()
    {
        level.Grab(Phone, "Alice");
        Level.Wait(0.1f);
        // A sound stopped while the phone is held plays again within 0.3 s.
        Level.SoundOf(Phone).Stop();
        Level.Wait(0.3f);
        Assert.NotNull(Level.SoundOf(Phone));

        CursedPhonePlugin.KeepRingingAfterDrop.Value = true;
        Level.Drop(Phone);
        Level.Wait(3f);
        Assert.NotNull(Level.SoundOf(Phone));

        Phone.GetComponent<PhysGrabObject>().dead = true;
        Level.Wait(0.1f);
        Assert.Null(Level.SoundOf(Phone));

        // Without an AudioManager the phone falls back to a plain source, which its CursedPhone stops when destroyed.
        Object.Destroy(AudioManager.instance.gameObject);
        Level.Wait(0.1f);
        GameObject other = level.Phones[1];
        level.Grab(other, "Bob");
        Level.Wait(0.1f);
        AudioSource sound = Level.SoundOf(other);
        Assert.Equal((7.2f, 90f), (sound.minDistance, sound.maxDistance));
        Object.Destroy(other.GetComponent<CursedPhone>());
        Level.Wait(0.1f);
        Assert.Null(Level.SoundOf(other));
    }

    [Fact]
    public void ARingingPhoneLuresTheEnemiesInRangeEveryInterval()
    {
        string log = Capture(() =>
        {
            level.Grab(Phone, "Alice");
            Level.Wait(2.5f);
        });
        Assert.Contains("Lure #1 at (0.00, 0.00, 1.00) range 500 (enemies spawned: 3)", log);
        // With a 2 s interval, 2.5 s gives lures at 0 and 2 s: enemies at 10 and 100 m are lured
        // twice, and the one at 600 m, beyond the 500 m range, never.
        Assert.Equal(new[] { 2, 2, 0 }, level.Enemies.Select(e => e.investigations));
        Assert.Equal(Phone.transform.position, level.Enemies[0].investigatePoint);
    }

    [Fact]
    public void TheLureIsNeverMoreOftenThanHalfASecondNorSentByAClient()
    {
        // An interval of 0.1 s acts as 0.5 s: over 1.2 s lures fall at 0, 0.5 and 1.0 s, three in
        // all.
        CursedPhonePlugin.LureInterval.Value = 0.1f;
        level.Grab(Phone, "Alice");
        Level.Wait(1.2f);
        Assert.Equal(3, level.Enemies[0].investigations);

        // As a client no lure is sent, so the count stays at three over 2 s.
        SemiFunc.masterClientOrSingleplayer = false;
        Level.Wait(2f);
        Assert.Equal(3, level.Enemies[0].investigations);
    }

    [Fact]
    public void AHardHitBreaksAHeldPhone()
    {
        level.Grab(Phone, "Alice");
        Level.Wait(0.1f);
        // With ExtraBreakSpeed 3, a 3 m/s hit records a medium break and, a second later, 6 m/s a
        // heavy one.
        Level.Hit(Phone, 3f);
        Level.Wait(1f);
        Level.Hit(Phone, 6f);
        Assert.Equal(new[] { "medium at (0.00, -0.10, 1.00)", "heavy at (0.00, -0.10, 1.00)" }, Impact.breaks);
    }

    [Fact]
    public void BreakRules()
    {
        // A hit before the phone is grabbed doesn't count, and 2.9 m/s stays under the 3 m/s
        // threshold.
        Level.Hit(Phone, 10f);
        level.Grab(Phone, "Alice");
        Level.Wait(0.1f);
        Level.Hit(Phone, 2.9f);
        Assert.Empty(Impact.breaks);
        Level.Hit(Phone, 3f);
        // A second 3 m/s hit 0.5 s after the first adds no break.
        Level.Wait(0.5f);
        Level.Hit(Phone, 3f);
        Assert.Single(Impact.breaks);

        Level.Wait(1f);
        // After a second, three 7 m/s hits add nothing: with ExtraBreakSpeed at 0, as a client,
        // and on a dead phone.
        CursedPhonePlugin.ExtraBreakSpeed.Value = 0f;
        Level.Hit(Phone, 7f);
        CursedPhonePlugin.ExtraBreakSpeed.Value = 3f;
        SemiFunc.masterClientOrSingleplayer = false;
        Level.Hit(Phone, 7f);
        SemiFunc.masterClientOrSingleplayer = true;
        Phone.GetComponent<PhysGrabObject>().dead = true;
        Level.Hit(Phone, 7f);
        Assert.Single(Impact.breaks);
    }
}
