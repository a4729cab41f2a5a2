using Xunit;

public class BuffTests
{
    // Old Bones, Time Flies, Fragile and The Day We Died put their run buffs on the player at the run's start,
    // and the game's effective values in `state` change against a run without them.
    [Fact]
    public void RunBuffsChangeTheEffectiveValues()
    {
        Harness.Fresh();
        string plain = Harness.Run("start", "wait 0.5", "state");
        Assert.Contains("with buffs: speed 6  jumpHeight 1.2  gravity 20  climb 2.5  damage taken x1\n", plain);
        Assert.Contains("time scale: 1\n", plain);
        Harness.Run("end", "pick evrovia_old_bones", "pick evrovia_timeflies", "pick evrovia_fragile", "pick evrovia_the_day_we_died");
        string log = Harness.Run("start", "wait 0.5", "state");
        Assert.Contains("Run buff: evrovia_old_bones (addSpeed, addGroundedSpeed, addJump, addClimb).", log);
        Assert.Contains("with buffs: speed 4.5  jumpHeight 0.96  gravity 30  climb 1.88  damage taken x1.5\n", log);
        Assert.Contains("time scale: 1.25\n", log);
        Assert.DoesNotContain("[Warning", log);
    }

    // Each meal raises the Mass's one food buff (it replaces, never stacks); a breakroom clears it.
    [Fact]
    public void TakeASliceSpeedsTheMassUntilABreakroom()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_take_a_slice", "start", "spawn Denizen_DeathFloor",
            "spawn Item_Food_Bar", "use Item_Food_Bar", "spawn Item_Beans", "use Item_Beans", "state");
        Assert.Contains("Take A Slice: food #2, massSpeedMult +0.02 on 1 mass entity(ies).", log);
        Assert.Contains("mass: Denizen_DeathFloor(Clone)  speed 0.51  buffs: evrovia_take_a_slice_food[massSpeedMult+0.02 ", log);
        log = Harness.Run("level M1_Breakroom", "wait 5.1", "state");
        Assert.Contains("Take A Slice: breakroom entered, mass speed reset on 1 form(s).", log);
        Assert.Contains("mass: Denizen_DeathFloor(Clone)  speed 0.5  buffs: none", log);
    }

    // A phage's bite infects; with Infected an injector clears the infection and keeps its own buff.
    [Fact]
    public void InfectedInjectorClearsTheInfection()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_infected", "start", "spawn Denizen_Phage", "wait 1.5", "state");
        Assert.Contains("buffs: poisoned[addSpeed-0.2 ", log);
        log = Harness.Run("spawn Item_Injector", "use Item_Injector", "state");
        Assert.Contains("Infected: injector cleared 8 infection buff id(s).", log);
        Assert.Contains("buffs: injector[addSpeed+0.25 20.0s]\n", log);
        Assert.DoesNotContain("[Warning", log);
    }

    // F9 logs the player's buffs, or says there is no player in the menu.
    [Fact]
    public void F9ListsThePlayersBuffs()
    {
        Harness.Fresh();
        Assert.Contains("Buffs: no player.", Harness.Run("key F9"));
        string log = Harness.Run("pick evrovia_fragile", "start", "key F9");
        Assert.Contains("Buffs: player holds 1.", log);
        Assert.Contains("Buff: evrovia_fragile [damageResist=-0.5].", log);
    }
}
