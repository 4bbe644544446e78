/*
 * Starts the plugin, checks the config file it writes, restarts it on an edited file, and checks
 * that SetupHost prints a variant plan only while the plugin is alive.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using ZALDEDEX.RandomSizeValuables;

public class PluginTests : GameTest
{
    [Fact]
    public void Plugin_writes_its_config_reads_an_edit_back_clamped_and_patches_SetupHost_until_destroyed()
    {
        GameObject plugin = StartPlugin();
        string text = File.ReadAllText(ConfigPath);
        Assert.Equal(24, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
        UnityEngine.Object.Destroy(plugin);

        File.WriteAllText(ConfigPath, text.Replace("MaxVariantValuableCount = 50", "MaxVariantValuableCount = 500"));
        plugin = StartPlugin();
        // The file says 500 and 200 comes back, so reading it back clamps to this key's upper
        // bound of 200.
        Assert.Equal(200, RandomSizeValuablesPlugin.MaxVariantValuableCount.Value);

        ValuableDirector director = Program.BuildLevel();
        director.SetupHost();
        Assert.Single(Regex.Matches(Output.ToString(), "Variant plan:"));

        UnityEngine.Object.Destroy(plugin);
        director.SetupHost();
        Assert.Single(Regex.Matches(Output.ToString(), "Variant plan:"));
    }
}
