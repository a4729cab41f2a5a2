// Stand-in for the game (its Assembly-CSharp): GameHost, what the game's menus and the player's input would do, plain.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static partial class GameHost
{
    public static UI_TrinketPicker Picker;

    // The menu: the asset database, the game manager with its world loader, the gamemode and the trinket picker,
    // which offers the database's trinkets (mods add their own to it).
    public static void BuildMenu()
    {
        WKAssetDatabase db = CL_AssetManager.GetFullCombinedAssetDatabase();
        if (CL_GameManager.gMan == null)
        {
            GameObject gm = new GameObject("GameManager");
            gm.AddComponent<CL_GameManager>();
            gm.AddComponent<WorldLoader>();
        }
        if (Picker == null)
        {
            M_Gamemode mode = ScriptableObject.CreateInstance<M_Gamemode>();
            mode.name = "Gamemode_Campaign";
            mode.gamemodeName = "Campaign";
            mode.regions.AddRange(db.regionAssets);
            foreach (Trinket t in db.trinketAssets) (t.isBinding ? mode.availableTrinkets.bindings : mode.availableTrinkets.trinkets).Add(t);
            Picker = new GameObject("UI_TrinketPicker").AddComponent<UI_TrinketPicker>();
            Picker.gamemode = mode;
        }
        CL_GameManager.gMan.gamemode = Picker.gamemode;
        foreach (Trinket t in db.trinketAssets) if (!Picker.trinkets.Contains(t)) Picker.trinkets.Add(t);
    }

    public static List<string> LevelNames()
    {
        return CL_AssetManager.GetFullCombinedAssetDatabase().levelAssets.ConvertAll(g => g.name);
    }

    public static List<string> PrefabNames()
    {
        WKAssetDatabase db = CL_AssetManager.GetFullCombinedAssetDatabase();
        List<string> names = db.itemPrefabs.ConvertAll(i => i.name);
        names.AddRange(db.denizenPrefabs.ConvertAll(g => g.name));
        names.AddRange(db.entityPrefabs.ConvertAll(g => g.name));
        return names;
    }

    // A fresh run (what the last run left, alive or after a death, goes first); the player's Start runs on the next frame.
    public static void StartRun()
    {
        if (Picker == null) BuildMenu();
        EndRun();
        Picker.gamemode.StartFreshGamemode();
    }

    public static bool EnterLevel(string name)
    {
        if (ENT_Player.GetPlayer() == null || WorldLoader.instance == null) return false;
        return WorldLoader.instance.EnterLevel(name) != null;
    }

    // A copy of a catalogue prefab (item, denizen, entity) 3 m in front of the player, on its floor.
    public static GameObject Spawn(string prefab)
    {
        GameObject source = CL_AssetManager.FindPrefab(prefab);
        if (source == null) return null;
        ENT_Player p = ENT_Player.GetPlayer();
        Vector3 at = p == null ? Vector3.zero : p.transform.position + p.transform.forward * 3f + Vector3.down * 0.8f;
        return Object.Instantiate(source, at, Quaternion.identity);
    }

    // The player takes the item in hand (from the inventory, or picking it up from the world) and uses it.
    public static bool Use(string item)
    {
        Inventory inv = ENT_Player.GetInventory();
        if (inv == null || string.IsNullOrEmpty(item)) return false;
        Item data = inv.Find(item);
        if (data == null)
        {
            Item_Object lying = null;
            foreach (Item_Object o in Object.FindObjectsOfType<Item_Object>())
            {
                if (Inventory.Matches(o.itemData, item)) { lying = o; break; }
            }
            if (lying == null) return false;
            lying.OnPickup();
            data = inv.Find(item);
            if (data == null) return false;
        }
        // The hand holding it, else a free hand, else the first usable one.
        int hand = -1;
        for (int i = 0; i < inv.itemHands.Length; i++)
        {
            Hand h = inv.itemHands[i];
            if (h == null || !h.canInteract || !h.gameObject.activeInHierarchy) continue;
            if (h.currentItem == data) { hand = i; break; }
            if (hand < 0 || (h.currentItem == null && inv.itemHands[hand].currentItem != null)) hand = i;
        }
        if (hand < 0 || !inv.PlaceItemInHand(data, hand)) return false;
        HandItem held = inv.itemHands[hand].handItem;
        if (held == null) return false;
        held.Use();
        return true;
    }

    public static bool Break(string prop)
    {
        string n = (prop ?? "").ToLowerInvariant();
        foreach (CL_Prop p in Object.FindObjectsOfType<CL_Prop>())
        {
            if (p.broken || !p.name.ToLowerInvariant().Contains(n)) continue;
            p.Kill();
            return true;
        }
        return false;
    }

    public static string State()
    {
        StringBuilder sb = new StringBuilder();
        ENT_Player p = ENT_Player.GetPlayer();
        if (p == null) sb.AppendLine("player: none");
        else
        {
            Vector3 at = p.transform.position;
            sb.AppendLine("player: health " + F(p.health) + "/" + F(p.maxHealth) + "  speed " + F(p.speed) + "  sprintSpeed " + F(p.sprintSpeed)
                + "  jumpHeight " + F(p.jumpHeight) + "  gravity " + F(p.gravity) + (p.dead ? "  DEAD" : "")
                + "  at (" + F(at.x) + ", " + F(at.y) + ", " + F(at.z) + ")");
            sb.AppendLine("with buffs: speed " + F(p.EffectiveSpeed) + "  jumpHeight " + F(p.EffectiveJump) + "  gravity " + F(p.EffectiveGravity)
                + "  climb " + F(p.GetClimbSpeed()) + "  damage taken x" + F(Mathf.Max(0f, 1f - p.GetBuff("damageResist"))));
            sb.AppendLine("buffs: " + p.DescribeBuffs());
            sb.AppendLine("perks: " + (p.perks.Count == 0 ? "none" : string.Join(", ", p.perks.ConvertAll(k => k == null ? "?" : k.title))));
            sb.AppendLine("light here: " + F(LightAt(at)));
            Inventory inv = ENT_Player.GetInventory();
            if (inv != null) sb.AppendLine(inv.Describe());
        }
        WorldLoader w = WorldLoader.instance;
        M_Level level = w == null ? null : w.GetCurrentLevel();
        sb.AppendLine("level: " + (level == null ? "none" : level.levelName + (level.safeArea ? " (safe area)" : ""))
            + (w == null || w.levels.Count == 0 ? "" : "  loaded: " + string.Join(", ", w.levels.ConvertAll(l => l == null ? "?" : l.levelName))));
        sb.AppendLine("time scale: " + F(Time.timeScale) + (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused ? "  (paused)" : ""));
        if (AudioManager.Played.Count > 0) sb.AppendLine("sounds: " + string.Join(", ", AudioManager.Played));
        List<string> roots = new List<string>(), world = new List<string>();
        foreach (GameObject g in Object.FindObjectsOfType<GameObject>())
        {
            if (g.transform.parent == null) roots.Add(g.name);
        }
        foreach (MonoBehaviour m in Object.FindObjectsOfType<MonoBehaviour>())
        {
            bool thing = m is Item_Object || m is CL_Prop || (m is GameEntity && !(m is ENT_Player));
            string shown = thing ? m.name + Look(m) : null;
            if (thing && !world.Contains(shown)) world.Add(shown);
        }
        foreach (UT_EventZone z in Object.FindObjectsOfType<UT_EventZone>())
        {
            if (z.triggered > 0) sb.AppendLine("zone: " + z.name + " entered " + z.triggered + " time(s)");
        }
        DescribeMasses(sb);
        DescribeView(sb);
        DescribeClimb(sb);
        sb.AppendLine("scene: " + string.Join(", ", roots));
        sb.Append("in the world: " + (world.Count == 0 ? "nothing" : string.Join(", ", world)));
        return sb.ToString();
    }

    static string F(float v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

    // The player dies and the run ends (back to the menu).
    public static void EndRun()
    {
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.EndRun();
    }

    // Back to nothing: every object goes, the engine and the game forget their state.
    public static void Reset()
    {
        EngineLoop.Reset();
        Picker = null;
        StatManager.saveData = new SaveData();
        AudioManager.Played.Clear();
        FXManager.fxData = new FXManager.FXData();
    }
}
