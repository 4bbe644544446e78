using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZALDEDEX.RandomSizeValuables;

// The tests share the plugin's static state and Harmony's patches, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts each test from no config file, in single player, with the log captured; afterwards every
// object is destroyed, the plugin with its patches among them.
public abstract class GameTest : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine("BepInEx", "config", RandomSizeValuablesPlugin.PluginGuid + ".cfg");
    protected readonly StringWriter Output = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected GameTest()
    {
        if (File.Exists(ConfigPath))
        {
            File.Delete(ConfigPath);
        }

        SemiFunc.GameMode = SemiFunc.Mode.SinglePlayer;
        Console.SetOut(Output);
    }

    protected static GameObject StartPlugin()
    {
        GameObject bepInEx = new GameObject("BepInEx_Manager");
        bepInEx.AddComponent<RandomSizeValuablesPlugin>();
        return bepInEx;
    }

    // Starts the plugin, sets it up, and has the game spawn the example's level.
    protected static ValuableObject[] RunLevel(Action configure)
    {
        StartPlugin();
        configure();
        Program.BuildLevel().SetupHost();
        return UnityEngine.Object.FindObjectsOfType<ValuableObject>();
    }

    public void Dispose()
    {
        foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>())
        {
            UnityEngine.Object.Destroy(transform.gameObject);
        }

        Console.SetOut(console);
    }
}
