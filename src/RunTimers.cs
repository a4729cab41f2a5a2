/*
 * Runs the two countdowns. Arm, at the gamemode's start, clears everything and waits for a level
 * if either binding is active. The first OnLevelSpawn after that sets The Day We Died to 300 s and
 * Candle Queen to 120 s, and Update counts them down in game time. When the death timer runs out
 * the player takes 999999 damage once. When the candle runs out, Draining takes dt damage each
 * frame, about 1 hp a second, until OnInjectorUsed relights it.
 */
using System;
using UnityEngine;

namespace BrisaVio
{
    // Countdowns of The Day We Died and Candle Queen, shown by the HUD.
    internal class RunTimers : MonoBehaviour
    {
        internal const float DeathSeconds = 300f;
        internal const float CandleSeconds = 120f;

        internal static RunTimers Instance;

        /// <summary>
        /// True between Arm and the first level spawn, and Update does nothing while it is set.
        /// </summary>
        internal bool WaitingForLoad;
        internal bool Draining;
        internal float DeathTimer;
        internal float CandleTimer;

        private void Awake()
        {
            Instance = this;
        }

        // The run's gamemode starts: the countdowns wait for its first level.
        internal void Arm()
        {
            End();
            WaitingForLoad = BindingState.IsActive("evrovia_the_day_we_died") || BindingState.IsActive("evrovia_candle_queen");
        }

        // A level has spawned: the first one after Arm starts the countdowns.
        internal void OnLevelSpawn()
        {
            if (!WaitingForLoad) return;
            WaitingForLoad = false;
            if (BindingState.IsActive("evrovia_the_day_we_died")) DeathTimer = DeathSeconds;
            if (BindingState.IsActive("evrovia_candle_queen")) CandleTimer = CandleSeconds;
            WKLog.Info("Run timers: level loaded, countdowns started.");
        }

        internal void End()
        {
            WaitingForLoad = false;
            Draining = false;
            DeathTimer = 0f;
            CandleTimer = 0f;
        }

        internal void OnInjectorUsed()
        {
            // Relights the candle to a full 120 s even while it is still burning, and stops any
            // drain.
            if (!BindingState.IsActive("evrovia_candle_queen")) return;
            CandleTimer = CandleSeconds;
            Draining = false;
            WKLog.Info("Candle Queen: injector used, countdown reset.");
        }

        // Game time, so a paused game stops the countdowns.
        private void Update()
        {
            try
            {
                if (WaitingForLoad) return;
                float dt = Time.deltaTime;
                // Fetched every frame; a null player is passed on, ApplyDamage ignores it, and the
                // timers keep counting.
                ENT_Player player = ENT_Player.GetPlayer();
                if (DeathTimer > 0f)
                {
                    DeathTimer -= dt;
                    // The check comes after the subtraction, so a frame that jumps past zero fires
                    // once; setting the timer to 0 keeps the branch from running again.
                    if (DeathTimer <= 0f)
                    {
                        DeathTimer = 0f;
                        WKLog.Info("The Day We Died: time is up.");
                        ApplyDamage(player, 999999f);
                    }
                }
                if (CandleTimer > 0f)
                {
                    CandleTimer -= dt;
                    if (CandleTimer <= 0f)
                    {
                        CandleTimer = 0f;
                        Draining = true;
                        WKLog.Info("Candle Queen: the candle is out, bleeding 1 hp/s.");
                    }
                }
                else if (Draining) ApplyDamage(player, dt);
            }
            catch (Exception ex)
            {
                WKLog.Warn("Run timers failed: " + ex.Message);
            }
        }

        // Through the game's own damage, so resistances apply.
        internal static void ApplyDamage(ENT_Player player, float amount)
        {
            // A missing or already dead player takes no damage.
            if (player == null || player.IsDead()) return;
            player.Damage(amount, "evrovia");
        }
    }
}
