// The host's part: what BepInEx, Unity and the game do around the plug-in. It loads the plug-in,
// builds a level out of the game's stand-in and turns typed commands into frames, grabs and hits.
using System;
using System.Globalization;
using System.Linq;
using CursedPhoneMod;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>
    /// Printed at start and again whenever Run rejects a line, so a mistyped command only shows the
    /// usage.
    /// </summary>
    const string Help = "Commands: grab N PLAYER | drop N | wait SECONDS | hit N SPEED | kill N | client | host | status | quit  (N is 1 or 2)";

    public static void Main()
    {
        Level.LoadPlugin();
        Level level = new Level();
        Console.WriteLine(Help);
        string line;
        // Reads until end of input, when ReadLine gives null, or until a quit line; every line is
        // one command run against the same level.
        while ((line = Console.ReadLine()) != null)
        {
            // RemoveEmptyEntries lets several spaces separate words and turns a blank line into no
            // words, which is skipped.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            if (!level.Run(words)) Console.WriteLine(Help);
        }
    }
}

/// <summary>A level of the game with two phones, three enemies and one other valuable.</summary>
public class Level
{
    // Assets of the game: they outlive every level.
    public static readonly Durability[] Presets = { Preset("Durability Medium", 50f, 100f), Preset("Durability Weak", 80f, 60f), Preset("Durability Weak+++", 100f, 20f) };

    /// <summary>
    /// Every object of the level is parented under this root, so destroying it removes the whole
    /// level at once.
    /// </summary>
    public readonly GameObject Root = new GameObject("Level");
    public readonly GameObject[] Phones;
    public readonly Enemy[] Enemies;
    public readonly ValuableObject Other;

    /// <summary>As BepInEx does: the plug-in on a GameObject of its own, then frames while its clip loads.</summary>
    public static void LoadPlugin()
    {
        // The plug-in gets its own GameObject outside any Root, so it outlives every Level; the
        // Wait then runs five 0.1 s frames for its clip to load.
        new GameObject("BepInEx_Manager").AddComponent<CursedPhonePlugin>();
        Wait(0.5f);
    }

    /// <summary>
    /// Builds the managers first, then enemies at 10, 100 and 600 m along x, phones at z = +1 and
    /// -1 and a vase, all under Root.
    /// </summary>
    public Level()
    {
        Add("Audio Manager", default).AddComponent<AudioManager>();
        EnemyDirector director = Add("Enemy Director", default).AddComponent<EnemyDirector>();
        Enemies = new[] { 10f, 100f, 600f }.Select(d => Add("Enemy " + d + " m away", new Vector3(d, 0f, 0f)).AddComponent<Enemy>()).ToArray();
        director.enemiesSpawned.AddRange(Enemies);
        Phones = new[] { Phone("Phone 1", new Vector3(0f, 0f, 1f)), Phone("Phone 2", new Vector3(0f, 0f, -1f)) };
        Other = Add("Vase", new Vector3(-2f, 0f, 0f)).AddComponent<ValuableObject>();
        // The first frames start the valuables and arm the phones.
        Wait(0.2f);
    }

    public static void Wait(float seconds)
    {
        // Time passes in fixed 0.1 s frames: Wait(2.5f) runs 25 steps, while anything under 0.05 s
        // or negative runs none.
        for (int i = Mathf.RoundToInt(seconds * 10f); i > 0; i--) Engine.Step(0.1f);
    }

    public void Grab(GameObject phone, string playerName)
    {
        // Each call adds a new player object at the phone, marks the phone grabbed and records the
        // player as a holder and as the last grabber.
        PlayerAvatar player = Add(playerName, phone.transform.position).AddComponent<PlayerAvatar>();
        player.playerName = playerName;
        PhysGrabObject pgo = phone.GetComponent<PhysGrabObject>();
        pgo.grabbed = true;
        pgo.playerGrabbing.Add(player);
        pgo.lastPlayerGrabbing = player;
    }

    public static void Drop(GameObject phone)
    {
        // Clears the holders but leaves lastPlayerGrabbing as it was.
        PhysGrabObject pgo = phone.GetComponent<PhysGrabObject>();
        pgo.grabbed = false;
        pgo.playerGrabbing.Clear();
    }

