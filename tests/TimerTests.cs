using Xunit;

public class TimerTests
{
    // Candle Queen: a 2-minute countdown on the HUD, then 1 hp/s bleeding until an injector resets it.
    [Fact]
    public void CandleQueenBleedsAtZeroAndAnInjectorResetsIt()
    {
        Harness.Fresh();
        Assert.Contains("Candle Queen: 01:59", Harness.Run("pick evrovia_candle_queen", "start", "wait 1", "screen"));
        string log = Harness.Run("wait 120", "screen", "wait 2", "state");
        Assert.Contains("Candle Queen: the candle is out, bleeding 1 hp/s.", log);
        Assert.Contains("bleeding: -1 hp/s (until death or reset)", log);
        Assert.Matches(@"player: health 9[6-8][.\d]*/100", log);
        log = Harness.Run("spawn Item_Injector", "use Item_Injector", "wait 0.5", "screen");
        Assert.Contains("Candle Queen: injector used, countdown reset.", log);
        Assert.Contains("Candle Queen: 02:00", log);
        Assert.DoesNotContain("bleeding", log);
    }

    // The Day We Died: a 5-minute countdown from the first level; at zero the player dies and the run ends.
    [Fact]
    public void TheDayWeDiedKillsThePlayerAtZero()
    {
        Harness.Fresh();
        Assert.Contains("The Day We Died: 04:59", Harness.Run("pick evrovia_the_day_we_died", "start", "wait 1", "screen"));
        string log = Harness.Run("wait 301", "state", "end");
        Assert.Contains("The Day We Died: time is up.", log);
        Assert.Contains("Player died", log);
        Assert.Contains("Run end:", log);
        Assert.Contains("player: none", log);
    }

    // Experimental Music: the breakroom's radio is retuned to Delta-0019 and standing by it hurts.
    [Fact]
    public void ExperimentalMusicRetunesRadiosAndHurtsNearOne()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_experimental_music", "start", "level M1_Breakroom", "wait 5", "state", "end");
        Assert.Contains("radio:RadioStation_Delta0019", log);
        Assert.Matches(@"player: health 9\d[.\d]*/100", log);
    }

    // Fragile: entering the hot zone kills (level killer, schedulers); the Mother's, a heater's and a failure zone's scripted kills fire too.
    [Fact]
    public void FragileDiesInTheHotZoneAndOnScriptedDeaths()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_fragile", "start", "level M3_Hotzone", "wait 2.5", "state");
        Assert.Contains("Fragile: fatal level detected: M3_Hotzone.", log);
        Assert.Contains("Fragile: fatal level death scheduled in 3s.", log);
        Assert.Contains("Fragile: entered fatal level range M3_Hotzone.", log);
        Assert.Contains("Fragile: scripted death triggered (level).", log);
        Assert.Contains("Player died", log);
        Assert.Contains("player: none", log);
        log = Harness.Run("start", "spawn Denizen_Mother", "wait 2", "end");
        Assert.Contains("Fragile: scripted death triggered (mother).", log);
        Assert.Contains("Player died (fragile).", log);
        Assert.Contains("Fragile: scripted death triggered (hot zone).", Harness.Run("start", "level M3_Lambda_Labs", "hold W 2"));
        Assert.Contains("Fragile: scripted death triggered (zone Zone_Trough_Failure).", Harness.Run("start", "level M2_Pipeworks_Trough", "hold W 1.2"));
        // A death pending when its run ends is dropped: the next run, without Fragile, lives.
        log = Harness.Run("start", "level M3_Hotzone", "end", "unpick evrovia_fragile", "start", "wait 2");
        Assert.DoesNotContain("Player died", log);
    }
}
