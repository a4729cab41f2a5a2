// Stand-in for the game (its Assembly-CSharp): the asset database and a small catalogue built in code, plain.
using System.Collections.Generic;
using UnityEngine;

public partial class WKAssetDatabase : ScriptableObject
{
    public List<Trinket> trinketAssets = new List<Trinket>();
    public List<Perk> perkAssets = new List<Perk>();
    public List<Item_Object> itemPrefabs = new List<Item_Object>();
    public List<GameObject> levelAssets = new List<GameObject>();
    public List<GameObject> denizenPrefabs = new List<GameObject>();
    public List<GameObject> entityPrefabs = new List<GameObject>();
    public List<M_Region> regionAssets = new List<M_Region>();
}

// Prefabs sit under an inactive, hidden root (assets: they never run); copies of them do.
public static partial class CL_AssetManager
{
    static WKAssetDatabase _db;
    static GameObject _root;

    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        if (_root == null) Build();
        return _db;
    }

    // A catalogue prefab by name (exact, else the first containing it), ignoring case.
    public static GameObject FindPrefab(string name)
    {
        WKAssetDatabase db = GetFullCombinedAssetDatabase();
        List<GameObject> all = db.itemPrefabs.ConvertAll(i => i.gameObject);
        all.AddRange(db.denizenPrefabs);
        all.AddRange(db.entityPrefabs);
        string n = name.ToLowerInvariant();
        return all.Find(g => g.name.ToLowerInvariant() == n) ?? all.Find(g => g.name.ToLowerInvariant().Contains(n));
    }

    static void Build()
    {
        // The same database object is refilled, so callers that cached it stay current.
        if (ReferenceEquals(_db, null)) _db = ScriptableObject.CreateInstance<WKAssetDatabase>();
        _db.name = "WK_AssetDatabase";
        foreach (System.Collections.IList list in new System.Collections.IList[] { _db.trinketAssets, _db.perkAssets, _db.itemPrefabs,
            _db.levelAssets, _db.denizenPrefabs, _db.entityPrefabs, _db.regionAssets }) list.Clear();
        _root = new GameObject("~Catalogue");
        _root.hideFlags = HideFlags.HideAndDontSave;
        _root.SetActive(false);

        // Items: prefab name, item name, tag, what using it does.
        AddItem("Item_Piton", "Piton", "Tool", Hand<HandItem>("Piton"));
        AddItem("Item_Hammer", "Hammer", "Weapon", Hand<HandItem_Melee>("Hammer"));
        AddItem("Item_Handgun", "Handgun", "Weapon", Hand<HandItem>("Handgun"));
        AddItem("Item_Flashlight", "Flashlight", "Tool", Hand<HandItem>("Flashlight"));
        AddItem("Item_Food_Bar", "Food Bar", "Food", Food("Food_Bar", 20f));
        AddItem("Item_Beans", "Beans", "Food", Food("Beans", 10f));
        AddItem("Item_SlugGrub", "Slug Grub", "Food", Food("SlugGrub", 5f));
        HandItem_Buff injector = Hand<HandItem_Buff>("Injector");
        injector.buff = new BuffContainer("injector", new[] { "addSpeed" }, new[] { 0.25f }, 20f);
        AddItem("Item_Injector", "Injector", "Medical", injector);
        AddItem("Item_Roach", "Roach", "Currency", Hand<HandItem>("Roach"));
        AddMilkFloppiesAndBlinkEye();

        Perk grip = AddPerk("perk_grip", "Grip Strength");
        AddPerk("perk_lightweight", "Lightweight");
        Perk hunted = AddPerk("perk_hunted", "Hunted");
        AddTrinket("Trinket_Chalk", "Chalk", false).perksToGrant.Add(grip);
        AddTrinket("Trinket_Helmet", "Helmet", false).pouchesToGrant = 1;
        foreach (string title in new[] { "Hunted", "High Gravity", "Half Inventory", "Pitons and Beans", "No Shops", "No Perks",
            "Survival Mode", "Weakened Arms", "Roach Mode" })
        {
            Trinket b = AddTrinket("Binding_" + title.Replace(" ", ""), title, true);
            if (title == "Hunted") b.perksToGrant.Add(hunted);
            if (title == "Pitons and Beans") { b.itemsToGrant.Add(Item("Item_Piton")); b.itemsToGrant.Add(Item("Item_Beans")); }
        }

        AddDenizen<DEN_Roach>("Denizen_Roach");
        AddDenizen<DEN_Roach>("Denizen_Roach_Gold");
        AddDenizen<Denizen>("Denizen_Bloodbug");
        AddDenizen<Denizen>("Denizen_Gasbag");
        AddDenizen<Denizen>("Denizen_Phage").biteBuff = new BuffContainer("poisoned", new[] { "addSpeed" }, new[] { -0.2f }, 60f);
        AddDenizen<Denizen>("Denizen_Mask");
        AddDenizen<DEN_Crawler>("Denizen_Crawler");
        AddDenizen<DEN_DeathFloor>("Denizen_DeathFloor");
        AddDenizen<DEN_Face>("Denizen_Face");
        AddDenizen<DEN_Hunter>("Denizen_Hunter");
        AddDenizen<DEN_Mother>("Denizen_Mother");
        AddDenizen<DEN_Roach>("Denizen_Roach_Platinum");
        AddDenizen<DEN_Roach>("Denizen_Roach_Flying_Ruby");
        AddDenizen<Denizen>("Denizen_Vernal_Gasbag");
        AddDenizen<Denizen>("Denizen_Sprider");
        AddDenizen<Denizen>("Denizen_Adenocell");
        AddDenizen<Denizen>("Denizen_Barnacle_Small").moveSpeed = 0f; // barnacles stay where they grow
        AddDenizen<Denizen>("Denizen_Barnacle_Harpoon").moveSpeed = 0f;
        Denizen remains = AddDenizen<Denizen>("Denizen_Remains"); // a climber who did not make it: lies still
        remains.moveSpeed = 0f; remains.attackDamage = 0f;
        _db.entityPrefabs.Add(Body<GameEntity>("Entity_Jack").gameObject);

        // Levels, bottom to top; each region's subregions hold them.
        M_Subregion entry = Sub("Region_Silos", "Silos_Entry"), breakroom = Sub("Region_Silos", "Silos_Break");
        M_Subregion trough = Sub("Region_Pipeworks", "Pipeworks_Trough");
        M_Subregion lambda = Sub("Region_Lab", "Lab_Lambda"), hot = Sub("Region_Lab", "Lab_Hotzone");
        GameObject l = Level("M1_Intro_Entryway", true, entry);
        Prop(l, "Prop_Crate", 3f, 2f); Put(l, "Item_Flashlight", 1f, 2f);
        l = Level("M1_Silos_Climb", false, entry);
        Prop(l, "Prop_Box", 3f, 2f); Put(l, "Item_Piton", 1f, 2f); Put(l, "Item_Food_Bar", -1f, 2f); Put(l, "Item_SlugGrub", -2f, 3f);
        Put(l, "Denizen_Roach", 6f, 6f);
        l = Level("M1_Breakroom", true, breakroom);
        Prop(l, "Prop_Locker", 3f, 2f); Put(l, "Item_Injector", 1f, 2f);
        Radio(l, new Vector3(1.5f, 0.5f, 0f), "RadioStation_Silos_FM", "RadioStation_Delta0019");
        Child(l, "Upgrade_Console", new Vector3(-3f, 0f, 3f)).AddComponent<UT_PerkGiver>().perks.Add(grip);
        l = Level("M2_Pipeworks_Trough", false, trough);
        Prop(l, "Prop_Crate", 3f, 2f); Put(l, "Item_Beans", 1f, 2f); Put(l, "Denizen_DeathFloor", 0f, -35f); // the Mass down the trough
        // Ahead of the spawn point: a walk of about 1 s (hold W) reaches it.
        Child(l, "Zone_Trough_Failure", new Vector3(0f, 1f, 8f)).AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 4f);
        l.transform.Find("Zone_Trough_Failure").gameObject.AddComponent<UT_EventZone>();
        l = Level("M3_Lambda_Labs", false, lambda);
        Put(l, "Item_Hammer", 1f, 2f); Put(l, "Denizen_Bloodbug", 0f, 10f);
        Child(l, "Heater", new Vector3(0f, 0f, 14f)).AddComponent<UT_Heater>(); // in reach after about 1.5 s of walking
        Level("M3_Hotzone", false, hot);
    }

    static partial void AddMilkFloppiesAndBlinkEye();

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    static T Body<T>(string name) where T : Component
    {
        GameObject go = Child(_root, name, Vector3.zero);
        go.AddComponent<MeshRenderer>();
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name }; // its model
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        return go.AddComponent<T>();
    }

    static Sprite Icon(string name)
    {
        Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        tex.name = name;
        Sprite s = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        return s;
    }

    static T Hand<T>(string key) where T : HandItem { return Child(_root, "HandItem_" + key, Vector3.zero).AddComponent<T>(); }

    static HandItem_Food Food(string key, float heal)
    {
        HandItem_Food f = Hand<HandItem_Food>(key);
        f.healAmount = heal;
        return f;
    }

    static void AddItem(string prefab, string itemName, string tag, HandItem hand)
    {
        Item_Object o = Body<Item_Object>(prefab);
        o.itemData = new Item { itemName = itemName, prefabName = prefab, itemTag = tag, itemAsset = o, handItemAsset = hand,
            normalSprite = Icon("spr_" + prefab.Substring(5).ToLowerInvariant()) };
        o.itemData.itemTags.Add(tag);
        _db.itemPrefabs.Add(o);
    }

    static Item_Object Item(string prefab) { return _db.itemPrefabs.Find(i => i.name == prefab); }

    static Perk AddPerk(string id, string title)
    {
        Perk p = ScriptableObject.CreateInstance<Perk>();
        p.name = id; p.id = id; p.title = title;
        _db.perkAssets.Add(p);
        return p;
    }

    static Trinket AddTrinket(string name, string title, bool binding)
    {
        Trinket t = ScriptableObject.CreateInstance<Trinket>();
        t.name = name; t.title = title; t.isBinding = binding; t.icon = Icon("icon_" + name.ToLowerInvariant());
        t.description = (binding ? "A vanilla binding: " : "A vanilla trinket: ") + title + ".";
        _db.trinketAssets.Add(t);
        return t;
    }

    static T AddDenizen<T>(string name) where T : Denizen { T d = Body<T>(name); _db.denizenPrefabs.Add(d.gameObject); return d; }

    static M_Subregion Sub(string region, string name)
    {
        M_Region r = _db.regionAssets.Find(x => x.name == region);
        if (r == null)
        {
            r = ScriptableObject.CreateInstance<M_Region>();
            r.name = region; r.regionName = region.Substring(7);
            _db.regionAssets.Add(r);
        }
        M_Subregion s = ScriptableObject.CreateInstance<M_Subregion>();
        s.name = name; s.subregionName = name; s.region = r;
        r.subregions.Add(s);
        return s;
    }

    // A level: a floor, two handholds and what is put in it.
    static GameObject Level(string name, bool safe, M_Subregion sub)
    {
        GameObject go = Child(_root, name, Vector3.zero);
        M_Level level = go.AddComponent<M_Level>();
        level.levelName = name; level.safeArea = safe; level.subRegion = sub; level.region = sub.region;
        BoxCollider floor = Child(go, "Floor", Vector3.zero).AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(40f, 1f, 40f);
        for (int i = 0; i < 2; i++) Child(go, "Wall", new Vector3(i * 16f - 8f, 19f, 0f)).AddComponent<BoxCollider>().size = new Vector3(1f, 38f, 16f);
        Child(go, "Lamp", new Vector3(0f, 4f, 0f)).AddComponent<Light>().range = 12f;
        for (int i = 0; i < 2; i++)
        {
            GameObject h = Child(go, "Handhold_" + (char)('A' + i), new Vector3(i * 4f - 2f, 3f + i * 2f, 5f));
            h.AddComponent<MeshRenderer>().sharedMaterial = FXManager.GetSharedHandholdMaterial(null, CL_Handhold.ColorType.Normal);
            h.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            h.AddComponent<CL_Handhold>();
        }
        sub.levelReferences.Add(go);
        _db.levelAssets.Add(go);
        return go;
    }

    static void Prop(GameObject level, string name, float x, float z)
    {
        GameObject go = Child(level, name, new Vector3(x, 0.5f, z));
        go.AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>();
        go.AddComponent<CL_Prop>();
    }

    // A copy of a catalogue prefab placed in a level.
    static void Put(GameObject level, string prefab, float x, float z)
    {
        GameObject copy = UnityEngine.Object.Instantiate(FindPrefab(prefab), level.transform);
        copy.name = prefab;
        copy.transform.localPosition = new Vector3(x, 0.2f, z);
    }
}
