/*
 * Checks how SetupHost resizes valuables on the example level: which ones are resized, that each
 * keeps to its volume type's scale band, and that each gets 2 to 5 times the base value. It also
 * checks what VariantState records for each, that the plan caps the count, the cases that resize
 * nothing, and how break resistance divides a hit's loss.
 */
using System.Linq;
using Xunit;
using ZALDEDEX.RandomSizeValuables;

public class VariantTests : GameTest
{
    private static ValuableObject[] Resized(ValuableObject[] valuables) => valuables.Where(Program.IsResized).ToArray();

    [Fact]
    public void SetupHost_resizes_each_prefab_name_once_within_its_band_and_raises_its_value()
    {
        ValuableObject[] valuables = RunLevel(() => RandomSizeValuablesPlugin.VariantValuableSpawnChance.Value = 100f);
        ValuableObject[] resized = Resized(valuables);

        // There are 8 valuables and 7 resized ones under 7 names, so one name is repeated and each
        // name is resized once.
        Assert.Equal(8, valuables.Length);
        Assert.Equal(7, resized.Select(v => v.gameObject.name).Distinct().Count());
        Assert.Equal(7, resized.Length);
        Assert.Equal(resized.Length, VariantState.AppliedVariantCount);
        Assert.True(VariantState.AppliedVariantCount <= VariantState.PlannedVariantCount);

        foreach (ValuableObject valuable in resized)
        {
            int type = (int)valuable.volumeType;
            // The scale is localScale.y over the base y of the valuable's type; a valuable 1.8
            // times its base size gives 1.8.
            float scale = valuable.transform.localScale.y / ValuableDirector.Sizes[type].y;
            (float min, float max) band = type <= 1 ? (1.5f, 3f) : type >= 5 ? (0.1f, 0.5f) : (0.5f, 2f);
            // Types 0 and 1 grow (1.5 to 3), types 5 and up shrink (0.1 to 0.5), and the rest go
            // either way (0.5 to 2). The 1e-4 margin allows for float error.
            Assert.InRange(scale, band.min - 1e-4f, band.max + 1e-4f);
            Assert.InRange(valuable.dollarValueCurrent / ValuableDirector.Values[type], 2f - 1e-4f, 5f + 1e-4f);
            Assert.Equal(valuable.dollarValueCurrent, valuable.dollarValueOriginal);

            Assert.True(VariantState.TryGet(valuable.GetComponent<PhysGrabObject>(), out ScaledValuableInfo info));
            // The recorded restorable value and start position must match the values set at resize
            // time, since relocation restores to them.
            Assert.Equal(valuable.dollarValueCurrent, info.RestorableValue);
            Assert.Equal(valuable.transform.position, info.InitialPosition);
        }
    }

    [Fact]
    public void No_more_are_resized_than_the_plan_holds()
    {
        ValuableObject[] valuables = RunLevel(() =>
        {
            RandomSizeValuablesPlugin.VariantValuableSpawnChance.Value = 100f;
            RandomSizeValuablesPlugin.MaxVariantValuableCount.Value = 3;
        });

        Assert.Equal(3, Resized(valuables).Length);
        Assert.Equal(3, VariantState.AppliedVariantCount);
    }

    [Theory]
    [InlineData("plan of 0")]
    [InlineData("mod disabled")]
    [InlineData("multiplayer client")]
    public void Nothing_is_resized(string why)
    {
        ValuableObject[] valuables = RunLevel(() =>
        {
            RandomSizeValuablesPlugin.VariantValuableSpawnChance.Value = why == "plan of 0" ? 0f : 100f;
            // The bonus is zeroed in every case, so only the cause named by why decides the
            // outcome.
            RandomSizeValuablesPlugin.BadLuckBonusPerEmptyLevel.Value = 0f;
            RandomSizeValuablesPlugin.ModEnabled.Value = why != "mod disabled";
            SemiFunc.GameMode = why == "multiplayer client" ? SemiFunc.Mode.MultiplayerClient : SemiFunc.Mode.SinglePlayer;
        });

        Assert.Empty(Resized(valuables));
    }

    [Theory]
    [InlineData(4f, 25f)]
    [InlineData(10.01f, 0f)]
    public void Break_resistance_divides_what_a_hit_takes_and_its_top_makes_unbreakable(float multiplier, float lost)
    {
        ValuableObject valuable = Resized(RunLevel(() =>
        {
            RandomSizeValuablesPlugin.VariantValuableSpawnChance.Value = 100f;
            RandomSizeValuablesPlugin.BreakResistanceMultiplier.Value = multiplier;
        }))[0];
        // It is marked grabbed so the hit is not followed by a relocation.
        valuable.GetComponent<PhysGrabObject>().grabbed = true;

        // The value Hit returns is compared to two decimal places.
        Assert.Equal(lost, Program.Hit(valuable, 100f), 2);
    }
}
