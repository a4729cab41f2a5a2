// Stand-in for the game (its Assembly-CSharp): regions, levels, the world loader, handholds, props and zones, plain.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class M_Region : ScriptableObject
{
    public string regionName;
    public List<M_Subregion> subregions = new List<M_Subregion>();
}

// A run of levels inside a region.
public partial class M_Subregion : ScriptableObject
{
    public string subregionName;
    public M_Region region;
    public List<GameObject> levelReferences = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetGenerationLevels() { return new List<GameObject>(levelReferences); }

    // Spawns this subregion's levels that are not loaded yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceSpawn()
    {
        foreach (GameObject level in levelReferences) WorldLoader.instance.SpawnLevel(level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterSubregion() { WorldLoader.instance.currentSubregion = this; }
}

public partial class M_Level : MonoBehaviour
{
    public string levelName;
    public bool safeArea;
    public Bounds levelBounds;
    public M_Subregion subRegion;
    public M_Region region;

    public Vector3 SpawnPoint { get { return transform.position + Vector3.up; } }

    // A spawned level takes its bounds and sets up its handholds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn()
    {
        levelBounds = new Bounds(transform.position + Vector3.up * 10f, new Vector3(40f, 30f, 40f));
        foreach (CL_Handhold h in GetComponentsInChildren<CL_Handhold>()) h.Initialize();
    }
}

// Builds the run's level order from the regions and loads levels as the player reaches them.
public partial class WorldLoader : MonoBehaviour
{
    public const float LevelSpacing = 40f;
    public static WorldLoader instance;
    public bool inNewLevel;
    public List<M_Region> regions = new List<M_Region>();
    public List<GameObject> runLevels = new List<GameObject>();
    public List<M_Level> levels = new List<M_Level>();
    public M_Subregion currentSubregion;
    M_Level _current;

    void Awake() { instance = this; }

    // A destroyed level is forgotten.
    void Update() { inNewLevel = false; levels.RemoveAll(l => l == null); }

    public M_Level GetCurrentLevel() { return _current; }

    public static M_Level GetClosestLevelToPosition(Vector3 position)
    {
        M_Level best = null;
        float bestDistance = float.MaxValue;
        if (instance == null) return null;
        foreach (M_Level l in instance.levels)
        {
            if (l == null) continue;
            float d = Vector3.Distance(l.levelBounds.ClosestPoint(position), position);
            if (d < bestDistance) { bestDistance = d; best = l; }
        }
        return best;
    }

    public void Clear()
    {
        foreach (M_Level l in levels) if (l != null) DestroyImmediate(l.gameObject);
        levels.Clear();
        runLevels.Clear();
        _current = null;
        currentSubregion = null;
    }

    // The run's order comes from each subregion; the first level loads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public M_Level GenerateWorld()
    {
        Clear();
        foreach (M_Region r in regions) foreach (M_Subregion s in r.subregions) runLevels.AddRange(s.GetGenerationLevels());
        if (runLevels.Count == 0) return null;
        return Enter(SpawnLevel(runLevels[0]));
    }

    public M_Level SpawnLevel(GameObject prefab)
    {
        M_Level loaded = levels.Find(l => l != null && l.name == prefab.name);
        if (loaded != null) return loaded;
        int slot = runLevels.IndexOf(prefab);
        if (slot < 0) slot = runLevels.Count + levels.Count;
        GameObject go = Instantiate(prefab, new Vector3(0f, slot * LevelSpacing, 0f), Quaternion.identity);
        go.name = prefab.name;
        M_Level level = go.GetComponent<M_Level>();
        levels.Add(level);
        inNewLevel = true;
        level.OnSpawn();
        return level;
    }

    // The player enters a level; one not loaded yet is force-spawned with its subregion.
    public M_Level EnterLevel(string name)
    {
        GameObject prefab = Find(runLevels, name) ?? Find(CL_AssetManager.GetFullCombinedAssetDatabase().levelAssets, name);
        if (prefab == null) return null;
        M_Level level = levels.Find(l => l != null && l.name == prefab.name);
        if (level == null)
        {
            M_Subregion sub = prefab.GetComponent<M_Level>().subRegion;
            if (sub != null) sub.ForceSpawn();
            level = SpawnLevel(prefab);
        }
        return Enter(level);
    }

    M_Level Enter(M_Level level)
    {
        _current = level;
        inNewLevel = true;
        if (level.subRegion != null && level.subRegion != currentSubregion) level.subRegion.EnterSubregion();
        ENT_Player player = ENT_Player.GetPlayer();
        if (player != null) player.Teleport(level.SpawnPoint);
        return level;
    }

    static GameObject Find(List<GameObject> list, string name)
    {
        string n = name.ToLowerInvariant();
        return list.Find(g => g.name.ToLowerInvariant() == n) ?? list.Find(g => g.name.ToLowerInvariant().Contains(n));
    }
}

public partial class CL_Handhold : MonoBehaviour
{
    public enum ColorType { Normal, Yellow, Blue }
    public ColorType handholdColorType;
    public bool secure = true;
    public float dragMult = 1f;
    public float strainRate = 1f;
    public float velocityMult = 1f;
    public Renderer handholdRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { handholdRenderer = GetComponentInChildren<Renderer>(); }
}

// Crates, boxes, lockers: breaking one removes it.
public partial class CL_Prop : MonoBehaviour
{
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill()
    {
        if (broken) return;
        broken = true;
        AudioManager.PlaySound("break", transform.position, 1f, 1f, 1f, 1f, 30f, null, false);
        Destroy(gameObject);
    }
}

// Burns a player within its radius.
public partial class UT_Heater : MonoBehaviour
{
    public float radius = 6f;
    public float damagePerSecond = 2f;
    public ENT_Player player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        ENT_Player p = ENT_Player.GetPlayer();
        player = p != null && !p.dead && Vector3.Distance(p.transform.position, transform.position) <= radius ? p : null;
        if (player != null) player.Damage(damagePerSecond * Time.deltaTime, "heat");
    }
}

// A box zone that fires when the player walks into it.
public partial class UT_EventZone : MonoBehaviour
{
    public int triggered;
    bool _inside;

    void FixedUpdate()
    {
        ENT_Player p = ENT_Player.GetPlayer();
        BoxCollider zone = GetComponent<BoxCollider>();
        bool inside = p != null && zone != null && zone.bounds.Contains(p.transform.position);
        if (inside && !_inside) OnTriggerEnter(p.GetComponent<Collider>());
        _inside = inside;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerEnter(Collider other)
    {
        if (other != null && other.GetComponent<ENT_Player>() != null) triggered++;
    }
}

// The breakroom's upgrade console.
public partial class UT_PerkGiver : MonoBehaviour
{
    public List<Perk> perks = new List<Perk>();
}
