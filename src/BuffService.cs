using System;
using UnityEngine;

namespace BrisaVio
{
    // Numeric run effects as buffs in the entity's buff containers; the same id replaces.
    internal static class BuffService
    {
        // The run buffs, one per binding id; each binding's buff id is its own id.
        private static readonly string[] RunIds =
            { "evrovia_old_bones", "evrovia_timeflies", "evrovia_fragile", "evrovia_the_day_we_died" };
        private static readonly string[][] RunKeys =
        {
            new[] { "addSpeed", "addGroundedSpeed", "addJump", "addClimb" },
            new[] { "slowTime" },
            new[] { "damageResist" },
            new[] { "addGravity" }
        };
        // Old Bones: slower run, ground speed, jump and climb; Time Flies: time 1.25x;
        // Fragile: 1.5x damage; The Day We Died: 1.5x gravity.
        private static readonly float[][] RunValues =
        {
            new[] { -0.15f, -0.1f, -0.2f, -0.25f },
            new[] { -0.25f },
            new[] { -0.5f },
            new[] { 0.5f }
        };

        internal static void Apply(GameEntity entity, string id, string[] keys, float[] values, float duration)
        {
            if (entity == null) return;
            try
            {
                entity.RemoveBuff(id);
                entity.AddBuff(new BuffContainer(id, keys, values, duration));
            }
            catch (Exception ex)
            {
                WKLog.Warn("Buff " + id + " failed: " + ex.Message);
            }
        }

        // Quiet when the buff is absent.
        internal static void Remove(GameEntity entity, string id)
        {
            if (entity == null) return;
            try
            {
                entity.RemoveBuff(id);
            }
            catch (Exception ex)
            {
                WKLog.Warn("Buff removal " + id + " failed: " + ex.Message);
            }
        }

        // At the run's start: the run buffs of the active bindings, lasting the run.
        internal static void ApplyRunBuffs(ENT_Player player)
        {
            if (player == null) return;
            for (int i = 0; i < RunIds.Length; i++)
            {
                if (!BindingState.IsActive(RunIds[i])) continue;
                Apply(player, RunIds[i], RunKeys[i], RunValues[i], 99999f);
                WKLog.Info("Run buff: " + RunIds[i] + " (" + string.Join(", ", RunKeys[i]) + ").");
            }
        }
    }
}
