using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

public class ItemTests
{
    private static int Count(string text, string word) { return Regex.Matches(text, word).Count; }

    private static string Line(string state, string start) { return Regex.Match(state, "(?m)^" + start + ".*$").Value; }

    // Starting items of the five item bindings, each exactly once: a copy added on top is taken back by the audits.
    [Fact]
    public void StartingItemsAreGrantedExactlyOnceAfterTheAudits()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_face_to_face", "pick evrovia_darkness", "pick evrovia_echo", "pick evrovia_trinity",
            "pick evrovia_candle_queen", "start", "wait 1");
        Item flashlight = CL_AssetManager.FindPrefab("Item_Flashlight").GetComponent<Item_Object>().itemData;
        ENT_Player.GetInventory().AddItemToInventoryCenter(flashlight);
        log += Harness.Run("wait 26", "state", "screen");
        string bag = Line(log, "bag:");
        Assert.Equal(5, Count(bag, "Injector"));
        Assert.Equal(1, Count(bag, "Flashlight"));
        Assert.Equal(1, Count(bag, "Hammer"));
        Assert.Contains("ItemGrant: audit removed 1 extra Item_Flashlight (kept 1).", log);
        Assert.Contains("items: Item_Injector 5/5, Item_Flashlight 1/1, Item_Hammer 1/1", log);
    }

    // Only Piton: a vanilla binding's beans are refused (a piton drops), the bag is purged once, a pickup and a spawn
    // become pitons.
    [Fact]
    public void OnlyPitonTurnsItemsIntoPitons()
    {
        Harness.Fresh();
        string log = Harness.Run("pick Pitons and Beans", "start", "level M1_Silos_Climb", "pick evrovia_only_piton", "wait 1.5",
            "use Food Bar", "spawn Item_Hammer", "wait 1.5", "state");
        Assert.Equal(1, Count(log, "New bindings: purged Beans"));
        Assert.Contains("Only Piton: replacing Food Bar with a piton.", log);
        Assert.Contains("Only Piton: replacing Item_Hammer(Clone) with a piton.", log);
        Assert.Contains("bag: Piton\n", log);
        Assert.DoesNotContain("Item_Hammer", Line(log, "in the world:"));
        string next = Harness.Run("end", "start", "wait 0.5", "state");
        Assert.Contains("bag: Piton\n", next);
        Assert.Contains("Item_Piton(Clone)", Line(next, "in the world:"));
    }

    // No Grubs: a grub's pickup is blocked and a spawned grub is removed.
    [Fact]
    public void NoGrubsBlocksAndRemovesGrubs()
    {
        Harness.Fresh();
        string log = Harness.Run("start", "level M1_Silos_Climb", "pick evrovia_no_grubs", "use Slug Grub", "spawn Item_SlugGrub", "state");
        Assert.Contains("No Grubs: blocked pickup of Slug Grub", log);
        Assert.Contains("No Grubs: removed Slug Grub", log);
        Assert.DoesNotContain("Item_SlugGrub(Clone)", log);
        Assert.Contains("bag: empty", log);
    }

    // Pacifism: a level's hammer and a spawned gun are removed.
    [Fact]
    public void PacifismRemovesWeapons()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_pacifism", "start", "level M3_Lambda_Labs", "spawn Item_Handgun", "state");
        Assert.Contains("Pacifism: removed Hammer", log);
        Assert.Contains("Pacifism: removed Handgun", log);
        string world = Line(log, "in the world:");
        Assert.DoesNotContain("Item_Hammer", world);
        Assert.DoesNotContain("Item_Handgun", world);
    }

    // I Can't Decide: beans of another kind than the piton are refused and dropped; a second tool is not picked up.
    [Fact]
    public void ICantDecideRefusesAndDrops()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_i_cant_decide", "pick Pitons and Beans", "pick evrovia_darkness", "start", "wait 2",
            "spawn Item_Hammer", "use Hammer", "state");
        Assert.Contains("I Cant Decide: dropped Beans at", log);
        Assert.Contains("I Cant Decide: inventory rule blocked Hammer", log);
        Assert.Contains("bag: Piton, Flashlight\n", log);
        Assert.Contains("Item_Beans(Clone), Item_Hammer(Clone)", Line(log, "in the world:"));
    }

    // Take Five: five vanilla bindings queued at the fresh start and activated once the player exists.
    [Fact]
    public void TakeFiveActivatesFiveVanillaBindings()
    {
        Harness.Fresh();
        UnityEngine.Random.InitState(3);
        string log = Harness.Run("pick evrovia_take_five", "start", "wait 0.2", "state");
        Match queued = Regex.Match(log, @"Take Five: queued 5 vanilla bindings \(no save data change\): (.+)\.");
        Assert.True(queued.Success);
        Assert.Contains("Take Five: activated fallback bindings: " + queued.Groups[1].Value + ".", log);
        Assert.Contains("Hunted", queued.Groups[1].Value);
        Assert.Contains("Pitons and Beans", queued.Groups[1].Value);
        Assert.Contains("perks: Hunted", log);
        Assert.Contains("bag: Piton, Beans", log);
    }

    // The save data alone (the binding saved for the gamemode, not picked this session) selects Take Five.
    [Fact]
    public void TakeFiveIsReadFromTheSaveData()
    {
        Harness.Fresh();
        StatManager.saveData.SetGamemodeTrinkets("Campaign", new List<string> { "evrovia_take_five" });
        try { Assert.Contains("Take Five: queued 5 vanilla bindings", Harness.Run("start")); }
        finally { StatManager.saveData.SetGamemodeTrinkets("Campaign", new List<string>()); }
    }
}
