/*
 * Exercises CompanionSettings, which keeps saved setups per game client, and the window's resize
 * hit test. The setup tests go from naming and forgetting setups, through mending loaded data, to
 * a save and load round trip in a throwaway data folder.
 */
namespace ElvoVan.Tests;

public class SetupTests
{
    [Fact]
    public void SaveAsRenameAndForgetKeepTheirRules()
    {
        var settings = new CompanionSettings();
        var first = settings.EnsureInstallation();
        Assert.Equal(ClientKind.Ascension, first.Client);

        // Names are trimmed, and uniqueness is checked per client without regard to case, so first
        // cannot become laptop while second may change its own case.
        var second = settings.SaveAs(first, "  Laptop ");
        Assert.Equal("Laptop", second.Name);
        Assert.Equal("Choose a setup name of 1 to 60 characters.",
            Assert.Throws<InvalidOperationException>(() => settings.SaveAs(first, " ")).Message);
        Assert.Equal("That client already has a setup with this name.",
            Assert.Throws<InvalidOperationException>(() => settings.Rename(first, "laptop")).Message);
        settings.Rename(second, "LAPTOP");
        Assert.Equal("LAPTOP", second.Name);

        // A Retail setup may reuse the name because the rule is per client; Forget returns a
        // remaining setup, first and then retail, and refuses to remove the last one.
        var retail = settings.ForClient(ClientKind.Retail, @"C:\Retail");
        settings.Rename(retail, "Laptop");
        Assert.Same(first, settings.Forget(second));
        Assert.Same(retail, settings.Forget(first));
        Assert.Equal("Keep at least one saved setup.",
            Assert.Throws<InvalidOperationException>(() => settings.Forget(retail)).Message);
    }

    [Fact]
    public void EnsureInstallationMendsWhatItLoads()
    {
        var settings = new CompanionSettings
        {
            Client = ClientKind.Retail, GameRoot = "game", ActiveInstallationId = "b",
            Installations = [new() { Id = "a", Name = " " }, new() { Id = "a", Client = (ClientKind)9 }, new() { Id = "a" }]
        };
        // The loaded entries have a blank name, a client value outside the enum and a repeated id;
        // they mend to two with distinct ids, the first named Ascension, and since none has the
        // active id b, the first is returned.
        var active = settings.EnsureInstallation();
        Assert.Equal(2, settings.Installations.Count);
        Assert.Equal("Ascension", settings.Installations[0].Name);
        Assert.NotEqual(settings.Installations[0].Id, settings.Installations[1].Id);
        Assert.Same(settings.Installations[0], active);

        var empty = new CompanionSettings { Client = ClientKind.Retail, GameRoot = "game" }.EnsureInstallation();
        Assert.Equal((ClientKind.Retail, "game"), (empty.Client, empty.GameRoot));
    }

    [Fact]
    public void SaveAndLoadKeepTheSetupsAndTheToken()
    {
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        // Load and Save find their folder through XDG_DATA_HOME here, so the files land in the
        // temporary directory; the variable is cleared afterwards.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var settings = CompanionSettings.Load();
            settings.Remember(settings.SaveAs(settings.EnsureInstallation(), "Desk"));
            settings.AccessToken = "secret";
            settings.Save();
            // The token comes back through Load but does not appear as plain text in the settings
            // file.
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(home, "Syteto", "ElvoVan.json")));

            var loaded = CompanionSettings.Load();
            Assert.Equal("Desk", loaded.EnsureInstallation().Name);
            Assert.Equal("secret", loaded.AccessToken);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(home, true);
        }
    }

    [Theory]
    [InlineData(2, 2, 13)] [InlineData(50, 2, 12)] [InlineData(97, 2, 14)]
    [InlineData(2, 50, 10)] [InlineData(50, 50, 1)] [InlineData(97, 50, 11)]
    [InlineData(2, 97, 16)] [InlineData(50, 97, 15)] [InlineData(97, 97, 17)]
    public void ResizeHitTestFindsEdgesAndCorners(int x, int y, int expected)
    {
        // Results are Win32 hit-test codes: 13, 12 and 14 are top-left, top and top-right; 10 and
        // 11 are left and right; 16, 15 and 17 are bottom-left, bottom and bottom-right; 1 is the
        // client area. Both 2 and 97 lie within the 6-pixel border of a 100-pixel side.
        Assert.Equal(expected, SytetoWindow.ResizeHitTest(new Point(x, y), new Size(100, 100), 6, false));
        // With the last argument true, every point gives 1.
        Assert.Equal(1, SytetoWindow.ResizeHitTest(new Point(x, y), new Size(100, 100), 6, true));
    }
}
