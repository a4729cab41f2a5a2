/*
 * Checks every binding in BindingDefs.All against a fixed table of owner descriptions and logs
 * which modules are named for each effect. LogStartup runs the check and reports a mapped/total
 * summary, LogEffect reports an id's owner the first time it is called for that id, and Owner
 * supplies the text both use. The table holds only descriptive strings; nothing here calls the
 * modules it names.
 */
using System.Collections.Generic;

namespace BrisaVio
{
    // Logs which module owns which binding id, so a missing owner is obvious in
    // the log instead of looking like a silent no-op.
    internal static class SpecAudit
    {
        /// <summary>
        /// Binding id to a plain-text list of the modules involved; keys compare case-sensitively,
        /// so an id must match exactly. Entries with no binding in BindingDefs.All are never
        /// flagged by LogStartup.
        /// </summary>
        private static readonly Dictionary<string, string> Owners =
            new Dictionary<string, string>
            {
                { "evrovia_face_to_face", "MassForms + FaceSpawner + VanillaItemGrant" },
                { "evrovia_run_away", "MassForms + MassAuraPatch" },
                { "evrovia_old_bones", "BuffService(addSpeed/addGroundedSpeed/addJump/addClimb)" },
                { "evrovia_myopia", "MyopiaPatch + MyopiaFocus + MyopiaTeleportEffect" },
                { "evrovia_one_hand", "OneHandEffect" },
                { "evrovia_timeflies", "BuffService(slowTime)" },
                { "evrovia_take_a_slice", "BuffService + TakeASliceFoodPatch" },
                { "evrovia_mutated_genes", "MutatedGenesEffect" },
                { "evrovia_darkness", "DarknessEffect + VanillaItemGrant" },
                { "evrovia_unstable", "UnstablePatch" },
                { "evrovia_pacifism", "ItemFilterPatch" },
                { "evrovia_infected", "SpawnInjector + InjectorPatch" },
                { "evrovia_fragile", "BuffService(damageResist)" },
                { "evrovia_gold_rush", "GoldRushPatch" },
                { "evrovia_wheel_of_fortunate", "WheelEffect" },
                { "evrovia_echo", "EchoPatch + EchoInvisibilityEffect + VanillaItemGrant" },
                { "evrovia_have_rest", "RuntimeEffects (stamina drain)" },
                { "evrovia_balanced_diet", "BalancedDietEffect (hunger module)" },
                { "evrovia_take_five", "VanillaAssets.GrantTrinketContent" },
                { "evrovia_spooky_time", "SpookySpawner" },
                { "evrovia_close_behind", "Effects.SpawnRemains" },
                { "evrovia_jackpot", "JackpotPatch" },
                { "evrovia_backflip", "BackflipEffect" },
                { "evrovia_delusions", "DelusionsEffect" },
                { "evrovia_bad_supply", "BadSupplyPatch" },
                { "evrovia_nerotmesis", "NerotmesisPatch (icy handholds)" },
                { "evrovia_hostility_from_periphery", "HostilityPatch + HostilitySpawner" },
                { "evrovia_light_from_the_violet", "VioletOrb" },
                { "evrovia_holly", "VioletOrb (Holly visuals + sound)" },
                { "evrovia_euclid_space", "Effects.ShuffleRegionOrder + WorldLoader.regions" },
                { "evrovia_trinity", "MassForms + VanillaItemGrant" },
                { "evrovia_candle_queen", "RunTimers + CounterPatch + InjectorPatch + VanillaItemGrant" },
                { "evrovia_the_day_we_died", "RunTimers + CounterPatch + BuffService(addGravity)" },
                { "evrovia_experimental_music", "ExperimentalMusicEffect" },
                { "evrovia_no_grubs", "ItemFilterPatch + NoGrubsEffect" },
                { "evrovia_theta", "ThetaEffect" },
                { "evrovia_i_cant_decide", "InventoryLimitEffect" },
                { "evrovia_only_piton", "ItemFilterPatch + OnlyPitonEffect" },
                { "evrovia_gamma", "GammaEffect" }
            };

        /// <summary>
        /// Ids already reported by LogEffect. It is never cleared, so each id is logged at most
        /// once per process, across runs.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Warns once for each unmapped binding and then logs a summary: with 40 bindings, 2 of
        /// them unmapped, it logs "38/40 bindings mapped ... missing=2".
        /// </summary>
        internal static void LogStartup()
        {
            int missing = 0;
            for (int i = 0; i < BindingDefs.All.Length; i++)
            {
                string id = BindingDefs.All[i].Id;
                if (!Owners.ContainsKey(id))
                {
                    missing++;
                    WKLog.Warn("Spec audit: no owner registered for " + id + ".");
                }
            }

            WKLog.Info("Spec audit: " + (BindingDefs.All.Length - missing) + "/" + BindingDefs.All.Length +
                " bindings mapped to an owning module, missing=" + missing + ".");
        }

        internal static void LogEffect(string id)
        {
            // HashSet.Add returns false for an id already present, which suppresses the repeat.
            if (!Logged.Add(id)) return;
            WKLog.Info("Effect: " + id + " via " + Owner(id) + ".");
        }

        /// <summary>
        /// Falls back to "&lt;unmapped&gt;" so the log line still reads cleanly for ids absent from
        /// the table.
        /// </summary>
        internal static string Owner(string id)
        {
            string value;
            return Owners.TryGetValue(id, out value) ? value : "<unmapped>";
        }
    }
}
