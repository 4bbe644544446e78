/*
 * Runs on the host or in single player: it picks up to a planned number of spawned valuables each
 * level, rescales them, multiplies their value and lowers their fragility or makes them
 * indestructible. A prefix on the director's host setup rolls the level's plan in VariantState,
 * including a bonus after empty levels. A postfix on Spawn asks VariantSelector whether the new
 * object qualifies, then changes it and registers a ScaledValuableInfo. A prefix/postfix pair on
 * Break compares the value before and after a hit, and a tracked valuable that lost value before
 * any grab is teleported to a free level point and restored. Non-public game fields are read and
 * written by name through ReflectionUtil, and all state is static, so BeginLevel has to run before
 * a level's spawns for the counts to hold.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace ZALDEDEX.RandomSizeValuables
{
    /// <summary>
    /// BepInEx registers the plugin under these constants, and PluginGuid is also the Harmony id,
    /// so OnDestroy removes only the patches this plugin made.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class RandomSizeValuablesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ZALDEDEX.RandomSizeValuables";
        public const string PluginName = "RandomSizeValuablesFix";
        public const string PluginVersion = "4.0.1";

        internal static RandomSizeValuablesPlugin Instance;
        /// <summary>
        /// Set in Awake and used by every static helper and patch class, so they assume Awake has
        /// run before any patch fires.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony harmony;

        /// <summary>
        /// Read by the SetupHost prefix and by TryCreateVariant; when false no plan is rolled and
        /// no spawned object is changed or registered.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        /// <summary>
        /// Number of independent rolls in BeginLevel, so it is also the most variants one level can
        /// plan.
        /// </summary>
        internal static ConfigEntry<int> MaxVariantValuableCount;
        /// <summary>
        /// Percent chance, 0 to 100, tested once per roll in BeginLevel.
        /// </summary>
        internal static ConfigEntry<float> VariantValuableSpawnChance;
        /// <summary>
        /// Multiplied by the count of consecutive empty levels and added to the base chance before
        /// clamping to 100.
        /// </summary>
        internal static ConfigEntry<float> BadLuckBonusPerEmptyLevel;

        /// <summary>
        /// Percent chance rolled per candidate spawn in PassesBandChance, after the plan and name
        /// checks have passed.
        /// </summary>
        internal static ConfigEntry<float> SmallBandSelectChance;
        /// <summary>
        /// GetScaleMultiplier raises both small-band bounds to at least 1, so this band can only
        /// grow objects.
        /// </summary>
        internal static ConfigEntry<float> SmallBandScaleMin;
        internal static ConfigEntry<float> SmallBandScaleMax;

        /// <summary>
        /// The medium band is the default for any volume type that is neither small nor large; its
        /// bounds are used without a floor or ceiling at 1.
        /// </summary>
        internal static ConfigEntry<float> MediumBandSelectChance;
        internal static ConfigEntry<float> MediumBandScaleMin;
        internal static ConfigEntry<float> MediumBandScaleMax;

        /// <summary>
        /// GetScaleMultiplier caps both large-band bounds at 1, so this band can only shrink
        /// objects.
        /// </summary>
        internal static ConfigEntry<float> LargeBandSelectChance;
        internal static ConfigEntry<float> LargeBandScaleMin;
        internal static ConfigEntry<float> LargeBandScaleMax;

        /// <summary>
        /// Clamped to 1–10 and swapped with the maximum if reversed, so a variant never loses value
        /// at spawn.
        /// </summary>
        internal static ConfigEntry<float> ValueMultiplierMin;
        internal static ConfigEntry<float> ValueMultiplierMax;
        /// <summary>
        /// Fragility is divided by this value at spawn; any value of 10.01 or more sets
        /// isIndestructible instead of changing fragility.
        /// </summary>
        internal static ConfigEntry<float> BreakResistanceMultiplier;

        /// <summary>
        /// Relocation needs both this and RelocateOnValueLoss to be true; RelocateOnDamaged only
        /// matters, together with RestoreDamageStateAfterRelocate, for resetting damage flags
        /// afterwards.
        /// </summary>
        internal static ConfigEntry<bool> DamageRelocationEnabled;
        internal static ConfigEntry<bool> RelocateOnValueLoss;
        internal static ConfigEntry<bool> RelocateOnDamaged;
        /// <summary>
        /// Radius in world units for the first pass of the level point search; the fallback pass
        /// ignores it.
        /// </summary>
        internal static ConfigEntry<float> LevelPointSearchRange;
        internal static ConfigEntry<bool> UseFallbackLevelPoint;
        internal static ConfigEntry<bool> RestoreValueAfterRelocate;
        internal static ConfigEntry<bool> RestoreDamageStateAfterRelocate;
        /// <summary>
        /// Counted on each ScaledValuableInfo, which is created per spawn and dropped at the next
        /// BeginLevel, so the cap is per object per level.
        /// </summary>
        internal static ConfigEntry<int> MaxRelocateAttempts;

        /// <summary>
        /// Keeps the plugin object alive across scene loads, so OnDestroy, which unpatches
        /// everything, does not run on a level change.
        /// </summary>
        private void Awake()
        {
            try
            {
                Instance = this;
                Log = Logger;
                // DontDestroyOnLoad only works on root objects, so the parent is cleared first.
                transform.parent = null;
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
                gameObject.hideFlags = HideFlags.HideAndDontSave;

                // Config has to be bound before PatchAll, because the patches read the entries as
                // soon as they fire.
                BindConfig();

                harmony = new Harmony(PluginGuid);
                harmony.PatchAll();

                Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
            }
            catch (Exception ex)
            {
                // The exception is only logged; if it came before PatchAll, no patches are active
                // and the mod does nothing.
                Logger.LogError($"Failure: Awake\n{ex}");
            }
        }

        private void OnDestroy()
        {
            try
            {
                if (harmony != null)
                {
                    // Passing this Harmony id removes only patches applied through this instance,
                    // leaving other plugins' patches in place.
                    harmony.UnpatchAll(harmony.Id);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failure: OnDestroy\n{ex}");
            }
        }

        /// <summary>
        /// Each entry is keyed by section and key in the plugin's config file; AcceptableValueRange
        /// makes BepInEx keep stored values inside the range, and the selector clamps again on use.
        /// </summary>
        private void BindConfig()
        {
            ModEnabled = Config.Bind(
                "General",
                "ModEnabled",
                true,
                "Enable this mod.このMODを有効にします。"
            );

            MaxVariantValuableCount = Config.Bind(
                "General",
                "MaxVariantValuableCount",
                50,
                new ConfigDescription(
                    "Maximum number of scaled valuables per level.1レベル内でサイズ変更される貴重品の最大数です。",
                    new AcceptableValueRange<int>(1, 200)
                )
            );

            VariantValuableSpawnChance = Config.Bind(
                "General",
                "VariantValuableSpawnChance",
                50f,
                new ConfigDescription(
                    "Spawn chance rolled once per maximum scaled valuable count.最大生成数の回数分だけ抽選されるサイズ変更貴重品の生成確率です。",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );

            BadLuckBonusPerEmptyLevel = Config.Bind(
                "General",
                "BadLuckBonusPerEmptyLevel",
                20f,
                new ConfigDescription(
                    "Chance bonus added after each level with zero scaled valuables.サイズ変更貴重品が0個だったレベルごとに加算される補填確率です。",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );

            SmallBandSelectChance = Config.Bind(
                "Small Size Band",
                "SmallBandSelectChance",
                100f,
                new ConfigDescription(
                    "Chance for Tiny and Small valuables to be eligible. Tiny/Smallの貴重品をサイズ変更候補にする確率です。",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );

            SmallBandScaleMin = Config.Bind(
                "Small Size Band",
                "SmallBandScaleMin",
                1.5f,
                new ConfigDescription(
                    "Minimum scale multiplier for Tiny and Small valuables. Tiny/Smallの最小サイズ倍率です。",
                    new AcceptableValueRange<float>(0.01f, 10f)
                )
            );

            SmallBandScaleMax = Config.Bind(
                "Small Size Band",
                "SmallBandScaleMax",
                3f,
                new ConfigDescription(
                    "Maximum scale multiplier for Tiny and Small valuables. Tiny/Smallの最大サイズ倍率です。",
                    new AcceptableValueRange<float>(0.01f, 10f)
                )
            );

            MediumBandSelectChance = Config.Bind(
                "Medium Size Band",
                "MediumBandSelectChance",
                100f,
                new ConfigDescription(
                    "Chance for Medium, Big, and Wide valuables to be eligible. Medium/Big/Wideの貴重品をサイズ変更候補にする確率です。",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );

            MediumBandScaleMin = Config.Bind(
                "Medium Size Band",
                "MediumBandScaleMin",
                0.5f,
                new ConfigDescription(
                    "Minimum scale multiplier for Medium, Big, and Wide valuables. Medium/Big/Wideの最小サイズ倍率です。",
                    new AcceptableValueRange<float>(0.01f, 10f)
                )
            );

            MediumBandScaleMax = Config.Bind(
                "Medium Size Band",
                "MediumBandScaleMax",
                2f,
                new ConfigDescription(
                    "Maximum scale multiplier for Medium, Big, and Wide valuables. Medium/Big/Wideの最大サイズ倍率です。",
                    new AcceptableValueRange<float>(0.01f, 10f)
                )
            );

            LargeBandSelectChance = Config.Bind(
                "Large Size Band",
                "LargeBandSelectChance",
                100f,
                new ConfigDescription(
                    "Chance for Tall and VeryTall valuables to be eligible. Tall/VeryTallの貴重品をサイズ変更候補にする確率です。",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );

            LargeBandScaleMin = Config.Bind(
                "Large Size Band",
                "LargeBandScaleMin",
                0.1f,
                new ConfigDescription(
                    "Minimum scale multiplier for Tall and VeryTall valuables. Tall/VeryTallの最小サイズ倍率です。",
                    new AcceptableValueRange<float>(0.01f, 10f)
                )
            );

            LargeBandScaleMax = Config.Bind(
                "Large Size Band",
                "LargeBandScaleMax",
                0.5f,
                new ConfigDescription(
                    "Maximum scale multiplier for Tall and VeryTall valuables. Tall/VeryTallの最大サイズ倍率です。",
                    new AcceptableValueRange<float>(0.01f, 10f)
                )
            );

            ValueMultiplierMin = Config.Bind(
                "Value and Durability",
                "ValueMultiplierMin",
                2f,
                new ConfigDescription(
                    "Minimum value multiplier for scaled valuables.サイズ変更貴重品の最小価値倍率です。",
                    new AcceptableValueRange<float>(1f, 10f)
                )
            );

            ValueMultiplierMax = Config.Bind(
                "Value and Durability",
                "ValueMultiplierMax",
                5f,
                new ConfigDescription(
                    "Maximum value multiplier for scaled valuables.サイズ変更貴重品の最大価値倍率です。",
                    new AcceptableValueRange<float>(1f, 10f)
                )
            );

            // The top of this range is exactly the threshold the Spawn postfix checks to switch
            // from lowered fragility to indestructible.
            BreakResistanceMultiplier = Config.Bind(
                "Value and Durability",
                "BreakResistanceMultiplier",
                5f,
                new ConfigDescription(
                    "Break resistance multiplier. Set 10.01 to make scaled valuables unbreakable.壊れにくさ倍率です。10.01の場合のみサイズ変更貴重品が絶対に壊れなくなります。",
                    new AcceptableValueRange<float>(1f, 10.01f)
                )
            );

            DamageRelocationEnabled = Config.Bind(
                "Damage Relocation",
                "DamageRelocationEnabled",
                true,
                "Relocate scaled valuables immediately when their value is reduced before being grabbed.掴まれる前に価値が減少したサイズ変更貴重品を即時再配置します。"
            );

            RelocateOnValueLoss = Config.Bind(
                "Damage Relocation",
                "RelocateOnValueLoss",
                true,
                "Relocate when value is reduced before being grabbed.掴まれる前に価値が減少した場合に再配置します。"
            );

            RelocateOnDamaged = Config.Bind(
                "Damage Relocation",
                "RelocateOnDamaged",
                true,
                "Treat value reduction as damage and restore damage state after relocation when possible.価値減少を破損扱いとして、再配置後に可能な範囲で破損状態を戻します。"
            );

            LevelPointSearchRange = Config.Bind(
                "Damage Relocation",
                "LevelPointSearchRange",
                30f,
                new ConfigDescription(
                    "Search range for nearby level points.近くのレベルポイントを探す範囲です。",
                    new AcceptableValueRange<float>(1f, 300f)
                )
            );

            UseFallbackLevelPoint = Config.Bind(
                "Damage Relocation",
                "UseFallbackLevelPoint",
                true,
                "Use another safe level point if no nearby level point is found.近くに有効なレベルポイントがない場合に代替地点へ再配置します。"
            );

            RestoreValueAfterRelocate = Config.Bind(
                "Damage Relocation",
                "RestoreValueAfterRelocate",
                true,
                "Restore value after relocation.再配置後に価値を元に戻します。"
            );

            RestoreDamageStateAfterRelocate = Config.Bind(
                "Damage Relocation",
                "RestoreDamageStateAfterRelocate",
                true,
                "Restore damage state after relocation when possible.再配置後に可能な範囲で破損状態を元に戻します。"
            );

            MaxRelocateAttempts = Config.Bind(
                "Damage Relocation",
                "MaxRelocateAttempts",
                10,
                new ConfigDescription(
                    "Maximum relocation attempts per valuable.貴重品ごとの最大再配置試行回数です。",
                    new AcceptableValueRange<int>(1, 200)
                )
            );
        }

        /// <summary>
        /// Returns true if the object is grabbed now, has any player in playerGrabbing, or its
        /// private hasNeverBeenGrabbed flag reads false; a null object returns false, and if that
        /// field is missing or not a bool only the current grab state counts.
        /// </summary>
        internal static bool HasBeenGrabbedByPlayer(PhysGrabObject physGrabObject)
        {
            if (physGrabObject == null)
            {
                return false;
            }

            if (physGrabObject.grabbed)
            {
                return true;
            }

            if (physGrabObject.playerGrabbing != null && physGrabObject.playerGrabbing.Count > 0)
            {
                return true;
            }

            // Looked up by name on every call; a null result just skips the history check.
            System.Reflection.FieldInfo field = AccessTools.Field(typeof(PhysGrabObject), "hasNeverBeenGrabbed");

            if (field != null)
            {
                object value = field.GetValue(physGrabObject);

                if (value is bool && !(bool)value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called from the Break postfix. It exits unless both relocation switches are on, all
        /// parts are present, this is the host, the object was never grabbed and the value actually
        /// fell by more than 0.01; for example 1000 to 999.995 is ignored while 1000 to 999
        /// relocates.
        /// </summary>
        internal static void TryRelocateAfterUngrabbedValueLoss(ScaledValuableInfo info, float beforeValue, float afterValue)
        {
            if (!DamageRelocationEnabled.Value || !RelocateOnValueLoss.Value)
            {
                return;
            }

            if (info == null || info.ValuableObject == null || info.PhysGrabObject == null)
            {
                return;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (HasBeenGrabbedByPlayer(info.PhysGrabObject))
            {
                // Once grabbed, the object is dropped from tracking, so later hits skip this path
                // and behave as in the base game.
                VariantState.Unregister(info.PhysGrabObject);
                return;
            }

            if (afterValue >= beforeValue - 0.01f)
            {
                return;
            }

            // Keeps the highest value seen, so a restore never drops below an earlier known value;
            // registered at 3000 with a hit from 3000 to 2200, it stays 3000.
            info.RestorableValue = Mathf.Max(info.RestorableValue, beforeValue);
            TryRelocate(info, "UngrabbedValueLoss");
        }

        /// <summary>
        /// The attempt is counted before the point search, so failed searches also use up attempts;
        /// with a cap of 10, the eleventh call returns at once whether or not earlier ones
        /// succeeded.
        /// </summary>
        internal static void TryRelocate(ScaledValuableInfo info, string reason)
        {
            if (info.RelocateAttempts >= MaxRelocateAttempts.Value)
            {
                return;
            }

            info.RelocateAttempts++;

            Vector3 targetPosition;
            Quaternion targetRotation;

            if (!TryGetSafeRelocatePoint(info, out targetPosition, out targetRotation))
            {
                Log.LogWarning($"Failed to find safe level point: name={info.NormalizedName}, reason={reason}");
                return;
            }

            try
            {
                // Momentum from the hit is then zeroed, so the object settles at the target
                // instead of carrying its old velocity.
                info.PhysGrabObject.Teleport(targetPosition, targetRotation);

                Rigidbody rigidbody = info.PhysGrabObject.GetComponent<Rigidbody>();

                if (rigidbody != null)
                {
                    rigidbody.velocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }

                if (info.ImpactDetector != null)
                {
                    info.ImpactDetector.ImpactDisable(1.0f);
                }

                // Value is restored first, then damage flags, each behind its own switch, and only
                // after a successful teleport.
                if (RestoreValueAfterRelocate.Value)
                {
                    RestoreValue(info);
                }

                if (RelocateOnDamaged.Value && RestoreDamageStateAfterRelocate.Value)
                {
                    RestoreDamageState(info);
                }

                Log.LogWarning($"Relocated ungrabbed value-loss valuable: name={info.NormalizedName}, reason={reason}, attempt={info.RelocateAttempts}");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failure: TryRelocate {info.NormalizedName}\n{ex}");
            }
        }

        /// <summary>
        /// Makes two passes over LevelPathPoints: the nearest safe point within searchRange, and,
        /// only if none is found and the fallback is on, the nearest safe point at any distance.
        /// The target is raised by the larger of 0.5 and the object's half height plus 0.25; half
        /// height 0.4 gives 0.65, half height 0.1 gives 0.5. On false the out values hold the spawn
        /// pose but the caller does not use them.
        /// </summary>
        private static bool TryGetSafeRelocatePoint(ScaledValuableInfo info, out Vector3 targetPosition, out Quaternion targetRotation)
        {
            targetPosition = info.InitialPosition;
            targetRotation = info.InitialRotation;

            if (LevelGenerator.Instance == null || LevelGenerator.Instance.LevelPathPoints == null)
            {
                return false;
            }

            LevelPoint nearestPoint = null;
            float nearestDistance = float.MaxValue;
            Vector3 currentPosition = info.PhysGrabObject.transform.position;
            // Mirrors the config's lower bound, so the range is never below 1.
            float searchRange = Mathf.Max(1f, LevelPointSearchRange.Value);

            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point == null)
                {
                    continue;
                }

                float distance = Vector3.Distance(currentPosition, point.transform.position);

                // The distance test comes first, so the navmesh and overlap query runs only for
                // points that could still win; on a tie the earlier point stays.
                if (distance > searchRange || distance >= nearestDistance)
                {
                    continue;
                }

                if (!IsSafePoint(point.transform.position, info))
                {
                    continue;
                }

                nearestPoint = point;
                nearestDistance = distance;
            }

            // nearestDistance is still float.MaxValue here, because the first pass found nothing,
            // so every non-null point is a candidate.
            if (nearestPoint == null && UseFallbackLevelPoint.Value)
            {
                foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
                {
                    if (point == null)
                    {
                        continue;
                    }

                    float distance = Vector3.Distance(currentPosition, point.transform.position);

                    if (distance >= nearestDistance)
                    {
                        continue;
                    }

                    if (!IsSafePoint(point.transform.position, info))
                    {
                        continue;
                    }

                    nearestPoint = point;
                    nearestDistance = distance;
                }
            }

            if (nearestPoint == null)
            {
                return false;
            }

            // Bounds are measured at the object's current scale, so enlarged variants are placed
            // higher above the point.
            Bounds bounds = GetBounds(info.PhysGrabObject.gameObject);
            float upOffset = Mathf.Max(0.5f, bounds.extents.y + 0.25f);

            targetPosition = nearestPoint.transform.position + Vector3.up * upOffset;
            targetRotation = nearestPoint.transform.rotation;

            return true;
        }

        /// <summary>
        /// Snaps the position to the navmesh within 5 units, then checks a box above it for any
        /// non-trigger collider on any layer. Half extents are clamped per axis to 0.25–4 and the
        /// box floats 0.25 above the snapped point; extents (0.1, 0.6, 5) give half extents (0.25,
        /// 0.6, 4) centred 0.85 above it.
        /// </summary>
        private static bool IsSafePoint(Vector3 position, ScaledValuableInfo info)
        {
            NavMeshHit navMeshHit;

            if (!NavMesh.SamplePosition(position, out navMeshHit, 5f, NavMesh.AllAreas))
            {
                return false;
            }

            Bounds bounds = GetBounds(info.PhysGrabObject.gameObject);
            Vector3 halfExtents = new Vector3(
                Mathf.Clamp(bounds.extents.x, 0.25f, 4f),
                Mathf.Clamp(bounds.extents.y, 0.25f, 4f),
                Mathf.Clamp(bounds.extents.z, 0.25f, 4f)
            );

            Vector3 checkCenter = navMeshHit.position + Vector3.up * (halfExtents.y + 0.25f);

            return !Physics.CheckBox(checkCenter, halfExtents, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// World-space box around the renderers of the object and its active children; with none,
        /// it returns a unit cube, with extents of 0.5, at the object's position.
        /// </summary>
        private static Bounds GetBounds(GameObject gameObject)
        {
            Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();

            if (renderers.Length == 0)
            {
                return new Bounds(gameObject.transform.position, Vector3.one);
            }

            Bounds bounds = renderers[0].bounds;

            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            return bounds;
        }

        /// <summary>
        /// Writes the restorable value into both the original and the current value and marks it as
        /// set, so the object reads as undamaged at that value; in multiplayer the same value goes
        /// to the other clients through an RPC.
        /// </summary>
        private static void RestoreValue(ScaledValuableInfo info)
        {
            ReflectionUtil.SetFloat(info.ValuableObject, "dollarValueOriginal", info.RestorableValue);
            ReflectionUtil.SetFloat(info.ValuableObject, "dollarValueCurrent", info.RestorableValue);
            ReflectionUtil.SetBool(info.ValuableObject, "dollarValueSet", true);

            PhotonView photonView = info.ValuableObject.GetComponent<PhotonView>();

            if (photonView != null && SemiFunc.IsMultiplayer())
            {
                // RpcTarget.Others, because the host has already set its own copy by reflection
                // above.
                photonView.RPC("DollarValueSetRPC", RpcTarget.Others, new object[] { info.RestorableValue });
            }
        }

        /// <summary>
        /// Clears the dead flag and resets the detector's destroy and indestructible flags by name;
        /// any field not found is skipped by ReflectionUtil.
        /// </summary>
        private static void RestoreDamageState(ScaledValuableInfo info)
        {
            if (info.PhysGrabObject != null)
            {
                info.PhysGrabObject.dead = false;
            }

            if (info.ImpactDetector != null)
            {
                ReflectionUtil.SetBool(info.ImpactDetector, "destroyDisable", false);
                ReflectionUtil.SetBool(info.ImpactDetector, "isIndestructible", false);
            }
        }
    }

    /// <summary>
    /// Host-side per-level state shared by the patches; nothing here is sent to clients.
    /// </summary>
    internal static class VariantState
    {
        /// <summary>
        /// Consecutive finished levels in which no variant was applied; it resets to 0 after any
        /// level with at least one.
        /// </summary>
        internal static int BadLuckEmptyLevelCount = 0;
        internal static int PlannedVariantCount = 0;
        internal static int AppliedVariantCount = 0;
        /// <summary>
        /// Stops the very first BeginLevel from scoring a level that never ran as empty.
        /// </summary>
        internal static bool HasPreviousLevelResult = false;
        /// <summary>
        /// Lower-cased prefab names already used this level, so each prefab gets at most one
        /// variant per level.
        /// </summary>
        internal static HashSet<string> SelectedNames = new HashSet<string>();
        /// <summary>
        /// Keyed by PhysGrabObject; entries leave on a first grab or when the next BeginLevel
        /// clears the map.
        /// </summary>
        internal static Dictionary<PhysGrabObject, ScaledValuableInfo> TrackedObjects = new Dictionary<PhysGrabObject, ScaledValuableInfo>();

        /// <summary>
        /// Scores the level that just ended, resets the counters and tracking, then rolls the new
        /// plan. With base 50, bonus 20 and two empty levels the chance is 90, so about 45 of 50
        /// rolls plan a variant; with three empty levels 110 is clamped to 100.
        /// </summary>
        internal static void BeginLevel()
        {
            if (HasPreviousLevelResult)
            {
                if (AppliedVariantCount > 0)
                {
                    BadLuckEmptyLevelCount = 0;
                }
                else
                {
                    BadLuckEmptyLevelCount++;
                }
            }

            HasPreviousLevelResult = true;
            PlannedVariantCount = 0;
            AppliedVariantCount = 0;
            SelectedNames.Clear();
            TrackedObjects.Clear();

            float baseChance = RandomSizeValuablesPlugin.VariantValuableSpawnChance.Value;
            float badLuckBonus = BadLuckEmptyLevelCount * RandomSizeValuablesPlugin.BadLuckBonusPerEmptyLevel.Value;
            float effectiveChance = Mathf.Clamp(baseChance + badLuckBonus, 0f, 100f);
            // Guards against a negative count, which would otherwise make the loop simply not run.
            int maxCount = Mathf.Max(0, RandomSizeValuablesPlugin.MaxVariantValuableCount.Value);

            for (int i = 0; i < maxCount; i++)
            {
                if (UnityEngine.Random.Range(0f, 100f) < effectiveChance)
                {
                    PlannedVariantCount++;
                }
            }

            RandomSizeValuablesPlugin.Log.LogInfo(
                $"Variant plan: planned={PlannedVariantCount}, badLuck={BadLuckEmptyLevelCount}, effectiveChance={effectiveChance:0.##}"
            );
        }

        /// <summary>
        /// Null input is ignored, and registering the same object twice keeps the later record.
        /// </summary>
        internal static void Register(ScaledValuableInfo info)
        {
            if (info == null || info.PhysGrabObject == null)
            {
                return;
            }

            TrackedObjects[info.PhysGrabObject] = info;
        }

        internal static void Unregister(PhysGrabObject physGrabObject)
        {
            if (physGrabObject == null)
            {
                return;
            }

            if (TrackedObjects.ContainsKey(physGrabObject))
            {
                TrackedObjects.Remove(physGrabObject);
            }
        }

        /// <summary>
        /// Always sets info, to null when nothing is found, so callers can test only the return
        /// value.
        /// </summary>
        internal static bool TryGet(PhysGrabObject physGrabObject, out ScaledValuableInfo info)
        {
            info = null;

            if (physGrabObject == null)
            {
                return false;
            }

            return TrackedObjects.TryGetValue(physGrabObject, out info);
        }
    }

    /// <summary>
    /// Created by the Spawn postfix for each applied variant. RestorableValue starts as the boosted
    /// value, and the initial pose is taken after scaling.
    /// </summary>
    internal class ScaledValuableInfo
    {
        internal ValuableObject ValuableObject;
        internal PhysGrabObject PhysGrabObject;
        internal PhysGrabObjectImpactDetector ImpactDetector;

        internal string NormalizedName;
        internal float RestorableValue;

        internal Vector3 InitialPosition;
        internal Quaternion InitialRotation;

        internal int RelocateAttempts = 0;
    }

    /// <summary>
    /// Per-spawn decision on whether a valuable becomes a variant and with which multipliers.
    /// </summary>
    internal static class VariantSelector
    {
        /// <summary>
        /// The name is normalized before any check, so normalizedName is set even on a false
        /// result. Checks run in order: mod enabled, host, plan not yet filled, name non-empty and
        /// unused, band roll. A failed band roll leaves the name free for a later spawn of the same
        /// prefab, and AppliedVariantCount is raised by the caller, not here.
        /// </summary>
        internal static bool TryCreateVariant(
            PrefabRef valuable,
            ValuableVolume volume,
            out float scaleMultiplier,
            out float valueMultiplier,
            out string normalizedName
        )
        {
            scaleMultiplier = 1f;
            valueMultiplier = 1f;
            normalizedName = NormalizeName(valuable);

            if (!RandomSizeValuablesPlugin.ModEnabled.Value)
            {
                return false;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return false;
            }

            if (VariantState.PlannedVariantCount <= VariantState.AppliedVariantCount)
            {
                return false;
            }

            if (string.IsNullOrEmpty(normalizedName) || VariantState.SelectedNames.Contains(normalizedName))
            {
                return false;
            }

            if (!PassesBandChance(volume.VolumeType))
            {
                return false;
            }

            scaleMultiplier = GetScaleMultiplier(volume.VolumeType);
            valueMultiplier = GetValueMultiplier();

            VariantState.SelectedNames.Add(normalizedName);
            
            return true;
        }

        /// <summary>
        /// Takes PrefabName, or ResourcePath if that is empty, drops "(Clone)", keeps the text
        /// after the last slash unless the slash ends the string, then trims and lower-cases;
        /// "Items/Gold Cup(Clone)" becomes "gold cup". A throwing getter or empty input gives an
        /// empty string, which TryCreateVariant rejects.
        /// </summary>
        internal static string NormalizeName(PrefabRef valuable)
        {
            string text = string.Empty;

            try
            {
                if (valuable != null && !string.IsNullOrEmpty(valuable.PrefabName))
                {
                    text = valuable.PrefabName;
                }
                else if (valuable != null && !string.IsNullOrEmpty(valuable.ResourcePath))
                {
                    text = valuable.ResourcePath;
                }
            }
            catch
            {
                text = string.Empty;
            }

            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            text = text.Replace("(Clone)", string.Empty).Trim();

            int lastSlash = text.LastIndexOf('/');

            if (lastSlash >= 0 && lastSlash < text.Length - 1)
            {
                text = text.Substring(lastSlash + 1);
            }

            return text.Trim().ToLowerInvariant();
        }

        private static bool PassesBandChance(ValuableVolume.Type type)
        {
            float chance = GetBandChance(type);
            return UnityEngine.Random.Range(0f, 100f) < Mathf.Clamp(chance, 0f, 100f);
        }

        /// <summary>
        /// Tiny and Small map to the small band, Tall and VeryTall to the large band, and every
        /// other type to the medium band.
        /// </summary>
        private static float GetBandChance(ValuableVolume.Type type)
        {
            if (type == ValuableVolume.Type.Tiny || type == ValuableVolume.Type.Small)
            {
                return RandomSizeValuablesPlugin.SmallBandSelectChance.Value;
            }

            if (type == ValuableVolume.Type.Tall || type == ValuableVolume.Type.VeryTall)
            {
                return RandomSizeValuablesPlugin.LargeBandSelectChance.Value;
            }

            return RandomSizeValuablesPlugin.MediumBandSelectChance.Value;
        }

        /// <summary>
        /// The small band is floored at 1 and the large band capped at 1 before the shared 0.01–10
        /// clamp and swap. Small bounds 0.5 and 3 give a range of 1 to 3; large bounds 0.1 and 2
        /// give 0.1 to 1; small bounds 3 and 1.5 are swapped to 1.5 to 3.
        /// </summary>
        private static float GetScaleMultiplier(ValuableVolume.Type type)
        {
            float min;
            float max;

            if (type == ValuableVolume.Type.Tiny || type == ValuableVolume.Type.Small)
            {
                min = Mathf.Max(1f, RandomSizeValuablesPlugin.SmallBandScaleMin.Value);
                max = Mathf.Max(1f, RandomSizeValuablesPlugin.SmallBandScaleMax.Value);
            }
            else if (type == ValuableVolume.Type.Tall || type == ValuableVolume.Type.VeryTall)
            {
                min = Mathf.Min(1f, RandomSizeValuablesPlugin.LargeBandScaleMin.Value);
                max = Mathf.Min(1f, RandomSizeValuablesPlugin.LargeBandScaleMax.Value);
            }
            else
            {
                min = RandomSizeValuablesPlugin.MediumBandScaleMin.Value;
                max = RandomSizeValuablesPlugin.MediumBandScaleMax.Value;
            }

            min = Mathf.Clamp(min, 0.01f, 10f);
            max = Mathf.Clamp(max, 0.01f, 10f);

            if (min > max)
            {
                float tmp = min;
                min = max;
                max = tmp;
            }

            return UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// Rolled separately from the scale, so size and value are not linked.
        /// </summary>
        private static float GetValueMultiplier()
        {
            float min = Mathf.Clamp(RandomSizeValuablesPlugin.ValueMultiplierMin.Value, 1f, 10f);
            float max = Mathf.Clamp(RandomSizeValuablesPlugin.ValueMultiplierMax.Value, 1f, 10f);

            if (min > max)
            {
                float tmp = min;
                min = max;
                max = tmp;
            }

            return UnityEngine.Random.Range(min, max);
        }
    }

    /// <summary>
    /// Finds fields by name on the runtime type through AccessTools, which also reaches non-public
    /// and inherited fields. A null instance or missing field makes a getter return its fallback
    /// and a setter do nothing.
    /// </summary>
    internal static class ReflectionUtil
    {
        internal static float GetFloat(object instance, string fieldName, float fallback)
        {
            if (instance == null)
            {
                return fallback;
            }

            System.Reflection.FieldInfo field = AccessTools.Field(instance.GetType(), fieldName);

            if (field == null)
            {
                return fallback;
            }

            object value = field.GetValue(instance);

            // A field of another type also yields the fallback instead of throwing on the cast.
            if (!(value is float))
            {
                return fallback;
            }

            return (float)value;
        }

        internal static void SetFloat(object instance, string fieldName, float value)
        {
            if (instance == null)
            {
                return;
            }

            System.Reflection.FieldInfo field = AccessTools.Field(instance.GetType(), fieldName);

            if (field == null)
            {
                return;
            }

            field.SetValue(instance, value);
        }

        internal static void SetBool(object instance, string fieldName, bool value)
        {
            if (instance == null)
            {
                return;
            }

            System.Reflection.FieldInfo field = AccessTools.Field(instance.GetType(), fieldName);

            if (field == null)
            {
                return;
            }

            field.SetValue(instance, value);
        }
    }

    /// <summary>
    /// Runs before the original SetupHost, so the plan and cleared tracking are in place before the
    /// spawns that follow; clients never roll a plan.
    /// </summary>
    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    internal static class ValuableDirectorSetupHostPatch
    {
        private static void Prefix()
        {
            try
            {
                if (RandomSizeValuablesPlugin.ModEnabled.Value && SemiFunc.IsMasterClientOrSingleplayer())
                {
                    VariantState.BeginLevel();
                }
            }
            catch (Exception ex)
            {
                RandomSizeValuablesPlugin.Log.LogError($"Failure: SetupHost Prefix\n{ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ValuableDirector), "Spawn")]
    internal static class ValuableDirectorSpawnPatch
    {
        /// <summary>
        /// Harmony matches valuable and volume to the original's parameters by name and passes the
        /// spawned object as __result. Scale multiplies the prefab's existing localScale, and both
        /// the original and current values are multiplied; a current value of 1000 with multiplier
        /// 3 becomes 3000, which is also stored as RestorableValue.
        /// </summary>
        private static void Postfix(PrefabRef valuable, ValuableVolume volume, GameObject __result)
        {
            try
            {
                float scaleMultiplier;
                float valueMultiplier;
                string normalizedName;

                if (__result == null || !VariantSelector.TryCreateVariant(valuable, volume, out scaleMultiplier, out valueMultiplier, out normalizedName))
                {
                    return;
                }

                __result.transform.localScale = __result.transform.localScale * scaleMultiplier;

                ValuableObject valuableObject = __result.GetComponent<ValuableObject>();
                float value = ReflectionUtil.GetFloat(valuableObject, "dollarValueCurrent", 0f) * valueMultiplier;
                ReflectionUtil.SetFloat(valuableObject, "dollarValueOriginal", ReflectionUtil.GetFloat(valuableObject, "dollarValueOriginal", 0f) * valueMultiplier);
                ReflectionUtil.SetFloat(valuableObject, "dollarValueCurrent", value);

                // Set once at spawn, so it holds for the valuable's whole life: a hit takes
                // 1/multiplier of its value, and only the top of the range, 10.01, makes it
                // unbreakable.
                PhysGrabObjectImpactDetector impactDetector = __result.GetComponent<PhysGrabObjectImpactDetector>();
                // Floored at 1 so fragility is never raised; a fragility of 1 with resistance 5
                // becomes 0.2.
                float breakResistance = Mathf.Max(1f, RandomSizeValuablesPlugin.BreakResistanceMultiplier.Value);

                if (breakResistance >= 10.01f)
                {
                    ReflectionUtil.SetBool(impactDetector, "isIndestructible", true);
                }
                else
                {
                    ReflectionUtil.SetFloat(impactDetector, "fragility", ReflectionUtil.GetFloat(impactDetector, "fragility", 1f) / breakResistance);
                }

                // A missing PhysGrabObject makes Register skip the record, but the variant still
                // counts as applied below.
                VariantState.Register(new ScaledValuableInfo
                {
                    ValuableObject = valuableObject,
                    PhysGrabObject = __result.GetComponent<PhysGrabObject>(),
                    ImpactDetector = impactDetector,
                    NormalizedName = normalizedName,
                    RestorableValue = value,
                    InitialPosition = __result.transform.position,
                    InitialRotation = __result.transform.rotation
                });
                // This count limits the rest of the level's plan and decides at the next
                // BeginLevel whether this level was empty.
                VariantState.AppliedVariantCount++;

                RandomSizeValuablesPlugin.Log.LogInfo($"Applied variant: name={normalizedName}, scale={scaleMultiplier:0.##}, value={valueMultiplier:0.##}");
            }
            catch (Exception ex)
            {
                RandomSizeValuablesPlugin.Log.LogError($"Failure: Spawn Postfix\n{ex}");
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    internal static class PhysGrabObjectImpactDetectorBreakPatch
    {
        /// <summary>
        /// Harmony hands __state from this prefix to the postfix, carrying the value before the
        /// hit; it stays 0 if the read throws.
        /// </summary>
        private static void Prefix(PhysGrabObjectImpactDetector __instance, out float __state)
        {
            __state = 0f;

            try
            {
                __state = ReflectionUtil.GetFloat(__instance.GetComponent<ValuableObject>(), "dollarValueCurrent", 0f);
            }
            catch (Exception ex)
            {
                RandomSizeValuablesPlugin.Log.LogError($"Failure: Break Prefix\n{ex}");
            }
        }

        private static void Postfix(PhysGrabObjectImpactDetector __instance, float __state)
        {
            try
            {
                ScaledValuableInfo info;

                // Valuables that are not tracked are left to the game.
                if (VariantState.TryGet(__instance.GetComponent<PhysGrabObject>(), out info))
                {
                    // Falls back to the earlier value, so an unreadable field counts as no loss
                    // and no relocation follows.
                    float afterValue = ReflectionUtil.GetFloat(info.ValuableObject, "dollarValueCurrent", __state);
                    RandomSizeValuablesPlugin.TryRelocateAfterUngrabbedValueLoss(info, __state, afterValue);
                }
            }
            catch (Exception ex)
            {
                RandomSizeValuablesPlugin.Log.LogError($"Failure: Break Postfix\n{ex}");
            }
        }
    }
}
