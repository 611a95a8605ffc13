/*
 * Checks start-up of the hosted game, and of the example mod run as a separate process, by
 * searching their log output. The searches cover the loading banner, each mod's name, the modded
 * content that was found, and the absence of errors or failed patch spots.
 */
using System.Diagnostics;
using CWAPI.Saves;
using Xunit;

namespace CWAPI.Tests;

public class StartTests : HostedTest
{
    [Fact]
    public void StartLoadsEveryModAndRegistersWhatTheyAdd()
    {
        // The hosted start loads three mods: the API, the example mod and the test mod.
        Assert.Contains("Currently Loading 3 Mods:\n", StartLog);
        Assert.All(["Cursed Words API", "Example Mod", "Test Mod"], name => Assert.Contains($"] {name}\n", StartLog));
        Assert.DoesNotContain("[Error  :Cursed Words API]", StartLog);
        Assert.DoesNotContain("Couldn't Find Patch Spot", StartLog);
        Assert.Contains("Modded Items Found: Example Item", StartLog);
        Assert.Contains("Modded Tiles Found: Example Tile", StartLog);
        Assert.Contains("Modded Characters Found: Example Character", StartLog);
        Assert.Contains("Modded Challenges Found: Example Challenge", StartLog);
        // Start-up must leave a modded save file for each of slots 1 to 3.
        Assert.All([1, 2, 3], slot => Assert.True(File.Exists(ModdedSaveManager.GetSaveFilePath(slot))));
    }

    [Fact]
    public void ExamplePlaysItsSessionThroughTheGame()
    {
        // Runs the example mod's assembly through dotnet with stdout redirected. Reading all
        // output before WaitForExit keeps a full pipe buffer from stalling the child.
        var example = Process.Start(new ProcessStartInfo("dotnet", [typeof(ExampleMod.ExamplePlugin).Assembly.Location]) { RedirectStandardOutput = true });
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        Assert.Equal(0, example.ExitCode);
        Assert.DoesNotContain("Exception", output);
        Assert.DoesNotContain("Couldn't Find Patch Spot", output);
        // Only the API and the example mod load here. The final save lines show the example item
        // and challenge unlocked and the character still locked.
        Assert.All([
            "Currently Loading 2 Mods:\n", "] Cursed Words API\n", "] Example Mod\n",
            "Modded Items Found: Example Item", "Modded Tiles Found: Example Tile",
            "Modded Characters Found: Example Character", "Modded Challenges Found: Example Challenge",
            "Pin Character: Example Character", "Console toggled: True", "Gave Item: Example Item",
            "slot_1_modded.txt, slot_2_modded.txt, slot_3_modded.txt", "[ITEM | True] Example Item\n[CHAR | False] Example Character\n[CHAL | True] Example Challenge\n"
        ], expected => Assert.Contains(expected, output));
        Assert.DoesNotContain("No such item", output);
    }
}
