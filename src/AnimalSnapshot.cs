/*
 * Packs a tamed creature's networked state into a PackedAnimalState, checks that a saved state
 * fits a target prefab, writes it into a creature's ZDO and then compares the spawned creature
 * against it. Timers are kept as durations (age, remaining fed time, remaining pregnancy) rather
 * than timestamps, and Restore rebuilds timestamps from the current server time, so time spent
 * packed does not count. Preflight checks what Restore relies on: saddle support, a Procreation
 * component and the saved tint slots. Each failed check goes through InputAndFeedback.Require with
 * a player-facing message.
 */
namespace PortableShips;

using System;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

internal static class AnimalSnapshot
{
    /// <summary>
    /// Converts a tick difference to seconds at 10,000,000 ticks per second; an unset timestamp
    /// (zero or less) gives 0, and a timestamp in the future also gives 0. Example: now 50,000,000
    /// and before 20,000,000 give 3.0.
    /// </summary>
    private static double Seconds(long now, long before) { return before <= 0 ? 0 : Math.Max(0, (now - before) / 10000000.0); }

    internal static PackedAnimalState Capture(Character actor, AnimalType type)
    {
        ZDO zdo = actor.GetComponent<ZNetView>().GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        Tameable tameable = actor.GetComponent<Tameable>();
        Procreation breeding = actor.GetComponent<Procreation>();
        long pregnantAt = zdo.GetLong(ZDOVars.s_pregnant);
        Vector3 scale = actor.transform.localScale;
        // A previously stored identity is kept only if it parses in the 32-digit "N" GUID form, so
        // repacking a restored animal keeps its identity; anything else gets a fresh id.
        string savedIdentity = zdo.GetString("PortableShips.AnimalIdentity");
        // FedSeconds is the fed time left, clamped to 0..m_fedDuration (fed duration 600 and fed
        // 200 s ago gives 400). PregnancySeconds uses -1 for no pregnancy, and later code tests
        // that sign.
        PackedAnimalState animal = new()
        {
            Prefab = type.Prefab,
            Identity = Guid.TryParseExact(savedIdentity, "N", out _) ? savedIdentity : TransactionJournal.NewId(),
            Name = zdo.GetString(ZDOVars.s_tamedName),
            Author = zdo.GetString(ZDOVars.s_tamedNameAuthor),
            Health = actor.GetHealth(),
            MaxHealth = actor.GetMaxHealth(),
            Level = actor.GetLevel(),
            Saddle = zdo.GetBool(ZDOVars.s_haveSaddleHash),
            HorseMaterial = AnimalRules.Horse(type.Prefab) ? zdo.GetInt("HorseMaterial", -1) : -1,
            HorseArmor = AnimalRules.Horse(type.Prefab) && zdo.GetBool("HaveArmor"),
            HorseWaiting = AnimalRules.Horse(type.Prefab) && zdo.GetBool("IsWaiting"),
            ScaleX = scale.x,
            ScaleY = scale.y,
            ScaleZ = scale.z,
            RandomSeed = zdo.GetInt("RandMatSeed", -1),
            AgeSeconds = Seconds(now, zdo.GetLong(ZDOVars.s_spawnTime)),
            FedSeconds = tameable && zdo.GetLong(ZDOVars.s_tameLastFeeding) > 0
                ? Mathf.Clamp(tameable.m_fedDuration - (float)Seconds(now, zdo.GetLong(ZDOVars.s_tameLastFeeding)), 0, tameable.m_fedDuration) : 0,
            PregnancySeconds = breeding && pregnantAt > 0
                ? Mathf.Clamp(breeding.m_pregnancyDuration - (float)Seconds(now, pregnantAt), 0, breeding.m_pregnancyDuration) : -1,
            LovePoints = zdo.GetInt(ZDOVars.s_lovePoints),
            Stamina = tameable && tameable.m_saddle
                ? zdo.GetFloat(ZDOVars.s_stamina, tameable.m_saddle.GetMaxStamina()) : 0,
            Tints = AnimalAppearance.Capture(actor)
        };
        // Stamina defaults to the saddle's maximum when no value is stored.
        if (AnimalRules.Horse(type.Prefab)) AnimalModCompatibility.RequireHorseCoat(animal.HorseMaterial);
        // A seed of -1 while the creature still has RandomMaterialValues components means its
        // random appearance has not been stored yet, so packing is refused until it has.
        InputAndFeedback.Require(animal.RandomSeed >= 0 || actor.GetComponentsInChildren<RandomMaterialValues>(true).Length == 0,
            "Animal appearance is still initializing. Wait a moment and try again.");
        InputAndFeedback.Require(animal.Valid, "Animal has unsupported health, name or appearance data. Animal unchanged.");
        return animal;
    }

    /// <summary>
    /// Inverse of Seconds: back-dates now by the given seconds and never returns less than 1,
    /// because a timestamp of 0 or less reads as unset in Capture and Seconds. Example: 400 seconds
    /// gives now minus 4,000,000,000 ticks.
    /// </summary>
    private static long Before(long now, double seconds) { return Math.Max(1, now - (long)(seconds * 10000000)); }

