/*
 * Registers every binding described by a BindingDef with the trinket framework and installs the
 * Harmony patches that drive binding effects. Each binding gets an icon sprite decoded from an
 * embedded resource, or a magenta placeholder if the resource is missing. Awake patches the
 * trinket picker, player start and player destroy itself, then calls each effect helper's own
 * Apply. It then makes its game object survive scene loads and attaches a fixed list of behaviour
 * components to it. PitonReplacement finds a piton prefab in the game's item list once and spawns
 * copies of it in place of other items, skipping exempt names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TrinketAndBindingFramework;
using UnityEngine;

namespace BrisaVio
{
    /// <summary>
    /// Immutable description of one binding: its display text, its multiplier and the icon resource
    /// it uses. RegisterAll reads these to register the binding.
    /// </summary>
    internal class BindingDef
    {
        public readonly string Id;
        public readonly string Title;
        public readonly string Description;
        public readonly string Flavor;
        public readonly string Info;
        /// <summary>
        /// RegisterAll passes this to the framework less one, so 1.25 is registered as 0.25 and 1.0
        /// as 0.
        /// </summary>
        public readonly float Multiplier;
        /// <summary>
        /// File name appended to the "BrisaVio.icons." manifest resource prefix by LoadIcon.
        /// </summary>
        public readonly string IconFile;

        public BindingDef(string id, string title, string description, string flavor, string info,
            float multiplier, string iconFile)
        {
            Id = id;
            Title = title;
            Description = description;
            Flavor = flavor;
            Info = info;
            Multiplier = multiplier;
            IconFile = iconFile;
        }
    }

    // Only Piton: spawned items are replaced by the vanilla piton prefab.
    // Pitons, Bonespears, flashlights, roaches, trinkets and floppies are exempt.
    internal static class PitonReplacement
    {
        /// <summary>
        /// Cached result of Prefab(); stays null if no piton item was found.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// Set before the lookup begins, so a lookup that fails or throws is never retried and its
        /// null result stays cached.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// Lowercases the item name and the prefab name, treating null as empty, joins them with a
        /// space, and tests the result for any exempt substring. For example, name "Piton_Blue"
        /// with a null prefab gives the key "piton_blue ", which contains "piton", so the item is
        /// exempt.
        /// </summary>
        internal static bool IsExempt(string name, string prefab)
        {
            string key = (name ?? string.Empty).ToLowerInvariant() + " "
                + (prefab ?? string.Empty).ToLowerInvariant();
            return key.Contains("piton") || key.Contains("bonespear") || key.Contains("flashlight")
                || key.Contains("roach") || key.Contains("trinket") || key.Contains("floppy");
        }

        /// <summary>
        /// Does nothing when no piton prefab resolves. An exception from instantiation is logged as
        /// a warning and not rethrown, so callers continue.
        /// </summary>
        internal static void ReplaceAt(Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject replacement = Prefab();
            if (replacement == null)
            {
                return;
            }
            try
            {
                UnityEngine.Object.Instantiate(replacement, position, rotation, parent);
            }
            catch (Exception ex)
            {
                WKLog.Warn("Only Piton: replace failed: " + ex.Message);
            }
        }

        internal static void DropAtPlayer(ENT_Player player)
        {
            if (player == null)
            {
                return;
            }
            // Spawns the piton 0.8 units in front of the player and 0.4 units up, with no parent
            // and identity rotation.
            ReplaceAt(player.transform.position + player.transform.forward * 0.8f + Vector3.up * 0.4f,
                Quaternion.identity, null);
        }

        /// <summary>
        /// Searches VanillaAssets.Items() once and caches the result. An exact "item_piton" match
        /// wins at once. Otherwise the first item whose name contains "piton" is used. If no item
        /// name contains "piton", the prefab is looked up by name through AssetService.
        /// </summary>
        private static GameObject Prefab()
        {
            if (_resolved)
            {
                return _prefab;
            }
            // Flagged before the try, so an exception also caches whatever _prefab holds at that
            // point.
            _resolved = true;
            try
            {
                System.Collections.IList items = VanillaAssets.Items();
                if (items == null)
                {
                    return null;
                }
                GameObject fallback = null;
                for (int i = 0; i < items.Count; i++)
                {
                    object entry = items[i];
                    // List entries may be GameObjects or components; a component is mapped to its
                    // gameObject, and any other entry is skipped.
                    GameObject go = entry as GameObject;
                    if (go == null)
                    {
                        Component component = entry as Component;
                        go = component == null ? null : component.gameObject;
                    }
                    if (go == null)
                    {
                        continue;
                    }
                    string lower = go.name.ToLowerInvariant();
                    if (!lower.Contains("piton"))
                    {
                        continue;
                    }
                    // Unity appends "(Instance)" to cloned objects, so both the asset name and its
                    // clone name count as the exact match.
                    if (lower == "item_piton" || lower == "item_piton(instance)")
                    {
                        _prefab = go;
                        WKLog.Info("Only Piton: using " + go.name + " as replacement.");
                        return go;
                    }
                    // Only the first non-exact piton match is kept, so list order decides the
                    // fallback.
                    if (fallback == null)
                    {
                        fallback = go;
                    }
                }
                _prefab = fallback;
                if (_prefab == null)
                {
                    // Last resort, reached only when no listed item contains "piton"; the asset
                    // may again be a GameObject or a component.
                    UnityEngine.Object asset = AssetService.GetItem("Item_Piton");
                    _prefab = asset as GameObject;
                    if (_prefab == null)
                    {
                        Component component = asset as Component;
                        _prefab = component == null ? null : component.gameObject;
                    }
                }
                if (_prefab != null)
                {
                    WKLog.Info("Only Piton: using " + _prefab.name + " as replacement.");
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("Only Piton: prefab lookup failed: " + ex.Message);
            }
            // Reached after success or after a caught exception; null means ReplaceAt will do
            // nothing.
            return _prefab;
        }
    }

    /// <summary>
    /// BepInEx loads this plugin only after the framework with this GUID and skips it if that
    /// framework is absent.
    /// </summary>
    [BepInDependency(FrameworkGuid)]
    [BepInPlugin("evrovia.bindings", "hell²", "11.25.2")]
    public class BrisaVioPlugin : BaseUnityPlugin
    {
        public const string FrameworkGuid = "com.cicismods.trinketandbindingframework";

        /// <summary>
        /// Holds a reference to every texture and sprite created here for the life of the process.
        /// Together with DontUnloadUnusedAsset, this keeps icon assets from being unloaded.
        /// </summary>
        private static readonly List<UnityEngine.Object> KeepAlive = new List<UnityEngine.Object>();
        /// <summary>
        /// Binding id to icon sprite, placeholders included. It is filled by RegisterAll even for
        /// bindings whose registration then fails.
        /// </summary>
        internal static readonly Dictionary<string, Sprite> IconSprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Instance shared by every patch step in Awake, under the id "evrovia.bindings".
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Setup order: logger, binding state, registration, then patches, then components. The
        /// three Patch methods and the per-component loop catch and log their own failures. A throw
        /// anywhere else is caught by the outer handler, which skips every later step.
        /// </summary>
        private void Awake()
        {
            // Handed over first so that WKLog calls made during the rest of setup go to this
            // plugin's logger.
            WKLog.Source = Logger;
            try
            {
                _harmony = new Harmony("evrovia.bindings");
                BindingState.Init();
                RegisterAll();
                PatchTrinketPicker();
                PickerSelectionPatch.Apply(_harmony);
                PatchPlayerStart();
                PatchPlayerDestroy();
                ClimbSpeedPatch.Apply(_harmony);
                EchoPatch.Apply(_harmony);
                PauseState.Apply(_harmony);
                OneHandEffect.Apply(_harmony);
                InjectorPatch.Apply(_harmony);
                CounterPatch.Apply(_harmony);
                ItemFilterPatch.Apply(_harmony);
                NewBindingEffects.Apply(_harmony);
                TakeASliceFoodPatch.Apply(_harmony);
                MyopiaPatch.Apply(_harmony);
                BackflipEffect.Apply(_harmony);
                SubregionDiagnosticsPatch.Apply(_harmony);
                FragileHotZoneDeath.Apply(_harmony);
                TakeFiveEffect.Apply(_harmony);
                DelusionsSpawnPatch.Apply(_harmony);
                GoldRushPatch.Apply(_harmony);
                DarknessPatches.Apply(_harmony);
                VanillaItemGrant.Apply(_harmony);
                NerotmesisPatch.Apply(_harmony);
                HostilityPatch.Apply(_harmony);
                JackpotPatch.Apply(_harmony);
                MassAuraPatch.Apply(_harmony);
                UnstablePatch.Apply(_harmony);
                FragileScriptedDeathPatch.Apply(_harmony);
                BadSupplyPatch.Apply(_harmony);
                Effects.Apply(_harmony);
                Logger.LogInfo("Effects: numeric values go through BuffContainer (F5 BUFF); assets via CL_AssetManager / WKAssetDatabase; spawning via spawn tables, wave zones and a manual fallback.");
                SpecAudit.LogStartup();
                try
                {
                    // Keeps this object, and the components added below, alive across scene loads.
                    UnityEngine.Object.DontDestroyOnLoad(gameObject);
                    Type[] components = new Type[]
                    {
                        typeof(HudOverlay), typeof(RunTimers), typeof(DarknessEffect),
                        typeof(VioletOrb), typeof(RuntimeEffects), typeof(DelusionsEffect),
                        typeof(BackflipEffect), typeof(MyopiaTeleportEffect),
                        typeof(EchoInvisibilityEffect), typeof(FaceSpawner), typeof(OneHandEffect),
                        typeof(SpookySpawner), typeof(ItemGrantRetry), typeof(FragileLevelKiller),
                        typeof(HostilitySpawner), typeof(MutatedGenesEffect), typeof(NerotmesisEffect),
                        typeof(ItemGrantRunner), typeof(FragileHotZoneScheduler), typeof(FragileDeathScheduler),
                        typeof(WheelEffect)
                    };
                    // Each component is added in its own try, so one failing type is logged and
                    // the rest are still attached. The final log line reports them as added/total,
                    // for example 20/21.
                    int added = 0;
                    for (int i = 0; i < components.Length; i++)
                    {
                        try
                        {
                            gameObject.AddComponent(components[i]);
                            added++;
                        }
                        catch (Exception inner)
                        {
                            Logger.LogWarning("AddComponent " + components[i].Name + " failed: " + inner.Message);
                        }
                    }
                    Logger.LogInfo("Components added: " + added + "/" + components.Length + ".");
                }
                catch (Exception hudEx)
                {
                    Logger.LogWarning("Could not add HUD overlay: " + hudEx.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Awake failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// For each definition, loads its icon (or a placeholder), records the icon in IconSprites,
        /// then registers the binding. It counts successes and missing icons for one summary log
        /// line. A failed registration is logged and the loop moves on.
        /// </summary>
        private void RegisterAll()
        {
            int registered = 0;
            int noIcon = 0;
            BindingDef[] defs = BindingDefs.All;
            for (int i = 0; i < defs.Length; i++)
            {
                BindingDef d = defs[i];
                Sprite icon = LoadIcon(d.IconFile);
                if (icon == null)
                {
                    noIcon++;
                    Logger.LogWarning("No icon resource for " + d.Id + " (" + d.IconFile + "), using placeholder.");
                    icon = CreatePlaceholder();
                }
                IconSprites[d.Id] = icon;
                try
                {
                    // The framework receives the multiplier as an offset from one, plus an item
                    // factory from VanillaItemGrant keyed by this binding's id.
                    TrinketRegistry.RegisterBinding(
                        d.Id, d.Title, d.Description, d.Flavor, 1, d.Multiplier - 1f, 0f, icon,
                        VanillaItemGrant.FactoryFor(d.Id), null, 0);
                    registered++;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to register " + d.Id + ": " + ex.ToString());
                }
            }
            Logger.LogInfo("hell² 11.25.2 registered " + registered + "/" + defs.Length
                + " bindings, missing icons: " + noIcon + ".");
        }

        /// <summary>
        /// Adds Effects.AfterPlayerStart as a postfix to ENT_Player.Start. If the game method is
        /// not found, it only warns, and no start hook is installed.
        /// </summary>
        private void PatchPlayerStart()
        {
            try
            {
                MethodInfo target = AccessTools.Method("ENT_Player:Start");
                if (target == null)
                {
                    Logger.LogWarning("ENT_Player.Start not found, gameplay effects disabled.");
                    return;
                }
                MethodInfo after = typeof(Effects).GetMethod("AfterPlayerStart",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _harmony.Patch(target, postfix: new HarmonyMethod(after));
                Logger.LogInfo("Patched ENT_Player.Start for binding effects.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to patch ENT_Player.Start: " + ex);
            }
        }

        /// <summary>
        /// Adds Effects.AfterPlayerDestroy as a postfix to ENT_Player.OnDestroy. The warning text
        /// ties this hook to restoring the time scale.
        /// </summary>
        private void PatchPlayerDestroy()
        {
            try
            {
                MethodInfo target = AccessTools.Method("ENT_Player:OnDestroy");
                if (target == null)
                {
                    Logger.LogWarning("ENT_Player.OnDestroy not found; time scale may stay boosted.");
                    return;
                }
                MethodInfo after = typeof(Effects).GetMethod("AfterPlayerDestroy",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _harmony.Patch(target, postfix: new HarmonyMethod(after));
                Logger.LogInfo("Patched ENT_Player.OnDestroy for cleanup.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to patch ENT_Player.OnDestroy: " + ex);
            }
        }

        /// <summary>
        /// Adds BindingState.RefreshFromPicker as a postfix, so it runs each time the picker
        /// updates trinket activation.
        /// </summary>
        private void PatchTrinketPicker()
        {
            try
            {
                MethodInfo target = AccessTools.Method("UI_TrinketPicker:UpdateTrinketActivation");
                if (target == null)
                {
                    Logger.LogWarning("UI_TrinketPicker.UpdateTrinketActivation not found; bindings will never be active.");
                    return;
                }
                MethodInfo after = typeof(BindingState).GetMethod("RefreshFromPicker",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _harmony.Patch(target, postfix: new HarmonyMethod(after));
                Logger.LogInfo("Patched UI_TrinketPicker.UpdateTrinketActivation.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to patch the trinket picker: " + ex);
            }
        }

        /// <summary>
        /// Returns null when the embedded resource does not exist, which makes RegisterAll use a
        /// placeholder. Otherwise it decodes the image bytes into a texture and wraps the whole
        /// texture in a centred sprite.
        /// </summary>
        private static Sprite LoadIcon(string file)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string resourceName = "BrisaVio.icons." + file;
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full. It stops early if the stream ends.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(tex, bytes);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                tex.name = "EvroviaBindingIcon_" + file;
                KeepAlive.Add(tex);
                // Uses the full decoded rectangle, a centre pivot and 100 pixels per unit.
                Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "BrisaVioprite_" + file;
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                KeepAlive.Add(sprite);
                return sprite;
            }
        }

        /// <summary>
        /// Builds a 32x32 solid opaque magenta sprite and keeps it alive like a loaded icon.
        /// </summary>
        private static Sprite CreatePlaceholder()
        {
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color[] px = new Color[32 * 32];
            for (int i = 0; i < px.Length; i++)
            {
                px[i] = new Color(1f, 0f, 1f, 1f);
            }
            tex.SetPixels(px);
            // Uploads the pixel array to the texture before a sprite is made from it.
            tex.Apply();
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            KeepAlive.Add(tex);
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            KeepAlive.Add(sprite);
            return sprite;
        }
    }
}
