// Stand-in for the game (its Assembly-CSharp): trinkets, the trinket picker, the gamemode, the game manager and save data, plain.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A trinket or a binding (a run modifier); activating it hands its perks, items and pouches to the player.
public partial class Trinket : ScriptableObject
{
    public string title;
    public string description;
    public Sprite icon;
    public bool isBinding;
    public List<Perk> perksToGrant = new List<Perk>();
    public List<Item_Object> itemsToGrant = new List<Item_Object>();
    public int pouchesToGrant;

    public bool IsUnlocked() { return true; }

    public void Activate(float multiplier)
    {
        ENT_Player player = ENT_Player.GetPlayer();
        Inventory inventory = ENT_Player.GetInventory();
        if (player == null) return;
        foreach (Perk p in perksToGrant) player.AddPerk(p);
        for (int i = 0; inventory != null && i < itemsToGrant.Count; i++) inventory.AddItemToInventoryCenter(itemsToGrant[i].itemData);
        for (int i = 0; inventory != null && i < pouchesToGrant; i++) inventory.AddExtraPouch();
    }
}

public partial class UI_TrinketPicker : MonoBehaviour
{
    public M_Gamemode gamemode;
    public List<Trinket> trinkets = new List<Trinket>();
    public List<Trinket> selectedTrinkets = new List<Trinket>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectTrinket(Trinket trinket)
    {
        if (trinket == null || selectedTrinkets.Contains(trinket)) return;
        selectedTrinkets.Add(trinket);
        UpdateTrinketActivation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeselectTrinket(Trinket trinket)
    {
        if (!selectedTrinkets.Remove(trinket)) return;
        UpdateTrinketActivation();
    }

    // The selection is stored for the gamemode; a fresh run activates it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTrinketActivation()
    {
        if (gamemode != null) StatManager.saveData.SetGamemodeTrinkets(gamemode.gamemodeName, selectedTrinkets.ConvertAll(t => t.name));
    }

    // By asset name (id) or title, ignoring case.
    public Trinket Find(string idOrTitle)
    {
        return trinkets.Find(t => t != null && (string.Equals(t.name, idOrTitle, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t.title, idOrTitle, StringComparison.OrdinalIgnoreCase)));
    }
}

public partial class M_Gamemode : ScriptableObject
{
    [Serializable]
    public class TrinketSet
    {
        public List<Trinket> trinkets = new List<Trinket>();
        public List<Trinket> bindings = new List<Trinket>();
    }

    public string gamemodeName;
    public TrinketSet availableTrinkets = new TrinketSet();
    public List<M_Region> regions = new List<M_Region>();

    public string GetGamemodeName(bool forSave) { return gamemodeName; }

    // A run from the menu: the world is generated, the player spawns, the saved selection is activated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFreshGamemode()
    {
        CL_GameManager gm = CL_GameManager.gMan;
        gm.gamemode = this;
        WorldLoader.instance.regions = new List<M_Region>(regions);
        M_Level first = WorldLoader.instance.GenerateWorld();
        gm.SpawnPlayer(first == null ? Vector3.zero : first.SpawnPoint);
        List<string> chosen = StatManager.saveData.GetGamemodeTrinkets(gamemodeName);
        foreach (Trinket t in Resources.FindObjectsOfTypeAll<Trinket>())
        {
            if (chosen.Contains(t.name)) t.Activate(1f);
        }
    }
}

public partial class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public M_Gamemode gamemode;
    public GameObject pauseMenu;
    public bool isPaused;

    void Awake()
    {
        gMan = this;
        pauseMenu = new GameObject("PauseMenu");
        pauseMenu.transform.SetParent(transform, false);
        pauseMenu.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPause(bool pause)
    {
        isPaused = pause;
        Time.timeScale = pause ? 0f : 1f;
        if (pauseMenu != null) pauseMenu.SetActive(pause);
    }

    public void Pause() { SetPause(true); }

    public void UnPause() { SetPause(false); }

    void LateUpdate() { FXManager.FXRender(); }

    // The player: a body with an inventory, two hands and a camera.
    public ENT_Player SpawnPlayer(Vector3 position)
    {
        GameObject go = new GameObject("Player");
        go.tag = "Player";
        go.transform.position = position;
        go.AddComponent<CharacterController>();
        for (int i = 0; i < 2; i++)
        {
            GameObject h = new GameObject(i == 0 ? "Hand_Left" : "Hand_Right");
            h.transform.SetParent(go.transform, false);
            Hand hand = h.AddComponent<Hand>();
            hand.id = i;
            hand.handSprite = h.AddComponent<SpriteRenderer>();
        }
        GameObject cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 0.7f, 0f);
        cam.AddComponent<Camera>();
        cam.AddComponent<BaseCRTEffect>();
        cam.AddComponent<CL_CameraControl>();
        go.AddComponent<UT_AudioClipHandler>();
        go.AddComponent<Inventory>();
        return go.AddComponent<ENT_Player>();
    }

    // Back to the menu: the player, the loaded levels and whatever else lives in the run's world go.
    public void EndRun()
    {
        ENT_Player p = ENT_Player.GetPlayer();
        if (p != null) DestroyImmediate(p.gameObject);
        if (WorldLoader.instance != null) WorldLoader.instance.Clear();
        foreach (GameObject g in FindObjectsOfType<GameObject>())
        {
            if (g != null && g.transform.parent == null && (g.GetComponentInChildren<GameEntity>(true) != null
                || g.GetComponentInChildren<Item_Object>(true) != null || g.GetComponentInChildren<CL_Prop>(true) != null)) DestroyImmediate(g);
        }
        if (isPaused) SetPause(false);
    }
}

public partial class SaveData
{
    public Dictionary<string, List<string>> gamemodeTrinkets = new Dictionary<string, List<string>>();

    public List<string> GetGamemodeTrinkets(string gamemode)
    {
        List<string> list;
        if (!gamemodeTrinkets.TryGetValue(gamemode ?? "", out list)) gamemodeTrinkets[gamemode ?? ""] = list = new List<string>();
        return list;
    }

    public void SetGamemodeTrinkets(string gamemode, List<string> trinkets)
    {
        gamemodeTrinkets[gamemode ?? ""] = new List<string>(trinkets);
    }
}

public static partial class StatManager
{
    public static SaveData saveData = new SaveData();
}
