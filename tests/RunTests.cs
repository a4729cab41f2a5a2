using Xunit;

public class RunTests
{
    // Picking in the picker changes the active set; a title the picker doesn't know adds nothing.
    [Fact]
    public void PickingAndUnpickingChangeTheActiveSet()
    {
        Harness.Fresh();
        string log = Harness.Run("pick evrovia_take_five", "pick Old Bones", "key F9");
        Assert.Contains("Selection: ids = evrovia_take_five, evrovia_old_bones", log);
        Assert.Contains("Selected bindings: Old Bones, Take Five.", log);
        log = Harness.Run("unpick evrovia_take_five", "pick No Such Binding", "key F9");
        Assert.Contains("Selection: ids = evrovia_old_bones", log);
        Assert.Contains("no such binding in the picker: No Such Binding", log);
        Assert.Contains("Selected bindings: Old Bones.", log);
        log = Harness.Run("unpick Old Bones", "key F9");
        Assert.Contains("Selection: ids = (none)", log);
        Assert.Contains("Selected bindings: none.", log);
    }

    // A vanilla trinket the framework doesn't know counts by its title only when a binding has that title.
    [Fact]
    public void AVanillaTrinketIsNoBinding()
    {
        Harness.Fresh();
        Assert.Contains("Selection: ids = (none)", Harness.Run("pick Hunted"));
        Harness.Fresh();
    }

    // Start begins every component, end ends them, and a second run begins them again.
    [Fact]
    public void RunStartsEndsAndStartsAgain()
    {
        Harness.Fresh();
        string first = Harness.Run("pick evrovia_old_bones", "start", "wait 1");
        Assert.Matches(@"Run start: 1[1-9] component\(s\) begun; active: Old Bones\.", first);
        string end = Harness.Run("end");
        Assert.Matches(@"Run end: 1[1-9] component\(s\) ended\.", end);
        Assert.Equal(1f, UnityEngine.Time.timeScale);
        string second = Harness.Run("start", "wait 1");
        Assert.Matches(@"Run start: 1[1-9] component\(s\) begun; active: Old Bones\.", second);
        Assert.DoesNotContain("failed", first + end + second);
    }

    // The overlay shows the panel, the active bindings and the player's vitals; F7 hides and shows it.
    [Fact]
    public void HudShowsThePanelAndF7TogglesIt()
    {
        Harness.Fresh();
        string menu = Harness.Run("pick evrovia_old_bones", "wait 0.5", "screen");
        Assert.Contains("hell²  [F7]", menu);
        Assert.Contains("active: Old Bones", menu);
        Assert.Contains("Old Bones  [done]", menu);
        Assert.Contains("player: not spawned (menu)", menu);
        string run = Harness.Run("start", "wait 1.5", "screen");
        Assert.Contains("health 100/100", run);
        Assert.DoesNotContain("hell²  [F7]", Harness.Run("key F7", "screen"));
        Assert.Contains("hell²  [F7]", Harness.Run("key F7", "wait 0.5", "screen"));
    }
}
