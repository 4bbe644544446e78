// The host's part: creates the plugin as BepInEx would, lays out a small level and has the game
// spawn its valuables on two levels, one after the other. The argument picks the game mode:
// SinglePlayer (the default), MultiplayerHost or MultiplayerClient.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using ZALDEDEX.RandomSizeValuables;

public static class Program
{
    public static void Main(string[] args)
    {
        SemiFunc.GameMode = args.Length > 0 ? Enum.Parse<SemiFunc.Mode>(args[0], true) : SemiFunc.Mode.SinglePlayer;

        GameObject bepInEx = new GameObject("BepInEx_Manager");
        bepInEx.AddComponent<RandomSizeValuablesPlugin>();
        ValuableDirector director = BuildLevel();

        for (int level = 1; level <= 2; level++)
        {
            Console.WriteLine($"--- Level {level} ({SemiFunc.GameMode}) ---");
            director.SetupHost();
            ValuableObject[] valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();

            foreach (ValuableObject valuable in valuables)
            {
                int type = (int)valuable.volumeType;
                string resized = IsResized(valuable)
                    ? $"  resized: scale x{valuable.transform.localScale.y / ValuableDirector.Sizes[type].y:0.00}, value {ValuableDirector.Values[type]:0} -> {valuable.dollarValueCurrent:0}"
                    : string.Empty;
                Console.WriteLine($"{valuable.gameObject.name,-18} {valuable.volumeType,-8} scale {valuable.transform.localScale} value {valuable.dollarValueCurrent:0}{resized}");
            }

            ValuableObject[] resizedValuables = valuables.Where(IsResized).ToArray();
            ValuableObject unresized = valuables.FirstOrDefault(v => !IsResized(v));

            if (resizedValuables.Length > 0 && unresized != null)
            {
                ValuableObject held = resizedValuables[0];
                held.GetComponent<PhysGrabObject>().grabbed = true;
                Console.WriteLine($"The same hit of 100: held resized {held.gameObject.name} lost {Hit(held, 100f):0.##}, unresized {unresized.gameObject.name} lost {Hit(unresized, 100f):0.##}");
            }

            if (resizedValuables.Length > 1)
            {
                ValuableObject untouched = resizedValuables[1];
                Vector3 from = untouched.transform.position;
                float before = untouched.dollarValueCurrent;
                Hit(untouched, 100f);
                Console.WriteLine($"Never-grabbed resized {untouched.gameObject.name}: was at {from}, now at {untouched.transform.position}; value {before:0} before the hit, {untouched.dollarValueCurrent:0} after the relocation");
            }

            foreach (ValuableObject valuable in valuables)
            {
                UnityEngine.Object.Destroy(valuable.gameObject);
            }
        }

        UnityEngine.Object.Destroy(bepInEx);
    }

    // A walkable floor; level points at z 4 (blocked by a crate, and the nearest to every volume),
    // 8 and 40; a volume of every type along x, with a second Medium one; a prefab for each type,
    // so the two Medium volumes share one prefab name.
    public static ValuableDirector BuildLevel()
    {
        NavMesh.Surfaces.Clear();
        NavMesh.Surfaces.Add(new Bounds(Vector3.zero, new Vector3(100f, 0f, 100f)));

        LevelGenerator generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();

        foreach (float z in new[] { 4f, 8f, 40f })
        {
            generator.LevelPathPoints.Add(Place<LevelPoint>("Level Point", new Vector3(7f, 0f, z)));
        }

        Place<BoxCollider>("Crate", new Vector3(7f, 0.5f, 4f));

        ValuableDirector director = new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        string[] names = { "Ring", "Clock", "Vase", "Globe", "Piano", "Lamp", "Statue" };

        for (int i = 0; i < names.Length; i++)
        {
            director.valuablePrefabs[(ValuableVolume.Type)i] = new PrefabRef { PrefabName = names[i], ResourcePath = "Valuables/" + names[i] };
        }

        for (int i = 0; i <= names.Length; i++)
        {
            ValuableVolume.Type type = i < names.Length ? (ValuableVolume.Type)i : ValuableVolume.Type.Medium;
            Place<ValuableVolume>("Volume " + type, new Vector3(2f * i, 0f, 0f)).VolumeType = type;
        }

        return director;
    }

    public static bool IsResized(ValuableObject valuable)
    {
        return valuable.transform.localScale.y != ValuableDirector.Sizes[(int)valuable.volumeType].y;
    }

    // Hits the valuable through the game's impact detector and returns what it lost.
    public static float Hit(ValuableObject valuable, float valueLost)
    {
        float before = valuable.dollarValueCurrent;
        valuable.GetComponent<PhysGrabObjectImpactDetector>().Break(valueLost);
        return before - valuable.dollarValueCurrent;
    }

    private static T Place<T>(string name, Vector3 position) where T : Component, new()
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.position = position;
        return gameObject.AddComponent<T>();
    }
}
