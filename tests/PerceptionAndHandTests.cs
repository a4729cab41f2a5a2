using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

public class PerceptionAndHandTests
{
    // Echo: sounds of both sound players are 1.6 times as loud; denizens are unseen, but only in the run's first 600 s.
    [Fact]
    public void EchoMakesSoundsLouderAndEarlyDenizensUnseen()
    {
        Harness.Fresh();
        string early = Harness.Run("pick evrovia_echo", "start", "spawn Denizen_Roach", "spawn Item_Food_Bar", "wait 1.5",
            "use Food_Bar", "break crate", "state");
        Assert.Contains("Echo: 1 denizen(s) made invisible.", early);
        Assert.Matches(@"sounds: .*eat 1\.6, break 1\.6\r?\n", early);
        Assert.Contains("Denizen_Roach(Clone) (unseen)", early);
        string late = Harness.Run("end", "start", "wait 600", "spawn Denizen_Roach", "wait 1.5", "state");
        Assert.Contains("Denizen_Roach(Clone)", late);
        Assert.DoesNotContain("(unseen)", late);
    }

    // Gamma: the first shake starts 6-10 s after arming, lasts 2 s, and they repeat.
    [Fact]
    public void GammaShakesTheCameraForTwoSecondsAndRepeats()
    {
        Harness.Fresh();
        string armed = Harness.Run("pick evrovia_gamma", "start");
        float armedAt = UnityEngine.Time.time;
        Assert.Contains("Gamma: camera shake armed.", armed);
        Assert.DoesNotContain("camera: shake", Harness.Run("wait 5.9", "state"));
        Match first = Regex.Match(Harness.Run("wait 6.2", "state"), @"camera: shake [\d.]+  shakes 1  last from ([\d.]+)s to ([\d.]+)s");
        Assert.True(first.Success);
        float from = float.Parse(first.Groups[1].Value, CultureInfo.InvariantCulture), to = float.Parse(first.Groups[2].Value, CultureInfo.InvariantCulture);
        Assert.InRange(from - armedAt, 5.9f, 10.1f);
        Assert.InRange(to - from, 1.85f, 2.0f);
        Assert.Matches(@"camera: shake [\d.]+  shakes [23] ", Harness.Run("wait 12", "state"));
    }

    // Delusions: a spawned item wears another group member's model, a picked-up one turns into another member,
    // a held one is used as another member, and a level's pass re-skins the scene's group members.
    [Fact]
    public void DelusionsSwapsItemLooksWithinTheirGroups()
    {
        Harness.Fresh();
        string spawn = Harness.Run("pick evrovia_delusions", "start", "spawn Item_Beans", "spawn Item_Injector", "wait 0.5", "state");
        Assert.Contains("Item_Beans(Clone) (looks like Item_Milk), Item_Injector(Clone) (looks like Item_Food_Bar)", spawn);
        Assert.Single(Regex.Matches(spawn, "item visuals swapped for"));
        string pass = Harness.Run("level M1_Silos_Climb", "wait 0.5", "state");
        Assert.Contains("Delusions: 2 item(s) in 1 group(s) [g6:2], replaced 4 model part(s).", pass);
        Assert.Contains("Item_Injector(Clone) (looks like Item_Food_Bar), Prop_Box, Item_Piton, Item_Food_Bar (looks like Item_Injector)", pass);
        string pickup = Harness.Run("use Food_Bar", "state");
        Assert.Contains("Delusions: pickup 'food_bar' -> 'injector' (model + hand + icon + function).", pickup);
        Assert.Contains("bag: Injector", pickup);
        string held = Harness.Run("use Injector", "state");
        Assert.Contains("Delusions: held 'injector' -> 'food_bar'.", held);
        Assert.Matches(@"sounds: .*eat 1\r?\n", held);
        Assert.Contains("buffs: none", held);
        Assert.Contains("Delusions: pickup 'floppy_t1' -> 'floppy_t2' (visual only, floppy effect kept).",
            Harness.Run("spawn Item_Floppy_T1", "wait 0.5", "use Floppy_T1"));
    }

    // Myopia: the view blurs; holding F clears it and drains health (never below 1); 10 s arm a blink that
    // releasing F takes, using a charge.
    [Fact]
    public void MyopiaBlursFocusesAndBlinks()
    {
        Harness.Fresh();
        Assert.Contains("view: blurred, 240 of 1920 px sharp", Harness.Run("pick evrovia_myopia", "start", "wait 2", "state"));
        string focus = Harness.Run("hold F 3", "state");
        Assert.Matches(@"health 98\.[45]\d*/100", focus);
        Assert.Contains("view: blurred, 960 of 1920 px sharp", focus);
        ENT_Player.GetPlayer().health = 2f;
        string blink = Harness.Run("wait 3", "hold F 10.5", "state");
        Assert.Contains("Myopia: blink target armed (release F to teleport).", blink);
        Assert.Contains("Myopia: blinked on F release to (0.0, 1.7, 12.0), 1 charge(s) left.", blink);
        Assert.Contains("health 1/100", blink);
        Assert.Contains("at (0, 1.7, 12)", blink);
        Assert.Contains("eye:recharge 1, eye:warp 1", blink);
    }

    // One Hand: the choice screen pauses the run; 3 keeps the right hand, 60 s without a choice keep the left;
    // the other hand is disabled and a pouch goes.
    [Fact]
    public void OneHandPausesForTheChoiceAndKeepsOneHand()
    {
        Harness.Fresh();
        string choice = Harness.Run("pick evrovia_one_hand", "start", "wait 1", "state", "screen");
        Assert.Contains("time scale: 0  (paused)", choice);
        Assert.Contains("Press [1] to keep the LEFT hand, [3] to keep the RIGHT hand.", choice);
        string right = Harness.Run("key Alpha3", "state");
        Assert.Contains("hands: [disabled] [empty]\nbag: empty\npouches: []\n", right.Replace("\r", ""));
        Assert.Contains("time scale: 1", right);
        string timeout = Harness.Run("end", "start", "wait 59", "state", "wait 1.5", "state");
        Assert.Contains("One Hand: kept hand 0, removed hand 1 and one pouch.", timeout);
        Assert.Contains("hands: [empty] [disabled]", timeout.Substring(timeout.IndexOf("kept hand 0")));
        Assert.Contains("time scale: 0  (paused)", timeout.Substring(0, timeout.IndexOf("kept hand 0")));
    }
}
