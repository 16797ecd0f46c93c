// Stand-in for the game's own classes (in the global namespace, as the game's are), which can't run
// here: a phone that rings by itself, valuables, grabbing, breaking, enemies and game sounds.
// The methods that the plug-in patches are NoInlining, so that the JIT can't inline them past Harmony.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class PhoneValuable : MonoBehaviour
{
    public int rings;
    private float _nextRing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { _nextRing = Time.time + 3f; }

    private void Update()
    {
        if (Time.time < _nextRing) return;
        _nextRing = Time.time + 3f;
        PhoneRing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PhoneRing()
    {
        rings++;
        Debug.Log(gameObject.name + ": vanilla ring");
    }
}

public class ValuableObject : MonoBehaviour
{
    public int dollarValueOverride;
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet;
    public Durability durabilityPreset;

    private void Start() { DollarValueSetLogic(); }

    /// <summary>The host picks the value and hands it to every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic()
    {
        DollarValueSetRPC(dollarValueOverride != 0 ? dollarValueOverride : System.Random.Shared.Next(1000, 5000));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public string playerName;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PlayerAvatar> playerGrabbing = new List<PlayerAvatar>();
    public PlayerAvatar lastPlayerGrabbing;
    public bool dead;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float fragility, durability;
    public List<string> breaks = new List<string>();

    public void BreakMedium(Vector3 point, bool forceBreak) => Break("medium at " + point);
    public void BreakHeavy(Vector3 point, bool forceBreak, float minimumValue) => Break("heavy at " + point);

    private void Break(string what)
    {
        breaks.Add(what);
        Debug.Log(gameObject.name + ": " + what + " break");
    }
}

public class Durability : ScriptableObject
{
    public float fragility, durability;
}

public static class SemiFunc
{
    /// <summary>The stand-in's flag: true in single player or as host; false makes this game a client.</summary>
    public static bool masterClientOrSingleplayer = true;

    public static bool IsMasterClientOrSingleplayer() => masterClientOrSingleplayer;

    /// <summary>Sends every spawned enemy within range to the position.</summary>
    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly)
    {
        if (EnemyDirector.instance == null) return;
        foreach (Enemy e in EnemyDirector.instance.enemiesSpawned)
            if (Vector3.Distance(e.transform.position, position) <= range) e.Investigate(position);
    }
}

/// <summary>The stand-in's own small enemy: it records where it was sent.</summary>
public class Enemy : MonoBehaviour
{
    public int investigations;
    public Vector3 investigatePoint;

    public void Investigate(Vector3 point)
    {
        investigations++;
        investigatePoint = point;
        Debug.Log(gameObject.name + " goes to investigate " + point);
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<Enemy> enemiesSpawned = new List<Enemy>();

    private void Awake() { instance = this; }
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default }

    public static AudioManager instance;
    public GameObject AudioDefault;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
        SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
        AudioDefault = new GameObject("Audio Default");
        AudioDefault.transform.SetParent(transform, false);
        AudioSource source = AudioDefault.AddComponent<AudioSource>();
        // The game's default hearing range.
        source.maxDistance = 30f;
        source.outputAudioMixerGroup = new AudioMixerGroup { name = "Sound" };
    }
}

/// <summary>A game sound: each Play makes a one-shot source that goes once its clip has played.</summary>
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 1f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend = 1f, Doppler = 1f, ReverbMix = 1f;
    public float FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public List<Collider> LowPassIgnoreColliders;

    public AudioSource Play(Transform follow, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
        => Spawn(follow, follow.position, volumeMultiplier, falloffMultiplier);

    public AudioSource Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
        => Spawn(null, position, volumeMultiplier, falloffMultiplier);

    private AudioSource Spawn(Transform follow, Vector3 position, float volumeMultiplier, float falloffMultiplier)
    {
        AudioClip clip = Sounds != null && Sounds.Length > 0 ? Sounds[System.Random.Shared.Next(Sounds.Length)] : null;
        if (clip == null) return null;
        GameObject go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        if (follow != null) go.transform.SetParent(follow, true);

        AudioSource def = AudioManager.instance.AudioDefault.GetComponent<AudioSource>();
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = Volume * volumeMultiplier;
        source.pitch = Pitch;
        source.spatialBlend = SpatialBlend;
        source.dopplerLevel = Doppler;
        source.reverbZoneMix = ReverbMix;
        source.maxDistance = def.maxDistance * FalloffMultiplier * falloffMultiplier;
        source.outputAudioMixerGroup = def.outputAudioMixerGroup;
        source.Play();
        Object.Destroy(go, clip.length / Pitch);
        return source;
    }
}
