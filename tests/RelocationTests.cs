/*
 * Checks what a hit does to a resized valuable on the example level: where it moves, how its
 * value, motion and damage state end up, and what is logged. Each case changes settings inside the
 * callback given to ResizedValuable and then calls Program.Hit with a chosen amount.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZALDEDEX.RandomSizeValuables;

public class RelocationTests : GameTest
{
    // A resized valuable of the example's level, every name resized; the level point at z 4,
    // nearest to every valuable, is blocked, the one at z 8 is free and the one at z 40 out of range.
    private static ValuableObject ResizedValuable(Action configure = null)
    {
        // First throws if no valuable is resized, so a case fails here instead of passing its
        // asserts on an untouched valuable.
        return RunLevel(() =>
        {
            RandomSizeValuablesPlugin.VariantValuableSpawnChance.Value = 100f;
            configure?.Invoke();
        }).First(Program.IsResized);
    }

    [Fact]
    public void A_hit_never_grabbed_resized_valuable_moves_above_the_nearest_safe_point_with_its_value_restored()
    {
        ValuableObject valuable = ResizedValuable();
        PhysGrabObject physGrabObject = valuable.GetComponent<PhysGrabObject>();
        Rigidbody rigidbody = valuable.GetComponent<Rigidbody>();
        // Both are set nonzero so the asserts can show that relocation zeroes them.
        rigidbody.velocity = rigidbody.angularVelocity = Vector3.one;
        float value = valuable.dollarValueCurrent;

        // 1e6 goes far past any value. The same hit with RelocateOnDamaged off leaves dead true,
        // while here it stays false and the value comes back.
        Program.Hit(valuable, 1e6f);

        // The free level point at z 8 lies at x 7, and the valuable is placed over it, so y is
        // only checked from below.
        Assert.Equal(7f, valuable.transform.position.x);
        Assert.Equal(8f, valuable.transform.position.z);
        Assert.True(valuable.transform.position.y >= 0.5f);
        Assert.Equal(Vector3.zero, rigidbody.velocity);
        Assert.Equal(Vector3.zero, rigidbody.angularVelocity);
        Assert.Equal(value, valuable.dollarValueCurrent);
        Assert.Equal(value, valuable.dollarValueOriginal);
        Assert.False(physGrabObject.dead);
        Assert.Contains("Relocated ungrabbed value-loss valuable", Output.ToString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void With_no_safe_point_in_range_it_falls_back_to_the_nearest_safe_point_only_when_allowed(bool useFallback)
    {
        ValuableObject valuable = ResizedValuable(() =>
        {
            // A range of 1 reaches no level point. The result then rests on the fallback: with it
            // on, the valuable moves to the z 8 point; with it off, it stays put and a failure
            // line is logged.
            RandomSizeValuablesPlugin.LevelPointSearchRange.Value = 1f;
            RandomSizeValuablesPlugin.UseFallbackLevelPoint.Value = useFallback;
        });
        Vector3 from = valuable.transform.position;

        Program.Hit(valuable, 100f);

        Assert.Equal(useFallback ? 8f : from.z, valuable.transform.position.z);
        Assert.Equal(!useFallback, Output.ToString().Contains("Failed to find safe level point"));
    }

    [Fact]
    public void A_grabbed_valuable_is_not_moved_and_no_longer_tracked()
    {
        ValuableObject valuable = ResizedValuable();
        PhysGrabObject physGrabObject = valuable.GetComponent<PhysGrabObject>();
        // Being grabbed at the time of the hit leaves the valuable where it is and drops its
        // VariantState entry.
        physGrabObject.grabbed = true;
        Vector3 from = valuable.transform.position;

        Program.Hit(valuable, 100f);

        Assert.Equal(from, valuable.transform.position);
        Assert.False(VariantState.TryGet(physGrabObject, out _));
    }

    [Fact]
    public void MaxRelocateAttempts_caps_the_moves()
    {
        // The first hit spends the only attempt. The second moves nothing and its loss is kept, so
        // the value falls.
        ValuableObject valuable = ResizedValuable(() => RandomSizeValuablesPlugin.MaxRelocateAttempts.Value = 1);
        Program.Hit(valuable, 100f);
        Vector3 relocated = valuable.transform.position;
        float value = valuable.dollarValueCurrent;

        Program.Hit(valuable, 100f);

        Assert.Equal(relocated, valuable.transform.position);
        Assert.True(valuable.dollarValueCurrent < value);
    }

    [Fact]
    public void A_loss_of_001_or_less_moves_nothing()
    {
        // With multiplier 1 the 0.005 hit is not divided, so the loss is 0.005, under 0.01.
        ValuableObject valuable = ResizedValuable(() => RandomSizeValuablesPlugin.BreakResistanceMultiplier.Value = 1f);
        Vector3 from = valuable.transform.position;

        Program.Hit(valuable, 0.005f);

        Assert.Equal(from, valuable.transform.position);
    }

    [Fact]
    public void With_RelocateOnDamaged_off_it_is_moved_and_its_damage_state_left()
    {
        ValuableObject valuable = ResizedValuable(() => RandomSizeValuablesPlugin.RelocateOnDamaged.Value = false);

        Program.Hit(valuable, 1e6f);

        Assert.Equal(8f, valuable.transform.position.z);
        Assert.True(valuable.GetComponent<PhysGrabObject>().dead);
    }

    [Fact]
    public void A_multiplayer_host_sends_the_restored_value_to_the_others()
    {
        ValuableObject valuable = ResizedValuable(() => SemiFunc.GameMode = SemiFunc.Mode.MultiplayerHost);

        Program.Hit(valuable, 100f);

        // dollarValueCurrent is read after the hit, so this is the restored value that the host
        // must send.
        Assert.Contains($"RPC DollarValueSetRPC({valuable.dollarValueCurrent}) to Others", Output.ToString());
    }
}
