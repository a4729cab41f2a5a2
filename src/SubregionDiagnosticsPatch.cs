/*
 * Attaches Harmony postfixes to three M_Subregion methods found by name at runtime, and each
 * postfix logs the subregion's name and the sizes of its level lists. Each patch is attempted
 * separately, so a method missing from the game only skips its own hook, with a warning. All field
 * access goes through reflection, so the type is never referenced directly.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace BrisaVio
{
    // Logs level generation, forced spawns and entry of M_Subregion for
    // diagnostics.
    internal static class SubregionDiagnosticsPatch
    {
        internal static void Apply(Harmony harmony)
        {
            Patch(harmony, "GetGenerationLevels", "AfterGenerate", true);
            Patch(harmony, "ForceSpawn", "AfterForceSpawn", false);
            Patch(harmony, "EnterSubregion", "AfterEnter", false);
        }

        private static void Patch(Harmony harmony, string methodName, string postfixName, bool postfix)
        {
            try
            {
                // The "Type:Method" form resolves both by name; a null result skips this patch
                // with a warning.
                MethodInfo original = AccessTools.Method("M_Subregion:" + methodName);
                if (original == null) { WKLog.Warn("Subregion diagnostics: M_Subregion." + methodName + " not found."); return; }

                // The hook is looked up as a private static method by the name passed from Apply,
                // so those strings must match the method names below exactly.
                MethodInfo hook = typeof(SubregionDiagnosticsPatch).GetMethod(postfixName, BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(original, postfix: new HarmonyMethod(hook));
                WKLog.Info("Subregion diagnostics: patched M_Subregion." + methodName + ".");
            }
            catch (Exception ex) { WKLog.Warn("Subregion diagnostics " + methodName + " failed: " + ex.Message); }
        }

        /// <summary>
        /// Builds "name refs=N groups=M" from fields that may be private: a missing name field
        /// gives "?", a missing or non-list field gives -1, a name that is not a string gives empty
        /// text, and any exception yields just "?".
        /// </summary>
        private static string Describe(object subregion)
        {
            try
            {
                Type type = subregion.GetType();
                FieldInfo nameField = type.GetField("subregionName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo refsField = type.GetField("levelReferences", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo groupsField = type.GetField("levelGroups", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                IList refs = refsField == null ? null : refsField.GetValue(subregion) as IList;
                IList groups = groupsField == null ? null : groupsField.GetValue(subregion) as IList;

                return (nameField == null ? "?" : nameField.GetValue(subregion) as string)
                    + " refs=" + (refs == null ? -1 : refs.Count)
                    + " groups=" + (groups == null ? -1 : groups.Count);
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Harmony fills __instance by parameter name with the patched object; the null check keeps
        /// Describe from running without one.
        /// </summary>
        private static void AfterGenerate(object __instance)
        {
            if (__instance == null) return;
            WKLog.Info("Subregion: generated levels for " + Describe(__instance) + ".");
        }

        private static void AfterForceSpawn(object __instance)
        {
            if (__instance == null) return;
            WKLog.Info("Subregion: FORCED spawn of " + Describe(__instance) + ".");
        }

        private static void AfterEnter(object __instance)
        {
            if (__instance == null) return;
            WKLog.Info("Subregion: entered " + Describe(__instance) + ".");
        }
    }
}