    /// <summary>The phone hits the floor just below it at this speed.</summary>
    public static void Hit(GameObject phone, float speed)
    {
        // The velocity points straight down and the contact sits 0.1 below the phone, so phone 1
        // at (0, 0, 1) is hit at (0, -0.1, 1).
        Engine.Collide(phone, new Collision(new Vector3(0f, -speed, 0f), phone.transform.position - new Vector3(0f, 0.1f, 0f)));
    }

    /// <summary>The playing sound that follows the phone, if any.</summary>
    public static AudioSource SoundOf(GameObject phone)
    {
        // Only a source whose direct parent is the phone and that is playing counts, so a stopped
        // sound gives null.
        return Resources.FindObjectsOfTypeAll<AudioSource>().FirstOrDefault(s => s.transform.parent == phone.transform && s.isPlaying);
    }

    /// <summary>Runs one typed command; false when it is unknown or lacks a number.</summary>
    public bool Run(string[] w)
    {
        // A phone is chosen only when the second word is a whole number from 1 to the phone count;
        // otherwise it stays null and the guards below reject phone commands.
        GameObject phone = w.Length > 1 && int.TryParse(w[1], out int n) && n >= 1 && n <= Phones.Length ? Phones[n - 1] : null;
        // Reads the third word when there is one, else the second, with a dot as decimal point
        // whatever the culture: wait 2 reads 2, hit 1 6 reads 6.
        bool hasNumber = float.TryParse(w.Length > 2 ? w[2] : w.Length > 1 ? w[1] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
        // A case whose when guard fails falls to default, so a known command with a bad argument
        // also returns false.
        switch (w[0])
        {
            case "grab" when phone != null && w.Length > 2: Grab(phone, w[2]); break;
            case "drop" when phone != null: Drop(phone); break;
            case "wait" when hasNumber: Wait(number); break;
            case "hit" when phone != null && w.Length > 2 && hasNumber: Hit(phone, number); break;
            case "kill" when phone != null: phone.GetComponent<PhysGrabObject>().dead = true; break;
            // client and host only set the static SemiFunc.masterClientOrSingleplayer flag;
            // nothing in the level is rebuilt.
            case "client": SemiFunc.masterClientOrSingleplayer = false; break;
            case "host": SemiFunc.masterClientOrSingleplayer = true; break;
            case "status": Status(); break;
            default: return false;
        }
        return true;
    }

    private void Status()
    {
        foreach (GameObject phone in Phones)
        {
            ValuableObject v = phone.GetComponent<ValuableObject>();
            PhysGrabObjectImpactDetector impact = phone.GetComponent<PhysGrabObjectImpactDetector>();
            AudioSource sound = SoundOf(phone);
            // A phone with no preset prints none rather than throwing.
            Console.WriteLine(phone.name + ": value $" + v.dollarValueCurrent + ", preset " + (v.durabilityPreset != null ? v.durabilityPreset.name : "none")
                + ", fragility " + impact.fragility + ", durability " + impact.durability + ", breaks [" + string.Join("; ", impact.breaks) + "]"
                + ", vanilla rings " + phone.GetComponent<PhoneValuable>().rings + ", " + (sound != null ? "sound playing, range " + sound.maxDistance + " m" : "silent"));
        }
        foreach (Enemy e in Enemies)
            Console.WriteLine(e.gameObject.name + ": " + (e.investigations > 0 ? "last lured to " + e.investigatePoint : "never lured"));
        Console.WriteLine(Other.gameObject.name + ": value $" + Other.dollarValueCurrent);
    }

    private GameObject Add(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(Root.transform, false);
        go.transform.position = position;
        return go;
    }

    private GameObject Phone(string name, Vector3 position)
    {
        GameObject go = Add(name, position);
        go.AddComponent<PhysGrabObject>();
        // Every phone starts on the first preset, Durability Medium, and its impact detector gets
        // the same fragility 50 and durability 100.
        go.AddComponent<ValuableObject>().durabilityPreset = Presets[0];
        PhysGrabObjectImpactDetector impact = go.AddComponent<PhysGrabObjectImpactDetector>();
        impact.fragility = Presets[0].fragility;
        impact.durability = Presets[0].durability;
        go.AddComponent<PhoneValuable>();
        return go;
    }

    private static Durability Preset(string name, float fragility, float durability)
    {
        return new Durability { name = name, fragility = fragility, durability = durability };
    }
}
