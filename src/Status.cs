/*
 * Sorts binding ids into two fixed sets, Full and Partial, and turns that into the status tags and
 * counts shown in the admin list. Membership is exact and case-sensitive under the default string
 * comparer, and an id in neither set, such as evrovia_one_hand, is marked [no effect yet].
 */
using System.Collections.Generic;

namespace BrisaVio
{
    // How far each binding is implemented, for the admin list. Everything not
    // listed is reported as [no effect yet].
    internal static class Status
    {
        /// <summary>
        /// Ids tagged [done].
        /// </summary>
        private static readonly HashSet<string> Full = new HashSet<string>
        {
            "evrovia_old_bones",
            "evrovia_fragile",
            "evrovia_timeflies"
        };

        /// <summary>
        /// Ids tagged [partial]; Mark checks Full first, so an id in both sets would show as done.
        /// </summary>
        private static readonly HashSet<string> Partial = new HashSet<string>
        {
            "evrovia_take_a_slice",
            "evrovia_the_day_we_died",
            "evrovia_candle_queen",
            "evrovia_echo",
            "evrovia_darkness",
            "evrovia_light_from_the_violet",
            "evrovia_holly",
            "evrovia_have_rest",
            "evrovia_nerotmesis",
            "evrovia_gold_rush",
            "evrovia_pacifism",
            "evrovia_bad_supply",
            "evrovia_infected",
            "evrovia_spooky_time",
            "evrovia_close_behind",
            "evrovia_face_to_face",
            "evrovia_run_away",
            "evrovia_trinity",
            "evrovia_take_five",
            "evrovia_unstable",
            "evrovia_delusions",
            "evrovia_myopia",
            "evrovia_euclid_space",
            "evrovia_wheel_of_fortunate",
            "evrovia_jackpot",
            "evrovia_backflip",
            "evrovia_hostility_from_periphery",
            "evrovia_mutated_genes",
            "evrovia_experimental_music",
            "evrovia_no_grubs",
            "evrovia_theta",
            "evrovia_i_cant_decide",
            "evrovia_only_piton",
            "evrovia_gamma"
        };

        internal static bool IsFull(string id) { return Full.Contains(id); }
        internal static bool IsPartial(string id) { return Partial.Contains(id); }

        /// <summary>
        /// Mark("evrovia_fragile") returns "[done]" and Mark("evrovia_echo") returns "[partial]".
        /// </summary>
        internal static string Mark(string id)
        {
            if (Full.Contains(id)) return "[done]";
            if (Partial.Contains(id)) return "[partial]";
            return "[no effect yet]";
        }

        /// <summary>
        /// Counts are set sizes, not checked against BindingDefs, so listed ids that are never
        /// defined still count.
        /// </summary>
        internal static int CountFull() { return Full.Count; }
        internal static int CountPartial() { return Partial.Count; }
    }
}
