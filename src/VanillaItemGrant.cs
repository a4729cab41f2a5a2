using System;
using System.Collections.Generic;
using HarmonyLib;

namespace BrisaVio
{
    // Starting items of the bindings that rely on them; filled in with the item grant work.
    internal static class VanillaItemGrant
    {
        // The HUD's one-line summary.
        internal static string Status = "none granted";

        internal static void Apply(Harmony harmony)
        {
        }

        internal static void Verify(ENT_Player player)
        {
        }

        internal static void AuditAndFix(ENT_Player player)
        {
        }

        internal static void GrantForActive(ENT_Player player)
        {
        }

        // Null means the save data could not be read; callers treat it as nothing selected.
        internal static HashSet<string> ReadSelectedFromSave(object gamemode)
        {
            return null;
        }

        // The item factory RegisterBinding takes; null grants nothing.
        internal static Func<List<Item>> FactoryFor(string id)
        {
            return null;
        }
    }
}
