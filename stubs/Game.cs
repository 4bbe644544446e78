// Stand-in for the host game's types that the plugin touches, which can't be had here: the game
// mode, the level and its points, the valuables and the director that spawns them. The fields that
// the plugin reads by name through reflection keep those names.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public enum Mode { SinglePlayer, MultiplayerHost, MultiplayerClient }

    // Set by whoever starts the game.
    public static Mode GameMode = Mode.SinglePlayer;

    public static bool IsMasterClientOrSingleplayer() => GameMode != Mode.MultiplayerClient;

    public static bool IsMultiplayer() => GameMode != Mode.SinglePlayer;
}

public class PrefabRef
{
    public string PrefabName { get; set; }
    public string ResourcePath { get; set; }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }

    public Type VolumeType;
}

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;

    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<MonoBehaviour> playerGrabbing = new List<MonoBehaviour>();
    public bool hasNeverBeenGrabbed = true;
    public bool dead;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
    public bool isIndestructible;
    // What a hit takes off is multiplied by this.
    public float fragility = 1f;

    // Hits come only from whoever calls Break, so there is nothing here to pause.
    public void ImpactDisable(float time) { }

    // A hit takes value off the valuable, never below 0, and nothing while it is indestructible;
    // at 0 the object is dead.
    public void Break(float valueLost)
    {
        if (isIndestructible)
        {
            return;
        }

        ValuableObject valuable = GetComponent<ValuableObject>();
        float before = valuable.dollarValueCurrent;
        valuable.dollarValueCurrent = Mathf.Max(0f, before - valueLost * fragility);

        if (valuable.dollarValueCurrent <= 0f)
        {
            GetComponent<PhysGrabObject>().dead = true;
        }

        Console.WriteLine(FormattableString.Invariant($"[Game] {gameObject.name} hit: value {before:0.##} -> {valuable.dollarValueCurrent:0.##}"));
    }
}

public class LevelPoint : MonoBehaviour { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake()
    {
        Instance = this;
    }
}

public class ValuableDirector : MonoBehaviour
{
    // Size and value of a valuable of each volume type, in the order of ValuableVolume.Type.
    public static readonly Vector3[] Sizes =
    {
        new Vector3(0.2f, 0.2f, 0.2f), new Vector3(0.4f, 0.4f, 0.4f), new Vector3(0.6f, 0.6f, 0.6f), new Vector3(1f, 1f, 1f),
        new Vector3(1.6f, 0.6f, 0.8f), new Vector3(0.6f, 1.6f, 0.6f), new Vector3(0.8f, 2.6f, 0.8f),
    };
    public static readonly float[] Values = { 150f, 300f, 600f, 1200f, 1500f, 2000f, 3000f };

    // The prefab that each volume type spawns, set by whoever builds the level.
    public Dictionary<ValuableVolume.Type, PrefabRef> valuablePrefabs = new Dictionary<ValuableVolume.Type, PrefabRef>();

    public void SetupHost()
    {
        foreach (ValuableVolume volume in FindObjectsOfType<ValuableVolume>())
        {
            PrefabRef prefab = valuablePrefabs[volume.VolumeType];
            Spawn(prefab, volume, prefab.ResourcePath);
        }
    }

    public GameObject Spawn(PrefabRef valuable, ValuableVolume volume, string path)
    {
        GameObject spawned = new GameObject(valuable.PrefabName + "(Clone)");
        spawned.transform.position = volume.transform.position;
        spawned.transform.rotation = volume.transform.rotation;
        spawned.transform.localScale = Sizes[(int)volume.VolumeType];

        ValuableObject valuableObject = spawned.AddComponent<ValuableObject>();
        valuableObject.volumeType = volume.VolumeType;
        valuableObject.DollarValueSetRPC(Values[(int)volume.VolumeType]);

        spawned.AddComponent<PhysGrabObject>();
        spawned.AddComponent<PhysGrabObjectImpactDetector>();
        spawned.AddComponent<Rigidbody>();
        spawned.AddComponent<Renderer>();
        spawned.AddComponent<BoxCollider>();
        spawned.AddComponent<PhotonView>();
        return spawned;
    }
}