    internal static void Preflight(PackedAnimalState state, GameObject prefab)
    { AnimalModCompatibility.RequireVersion(state.Prefab);
        if (AnimalRules.Horse(state.Prefab)) AnimalModCompatibility.RequireHorseCoat(state.HorseMaterial);
        Tameable tameable = prefab.GetComponent<Tameable>();
        // A saved saddle needs a Tameable on the prefab that has both a saddle and a saddle item.
        InputAndFeedback.Require(!state.Saddle || tameable && tameable.m_saddle && tameable.m_saddleItem,
            "Saved saddle is unavailable on this animal prefab.");
        InputAndFeedback.Require(state.PregnancySeconds < 0 || prefab.GetComponent<Procreation>(),
            "Saved breeding state is unavailable on this animal prefab.");
        SkinnedMeshRenderer[] renderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // Each saved tint addresses a skinned renderer and a material slot by index, so both
        // indices must fit the prefab's current renderer layout.
        foreach (AnimalTint tint in state.Tints)
            InputAndFeedback.Require(tint.Renderer < renderers.Length && tint.Material < renderers[tint.Renderer].sharedMaterials.Length,
                "Animal appearance layout changed. Keep the packed item and restore compatible animal assets.");
    }
    internal static void Restore(ZDO zdo, PackedAnimalState state, GameObject prefab)
    {
        long now = ZNet.instance.GetTime().Ticks;
        // Writes the packed values over the ZDO's own values. Horse-only keys are written only for
        // horses, matching Capture.
        zdo.Set(ZDOVars.s_tamed, true);
        zdo.Set(ZDOVars.s_level, state.Level);
        zdo.Set(ZDOVars.s_health, state.Health);
        zdo.Set(ZDOVars.s_maxHealth, state.MaxHealth);
        zdo.Set(ZDOVars.s_tamedName, state.Name);
        zdo.Set(ZDOVars.s_tamedNameAuthor, state.Author);
        if (AnimalRules.Horse(state.Prefab))
        {
            zdo.Set("HorseMaterial", state.HorseMaterial);
            zdo.Set("HaveArmor", state.HorseArmor);
            zdo.Set("IsWaiting", state.HorseWaiting);
        }
        zdo.Set(ZDOVars.s_haveSaddleHash, state.Saddle);
        zdo.Set(ZDOVars.s_stamina, state.Stamina);
        zdo.Set("PortableShips.AnimalIdentity", state.Identity);
        zdo.Set("PortableShips.AnimalScale", new Vector3(state.ScaleX, state.ScaleY, state.ScaleZ));
        zdo.Set("PortableShips.AnimalAppearance", state.Encode());
        // The seed is written only when one was captured, so a -1 never overwrites the ZDO's own
        // value.
        if (state.RandomSeed >= 0) zdo.Set("RandMatSeed", state.RandomSeed);
        zdo.Set(ZDOVars.s_spawnTime, Before(now, state.AgeSeconds));
        // Follow target and patrol are cleared so the restored creature starts neither following
        // nor patrolling.
        zdo.Set(ZDOVars.s_follow, "");
        zdo.Set(ZDOVars.s_patrol, false);
        Tameable tameable = prefab.GetComponent<Tameable>();
        Procreation breeding = prefab.GetComponent<Procreation>();
        // The last feeding is back-dated by the fed time already used up. Example: fed duration
        // 600 and FedSeconds 400 give a feeding 200 s ago; FedSeconds 0 gives one 600 s ago, so
        // feeding time has just run out.
        if (tameable)
            zdo.Set(ZDOVars.s_tameLastFeeding, Before(now, Math.Max(0, tameable.m_fedDuration - state.FedSeconds)));
        zdo.Set(ZDOVars.s_lovePoints, state.LovePoints);
        // Pregnancy uses the same back-dating as feeding, and the Procreation component is checked
        // again because Restore can run without Preflight.
        if (state.PregnancySeconds >= 0)
        {
            InputAndFeedback.Require(breeding, "This animal no longer supports its saved breeding state.");
            zdo.Set(ZDOVars.s_pregnant, Before(now, Math.Max(0, breeding.m_pregnancyDuration - state.PregnancySeconds)));
        }
    }
    internal static void Verify(Character actor, PackedAnimalState state)
    {
        ZDO zdo = actor.GetComponent<ZNetView>().GetZDO();
        // Float values are compared within .001, and scale is read from the live transform, not
        // from the stored vector.
        InputAndFeedback.Require(actor.IsTamed()
            && actor.GetLevel() == state.Level
            && Mathf.Abs(actor.GetHealth() - state.Health) < .001f
            && Mathf.Abs(actor.GetMaxHealth() - state.MaxHealth) < .001f
            && zdo.GetBool(ZDOVars.s_haveSaddleHash) == state.Saddle
            && zdo.GetString(ZDOVars.s_tamedName) == state.Name
            && zdo.GetString("PortableShips.AnimalIdentity") == state.Identity
            && zdo.GetInt("RandMatSeed", -1) == state.RandomSeed
            && Vector3.Distance(actor.transform.localScale, new Vector3(state.ScaleX, state.ScaleY, state.ScaleZ)) < .001f,
            "Animal restoration could not be verified. Keep the pending item and consult the journal.");
        if (AnimalRules.Horse(state.Prefab))
            InputAndFeedback.Require(zdo.GetInt("HorseMaterial", -1) == state.HorseMaterial
                && zdo.GetBool("HaveArmor") == state.HorseArmor && zdo.GetBool("IsWaiting") == state.HorseWaiting,
                "Horse coat/armor/wait restoration failed. Consult the journal.");
        // Saved tints are applied only after the state checks above.
        AnimalAppearance.Apply(actor, state);
    }
}
