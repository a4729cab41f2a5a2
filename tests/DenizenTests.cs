using UnityEngine;
using Xunit;

public class DenizenTests
{
    // Trinity: the Face and the Hunter wait below the intro, rise in the next level and bite; the Mass appears
    // ahead; the forms pause in the breakroom and resume outside it; the trough's Mass, 35 m off, comes to 20 m.
    [Fact]
    public void TrinityBringsTheMassTheFaceAndTheHunter()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_trinity", "start", "wait 15", "level M1_Silos_Climb", "wait 13", "state");
        Assert.Contains("MassForms: Face holding 15m below until the level is confirmed non-intro.", log);
        Assert.Contains("MassForms: Hunter holding 15m below until the level is confirmed non-intro.", log);
        Assert.Contains("MassForms: spawned Denizen_DeathFloor 18m ahead", log);
        Assert.Contains("MassForms: Face surfaced at y=41.1.", log);
        Assert.Contains("MassForms: Hunter surfaced at y=41.1.", log);
        Assert.Matches(@"player: health [1-9]?\d/100", log);
        log = Harness.Run("level M1_Breakroom", "wait 6", "level M2_Pipeworks_Trough", "wait 10");
        Assert.Contains("Face/Hunter: paused 2 form(s) (safeArea=True, level=M1_Breakroom).", log);
        Assert.Contains("Face/Hunter: resumed 2 form(s) (safeArea=False, level=M2_Pipeworks_Trough).", log);
        Assert.Contains("Mass DEN_DeathFloor pulled back to 20m (was 35m).", log);
    }

    // Face to Face: the Face comes alone, and the Mass is kept within 30 m.
    [Fact]
    public void FaceToFaceBringsTheFaceAlone()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_face_to_face", "start", "level M2_Pipeworks_Trough", "wait 16");
        Assert.Contains("MassForms: spawned Denizen_Face", log);
        Assert.Contains("Mass DEN_DeathFloor pulled back to 30m (was 35m).", log);
        Assert.DoesNotContain("Denizen_Hunter", log);
    }

    // Run Away: a denizen within 5 m of a Mass takes no damage; without the binding it does.
    [Fact]
    public void RunAwayShieldsDenizensNearTheMass()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_run_away", "start", "level M1_Silos_Climb", "wait 5",
            "spawn Denizen_DeathFloor", "spawn Item_Hammer", "wait 5", "use Item_Hammer");
        Assert.Contains("Run Away: Denizen_Roach is invincible inside the Mass aura.", log);
        Assert.Contains("Hammer hits Denizen_Roach: health 100 -> 100.", log);
        Assert.Contains("Hammer hits Denizen_Roach: health 100 -> 60.", Harness.Run("unpick evrovia_run_away", "use Item_Hammer"));
    }

    // Spooky Time, Hostility from Periphery and Infected each spawn around the player in the lambda level, where
    // denizens see the player from anywhere; F9 then logs the pools and the tracked spawns.
    [Fact]
    public void SpawnersFillTheLevelAndF9LogsThePools()
    {
        Harness.Fresh();
        Random.InitState(3);
        string log = Harness.Run("pick evrovia_spooky_time", "pick evrovia_hostility_from_periphery", "pick evrovia_infected",
            "start", "level M3_Lambda_Labs", "wait 12", "key F9");
        Assert.Contains("Hostility: LAMBDA denizens now see the player from anywhere.", log);
        Assert.Matches(@"free spawn 'Denizen_Mask' .*\(Spooky Time\)", log);
        Assert.Matches(@"free spawn 'Denizen_\w+' .*\(HFP\)", log);
        Assert.Matches(@"surface spawn 'Denizen_(Barnacle_Small|Barnacle_Harpoon|Phage|Adenocell)' .*\(Infected\)", log);
        Assert.Contains("Spawn pool infected (3): Denizen_Phage, Denizen_Barnacle_Small, Denizen_Barnacle_Harpoon.", log);
        Assert.Contains("Spawn pool remains (1): Denizen_Remains.", log);
        Assert.Contains("Spawn registry: 3 tracked spawn(s).", log);
        Assert.DoesNotContain("[Warning", log);
    }

    // Euclid Space shuffles the regions before the world is built (the run starts elsewhere); the next run without
    // it keeps the gamemode's order. Close Behind leaves remains at the start and as a level spawns.
    [Fact]
    public void EuclidSpaceShufflesRegionsAndCloseBehindLeavesRemains()
    {
        Harness.Fresh();
        Random.InitState(1);
        string log = Harness.Run("pick evrovia_euclid_space", "pick evrovia_close_behind", "start", "level M1_Breakroom", "state");
        Assert.Matches(@"Euclid Space: region order Region_(Lab|Pipeworks), ", log);
        Assert.DoesNotContain("level: M1_Intro_Entryway", log);
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(log, "Close Behind: Denizen_Remains lies 4m behind the player").Count);
        Harness.Fresh();
        log = Harness.Run("start", "state");
        Assert.DoesNotContain("Euclid Space", log);
        Assert.Contains("level: M1_Intro_Entryway", log);
    }

    // Jackpot: a broken crate sometimes releases Jack (a 5% draw, seeded to hit).
    [Fact]
    public void JackpotReleasesJackFromACrate()
    {
        Harness.Fresh();
        Harness.Run("pick evrovia_jackpot", "start");
        Random.InitState(14);
        string log = Harness.Run("break crate", "state");
        Assert.Contains("Jackpot: Jack appeared at Prop_Crate.", log);
        Assert.Contains("Entity_Jack(Clone)", log);
    }

    // Gold Rush: gold and platinum roaches are removed as they appear; a plain roach stays.
    [Fact]
    public void GoldRushRemovesPreciousRoaches()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_gold_rush", "start", "spawn Denizen_Roach_Gold", "spawn Denizen_Roach_Platinum",
            "spawn Denizen_Roach");
        Assert.Contains("Gold Rush: removed Denizen_Roach_Gold(Clone)", log);
        Assert.Contains("Gold Rush: removed Denizen_Roach_Platinum(Clone)", log);
        string state = Harness.Run("state");
        Assert.Contains("Denizen_Roach(Clone)", state);
        Assert.DoesNotContain("Roach_Gold", state);
        Assert.DoesNotContain("Roach_Platinum", state);
    }
}
