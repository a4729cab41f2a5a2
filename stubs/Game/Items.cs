// Stand-in for the game (its Assembly-CSharp): items, world items, hand items and the inventory, plain.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// An item's data; it moves between the world (Item_Object), the bag, the pouches and the hands.
[Serializable]
public partial class Item
{
    static int _guids;

    public string itemName;
    public string prefabName;
    public string itemTag;
    public List<string> itemTags = new List<string>();
    public string itemGUID;
    public bool pocketable = true;
    public Sprite normalSprite;
    public Item_Object itemAsset;
    public HandItem handItemAsset;
    public Vector3 bagPosition;
    public List<string> data = new List<string>(); // "type:value" strings

    public Item Clone()
    {
        Item c = (Item)MemberwiseClone();
        c.itemTags = new List<string>(itemTags);
        c.data = new List<string>(data);
        c.itemGUID = null;
        return c;
    }

    public bool HasTag(string tag) { return itemTag == tag || itemTags.Contains(tag); }

    public string GetFirstDataStringByType(string type, bool create)
    {
        foreach (string d in data)
        {
            if (d.StartsWith(type + ":")) return d.Substring(type.Length + 1);
        }
        if (!create) return null;
        data.Add(type + ":");
        return string.Empty;
    }

    public void SetFirstDataStringsofType(string type, string value)
    {
        int i = data.FindIndex(d => d.StartsWith(type + ":"));
        if (i < 0) data.Add(type + ":" + value); else data[i] = type + ":" + value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        if (string.IsNullOrEmpty(itemGUID)) itemGUID = "item" + (++_guids);
    }

    // Taking the item in a hand builds its hand item from handItemAsset.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeInHand(Hand hand)
    {
        hand.currentItem = this;
        if (handItemAsset == null) { hand.SetSprite(normalSprite); return; }
        HandItem h = UnityEngine.Object.Instantiate(handItemAsset, hand.transform);
        hand.handItem = h;
        h.Initialize(this, hand);
    }

    // A world copy of the item, from its world prefab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item_Object CreateDropObject()
    {
        if (itemAsset == null) return null;
        Item_Object o = UnityEngine.Object.Instantiate(itemAsset);
        o.itemData = this;
        o.OnDrop();
        return o;
    }

    public Item_Object GetDropObject(bool activate)
    {
        Item_Object o = CreateDropObject();
        if (o != null && !activate) o.gameObject.SetActive(false);
        return o;
    }

    public string Name { get { return string.IsNullOrEmpty(itemName) ? prefabName : itemName; } }
}

public partial class Item_Object : MonoBehaviour
{
    public Item itemData;

