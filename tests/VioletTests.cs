using UnityEngine;
using Xunit;

public class VioletTests
{
    // The violet orb circles the player: staring into it washes its omen over the screen, which fades once the
    // orb has passed; with Holly the orb takes her look and sings as it comes into view.
    [Fact]
    public void VioletOrbOmenRisesAndFadesAndHollySings()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_light_from_the_violet", "start", "wait 6", "screen", "state");
        Assert.Contains("texture (0,0,1920,1080) EvroviaVioletOmen a=", log);
        Assert.Contains("EvroviaVioletOrb", log);
        Assert.DoesNotContain("EvroviaVioletOmen", Harness.Run("wait 8", "screen"));
        log = Harness.Run("pick evrovia_holly", "start", "wait 6", "screen", "state");
        Assert.Contains("texture (0,0,1920,1080) EvroviaHollyOmen a=", log);
        Assert.Contains("holly_song 1", log);
    }

    // Darkness dims each level's lights as it spawns (the first before the player is there) and dims them
    // again when the game turns them up during the run.
    [Fact]
    public void DarknessDimsTheLevelsLights()
    {
        Harness.Fresh();
        Assert.Contains("light here: 0.75\n", Harness.Run("start", "state"));
        string log = Harness.Run("pick evrovia_darkness", "start", "state", "level M1_Silos_Climb", "state");
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(log, "light here: 0.19\n").Count);
        foreach (Light l in Object.FindObjectsOfType<Light>()) l.intensity = 1f;
        Assert.Contains("light here: 0.19\n", Harness.Run("wait 1.5", "state"));
    }

    // A jump with Backflip throws the player backwards; they land behind where they jumped.
    [Fact]
    public void BackflipThrowsThePlayerBackwards()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_backflip", "start", "key Space", "wait 1", "state");
        Assert.Contains("Backflip: flipping.", log);
        Assert.Matches(@"at \(0, 1, -[23](\.\d+)?\)", log);
    }

    // The wheel turns once, 3 s into the run, and its twist shows on the player.
    [Fact]
    public void WheelOfFortunateLandsOnATwist()
    {
        Harness.Fresh();
        Random.InitState(3);
        string log = Harness.Run("pick evrovia_wheel_of_fortunate", "start", "wait 4", "state");
        Assert.Contains("Wheel of Fortunate: the wheel lands on a blessing (faster for 120 s).", log);
        Assert.Contains("buffs: evrovia_wheel_of_fortunate[addSpeed+0.15 ", log);
    }

    // Supplies found in the world are spoiled and make the player sick; granted ones are not.
    [Fact]
    public void BadSupplySpoilsFoundSupplies()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_bad_supply", "pick evrovia_candle_queen", "start", "wait 0.5",
            "use Injector", "state");
        Assert.DoesNotContain("evrovia_bad_supply[", log);
        log = Harness.Run("spawn Item_Food_Bar", "use Food Bar", "state");
        Assert.Contains("Bad Supply: the Food Bar was spoiled; sick for 30 s.", log);
        Assert.Contains("evrovia_bad_supply[addSpeed-0.2 30", log);
    }
}
