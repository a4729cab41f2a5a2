using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

public class ClimbingAndLevelTests
{
    // Nerotmesis: handholds turn icy (blue, sliding); hanging on one (airborne, sliding), a slip lets go of it.
    [Fact]
    public void NerotmesisMakesHoldsIcyAndSlipsDropTheHold()
    {
        Harness.Fresh();
        UnityEngine.Random.InitState(1);
        string log = Harness.Run("pick evrovia_nerotmesis", "start", "wait 2", "hold W 0.8", "key E", "wait 1", "state");
        Assert.Contains("handholds: Handhold_A Normal (0.45, 0.75, 1) icy, Handhold_B Normal (0.45, 0.75, 1) icy", log);
        Assert.Contains("Player grabbed Handhold_B.", log);
        Assert.Contains("Nerotmesis: slipped off a handhold.", log);
        Assert.Contains("Player let go of Handhold_B (nerotmesis).", log);
    }

    // Mutated Genes: in the breakroom (it has an upgrade console) a random perk every 30 s, the previous one removed;
    // the run's end removes the last.
    [Fact]
    public void MutatedGenesSwapsPerksInTheBreakroom()
    {
        Harness.Fresh();
        UnityEngine.Random.InitState(2);
        string first = Harness.Run("pick evrovia_mutated_genes", "start", "level M1_Breakroom", "wait 31", "state");
        string second = Harness.Run("wait 30", "state");
        string rolled = @"rolled vanilla perk (\w+)\.", one = @"\nperks: (?!none)[^,\n]+\n";
        Assert.Matches(one, first);
        Assert.Matches(one, second);
        Assert.NotEqual(Regex.Match(first, rolled).Groups[1].Value, Regex.Match(second, rolled).Groups[1].Value);
        ENT_Player player = ENT_Player.GetPlayer();
        Harness.Run("end");
        Assert.Empty(player.perks);
    }

    // Unstable: handholds become yellow and breakable; held 6 s, one breaks, drops the player and disappears.
    [Fact]
    public void UnstableHoldsAreYellowAndBreak()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_unstable", "start", "hold W 0.8", "key E", "wait 7", "state");
        Assert.Contains("Player grabbed Handhold_B.", log);
        Assert.Contains("Player let go of Handhold_B (it broke).", log);
        Assert.Contains("handholds: Handhold_A Yellow (1, 0.85, 0.2) breakable 0/6s, Handhold_B Yellow (1, 0.85, 0.2) broken hidden", log);
    }

    // Theta: entering a new level destroys the one before.
    [Fact]
    public void ThetaDestroysThePreviousLevel()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_theta", "start", "wait 1.5", "level M1_Silos_Climb", "wait 1.5", "state");
        Assert.Contains("Theta: removing previous level 'M1_Intro_Entryway'.", log);
        Assert.Contains("level: M1_Silos_Climb  loaded: M1_Silos_Climb\n", log);
        Assert.DoesNotContain("M1_Intro_Entryway,", log.Substring(log.IndexOf("scene: ")));
    }

    // Have a Rest: walking on the ground drains grip; standing still it refills.
    [Fact]
    public void HaveRestDrainsGripWhileWalking()
    {
        Harness.Fresh();
        float walked = Grip(Harness.Run("pick evrovia_have_rest", "start", "hold W 3", "state"));
        Assert.InRange(walked, 7.5f, 9f);
        Assert.True(Grip(Harness.Run("wait 1", "state")) > walked);
    }

    static float Grip(string state)
    {
        return float.Parse(Regex.Match(state, @"grip ([\d.]+)/10  on the ground").Groups[1].Value, CultureInfo.InvariantCulture);
    }
}