    // A copy in the world has its own data, not the prefab's.
    void Awake() { if (itemData != null) itemData = itemData.Clone(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { if (itemData != null) itemData.Initialize(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickup()
    {
        Inventory inventory = ENT_Player.GetInventory();
        if (inventory == null || itemData == null) return;
        inventory.AddItemToInventoryCenter(itemData);
        OnPlaceInInventory();
    }

    // In the inventory the item is data only; the world object goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaceInInventory() { Destroy(gameObject); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaceInWorld() { gameObject.SetActive(true); }

    // Dropped items land in front of the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDrop()
    {
        ENT_Player p = ENT_Player.GetPlayer();
        if (p != null) transform.position = p.transform.position + p.transform.forward * 0.8f;
        OnPlaceInWorld();
    }
}

// The item as held: Use() is what the item does.
public partial class HandItem : MonoBehaviour
{
    public Item item;
    public Hand hand;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Item item, Hand hand)
    {
        this.item = item;
        this.hand = hand;
        if (hand != null) hand.SetSprite(item == null ? null : item.normalSprite);
    }

    public virtual void Use() { }

    protected ENT_Player Player { get { return ENT_Player.GetPlayer(); } }

    protected void Consume(string sound)
    {
        UT_AudioClipHandler audio = Player == null ? null : Player.GetComponent<UT_AudioClipHandler>();
        if (audio != null) audio.PlaySound(sound, 1f);
        Inventory inventory = ENT_Player.GetInventory();
        if (inventory != null) inventory.ClearItemFromHand(item);
    }
}

// Injectors and the like: puts their buff on the player and is used up.
public partial class HandItem_Buff : HandItem
{
    public BuffContainer buff;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Use()
    {
        if (Player == null || buff == null) return;
        Player.AddBuff(buff.Copy());
        Consume("inject");
    }
}

// Food heals and is eaten.
public partial class HandItem_Food : HandItem
{
    public float healAmount = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Use()
    {
        if (Player == null) return;
        Player.health = Mathf.Min(Player.maxHealth, Player.health + healAmount);
        Consume("eat");
    }
}

public partial class Inventory : MonoBehaviour
{
    [Serializable]
    public class Pouch
    {
        public List<Item> pouchItems = new List<Item>();
        public int capacity = 1;
        public Transform pouchVisual;
    }

    public static Inventory instance;
    public List<Item> bagItems = new List<Item>();
    public Hand[] itemHands = new Hand[0];
    public List<Pouch> pouches = new List<Pouch>();
    public List<Pouch> extraPouches = new List<Pouch>();

    void Awake()
    {
        instance = this;
        itemHands = GetComponentsInChildren<Hand>(true);
        pouches.Add(new Pouch());
        pouches.Add(new Pouch());
        UpdatePouches(false);
    }

    void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    void AddToBag(Vector3 position, Item item)
    {
        if (item == null) return;
        // A prefab's own data is never put in the bag; a copy is.
        if (item.itemAsset != null && ReferenceEquals(item.itemAsset.itemData, item)) item = item.Clone();
        item.bagPosition = position;
        item.Initialize();
        bagItems.Add(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemToInventoryScreen(Vector3 position, Item item) { AddToBag(position, item); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemToInventoryCenter(Item item) { AddToBag(Vector3.zero, item); }

    public void ClearItemFromInventory(Item item)
    {
        if (bagItems.Remove(item)) return;
        foreach (Pouch p in pouches) if (p.pouchItems.Remove(item)) return;
    }

    public void ClearItemFromHand(Item item)
    {
        foreach (Hand h in itemHands)
        {
            if (h == null || h.currentItem != item) continue;
            h.currentItem = null;
            if (h.handItem != null) Destroy(h.handItem.gameObject);
            h.handItem = null;
            h.SetSprite(null);
        }
    }

    // Takes an item from the bag or a pouch into a hand; what the hand held goes to the bag.
    public bool PlaceItemInHand(Item item, int handID)
    {
        if (item == null || handID < 0 || handID >= itemHands.Length) return false;
        Hand hand = itemHands[handID];
        if (hand.currentItem == item) return true;
        if (hand.currentItem != null) MoveItemFromHandToInventoryScreen(Vector3.zero, handID);
        ClearItemFromInventory(item);
        item.InitializeInHand(hand);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwapHands()
    {
        if (itemHands.Length < 2) return;
        Hand a = itemHands[0], b = itemHands[1];
        Item item = a.currentItem; a.currentItem = b.currentItem; b.currentItem = item;
        HandItem held = a.handItem; a.handItem = b.handItem; b.handItem = held;
        foreach (Hand h in itemHands)
        {
            if (h.handItem != null) { h.handItem.transform.SetParent(h.transform, false); h.handItem.hand = h; }
            h.SetSprite(h.currentItem == null ? null : h.currentItem.normalSprite);
        }
    }

    // The held item goes into a free pouch, else the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPocketItemInHand(int handID)
    {
        if (handID < 0 || handID >= itemHands.Length) return false;
        Item item = itemHands[handID].currentItem;
        if (item == null || !item.pocketable) return false;
        ClearItemFromHand(item);
        Pouch free = pouches.Find(p => p.pouchItems.Count < p.capacity);
        if (free != null) free.pouchItems.Add(item); else bagItems.Add(item);
        return true;
    }

    public void MoveItemFromHandToInventoryScreen(Vector3 position, int handID)
    {
        Item item = handID >= 0 && handID < itemHands.Length ? itemHands[handID].currentItem : null;
        if (item == null) return;
        ClearItemFromHand(item);
        AddToBag(position, item);
    }

    public void AddExtraPouch()
    {
        Pouch p = new Pouch();
        pouches.Add(p);
        extraPouches.Add(p);
        UpdatePouches(false);
    }

    // The last extra pouch goes; its items fall into the bag.
    public void RemoveExtraPouch()
    {
        if (extraPouches.Count == 0) return;
        Pouch p = extraPouches[extraPouches.Count - 1];
        extraPouches.Remove(p);
        pouches.Remove(p);
        bagItems.AddRange(p.pouchItems);
        UpdatePouches(false);
    }

    public Item Find(string name)
    {
        foreach (Hand h in itemHands) if (h != null && Matches(h.currentItem, name)) return h.currentItem;
        foreach (Item i in bagItems) if (Matches(i, name)) return i;
        foreach (Pouch p in pouches) foreach (Item i in p.pouchItems) if (Matches(i, name)) return i;
        return null;
    }

    internal static bool Matches(Item item, string name)
    {
        if (item == null || string.IsNullOrEmpty(name)) return false;
        string n = name.ToLowerInvariant();
        return (item.itemName ?? "").ToLowerInvariant().Contains(n) || (item.prefabName ?? "").ToLowerInvariant().Contains(n);
    }

    public string Describe()
    {
        StringBuilder sb = new StringBuilder("hands:");
        foreach (Hand h in itemHands) sb.Append(" [").Append(h == null ? "empty" : !h.gameObject.activeSelf ? "disabled" : h.currentItem == null ? "empty" : h.currentItem.Name + h.Look()).Append(']');
        sb.Append("\nbag: ").Append(bagItems.Count == 0 ? "empty" : string.Join(", ", bagItems.ConvertAll(i => i.Name)));
        sb.Append("\npouches:");
        foreach (Pouch p in pouches) sb.Append(" [").Append(string.Join(", ", p.pouchItems.ConvertAll(i => i.Name))).Append(']');
        return sb.ToString();
    }
}
