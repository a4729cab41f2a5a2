using Xunit;

public class StartTests
{
    // The plug-in starts: every binding registered with its icon, every patch applied, every component added,
    // and the picker offers all 39 bindings.
    [Fact]
    public void PluginStartsAndThePickerOffersEveryBinding()
    {
        string log = Harness.LoadLog;
        Assert.Contains("registered 39/39 bindings, missing icons: 0.", log);
        Assert.Matches(@"Components added: (\d+)/\1\.", log);
        Assert.Contains("Spec audit: 39/39 bindings mapped", log);
        Assert.DoesNotContain("not found", log);
        Assert.DoesNotContain("[Warning", log);
        string list = Harness.Run("list");
        Assert.Equal(39, System.Text.RegularExpressions.Regex.Matches(list, @"\(evrovia_\w+\)").Count);
        Assert.Contains("binding: I Can't Decide (evrovia_i_cant_decide)", list);
    }
}
