/*
 * While a player is set and the evrovia_mutated_genes binding is active, swaps the player's perk
 * for a random vanilla one every 30 seconds of unscaled time. A swap happens only in a breakroom
 * that has an upgrade console. Begin arms the timer and forgets any tracked perk, and End removes
 * the perk this component added. Perks are added and removed through reflection on ENT_Player:
 * AddPerk is found by name with arguments built from its parameter types, and removal goes by the
 * perk's id field. Failures during a roll are logged as warnings instead of thrown.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    internal class MutatedGenesEffect : MonoBehaviour
    {
        private const float Interval = 30f;
        /// <summary>
        /// Set in Awake to the most recently awakened instance.
        /// </summary>
        internal static MutatedGenesEffect Instance;

        private float _next;
        /// <summary>
        /// The perk object this component last added, kept so it can be removed before the next
        /// roll or on End.
        /// </summary>
        private object _current;
        private ENT_Player _player;
        private bool _loggedLocation;
        private bool _loggedNoConsole;

        private void Awake()
        {
            Instance = this;
        }

        internal void Begin(ENT_Player player)
        {
            _player = player;
            _current = null;
            // The first roll comes one full Interval after Begin, not at once.
            _next = Time.unscaledTime + Interval;
        }

        internal void End()
        {
            RemoveCurrent();
            _player = null;
        }

        private void Update()
        {
            if (_player == null || !BindingState.IsActive("evrovia_mutated_genes"))
            {
                return;
            }
            if (Time.unscaledTime < _next)
            {
                return;
            }
            // The timer moves forward before the location check, so a failed check waits a full
            // Interval before trying again.
            _next = Time.unscaledTime + Interval;
            if (!CanRerollHere())
            {
                return;
            }
            try
            {
                IList perks = VanillaAssets.Perks();
                if (perks == null || perks.Count == 0)
                {
                    return;
                }
                // Removal happens before the new pick. If a later step returns early, the player
                // keeps no rolled perk until the next successful roll.
                RemoveCurrent();
                // The int overload of Random.Range excludes its upper bound, so the index always
                // falls in 0..Count-1.
                object perk = perks[UnityEngine.Random.Range(0, perks.Count)];
                if (perk == null)
                {
                    return;
                }
                MethodInfo addPerk = FindAddPerk();
                if (addPerk == null)
                {
                    return;
                }
                object[] args = BuildArgs(addPerk, perk);
                addPerk.Invoke(_player, args);
                _current = perk;
                WKLog.Info("Mutated Genes: rolled vanilla perk " + ReadId(perk) + ".");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Mutated Genes failed: " + ex.Message);
            }
        }

        private bool CanRerollHere()
        {
            string level = MassForms.CurrentLevelName();
            // A breakroom counts if MassForms reports one or the level name contains "break" in
            // any letter case.
            bool breakroom = MassForms.InBreakroom() || (level != null && level.ToLowerInvariant().Contains("break"));
            if (!breakroom)
            {
                if (!_loggedLocation)
                {
                    _loggedLocation = true;
                    WKLog.Info("Mutated Genes: not in a breakroom (level=" + (level ?? "?") + "), waiting.");
                }
                return false;
            }
            if (!HasUpgradeConsole())
            {
                if (!_loggedNoConsole)
                {
                    _loggedNoConsole = true;
                    WKLog.Info("Mutated Genes: breakroom without an upgrade console, perk stays unchanged.");
                }
                return false;
            }
            // Each wait message is logged once. The console flag is cleared after a passing check
            // so its message can appear again, while _loggedLocation is never cleared.
            _loggedNoConsole = false;
            return true;
        }

        private static bool HasUpgradeConsole()
        {
            Type giverType = AccessTools.TypeByName("UT_PerkGiver");
            if (giverType == null)
            {
                return false;
            }
            // FindObjectsOfTypeAll also returns prefabs and assets. Requiring a valid scene keeps
            // only objects that sit in a loaded scene.
            UnityEngine.Object[] givers = Resources.FindObjectsOfTypeAll(giverType);
            for (int i = 0; i < givers.Length; i++)
            {
                Component c = givers[i] as Component;
                if (c != null && c.gameObject.scene.IsValid())
                {
                    return true;
                }
            }
            return false;
        }

        private void RemoveCurrent()
        {
            try
            {
                if (_current == null || _player == null)
                {
                    return;
                }
                string id = ReadId(_current);
                // Uses the RemovePerk(string, bool) overload, passing the perk's id and true.
                MethodInfo remove = typeof(ENT_Player).GetMethod("RemovePerk", new Type[] { typeof(string), typeof(bool) });
                if (remove != null && id != null)
                {
                    remove.Invoke(_player, new object[] { id, true });
                }
                // _current is cleared even when no overload or id was found. If an exception is
                // swallowed here, _current stays set.
                _current = null;
            }
            catch
            {
            }
        }

        private static string ReadId(object perk)
        {
            FieldInfo idField = perk.GetType().GetField("id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            // Returns null when the perk type has no id field or its value is not a string.
            return idField == null ? null : idField.GetValue(perk) as string;
        }

        private static MethodInfo FindAddPerk()
        {
            MethodInfo[] methods = typeof(ENT_Player).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
            {
                // Takes the first AddPerk with at least one parameter, in the order reflection
                // returns them.
                if (methods[i].Name == "AddPerk" && methods[i].GetParameters().Length > 0)
                {
                    return methods[i];
                }
            }
            return null;
        }

        private static object[] BuildArgs(MethodInfo method, object perk)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            // Fills each parameter by type. The perk goes wherever its type is accepted, ints get
            // 1, bools get true, other value types get their default, and remaining reference
            // types stay null. A (perk, int, bool) signature therefore gets { perk, 1, true }.
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (type.IsInstanceOfType(perk))
                {
                    args[i] = perk;
                }
                else if (type == typeof(int))
                {
                    args[i] = 1;
                }
                else if (type == typeof(bool))
                {
                    args[i] = true;
                }
                else if (type.IsValueType)
                {
                    args[i] = Activator.CreateInstance(type);
                }
            }
            return args;
        }
    }
}
