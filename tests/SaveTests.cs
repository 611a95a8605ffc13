/*
 * Checks that per-slot modded save files and the item, character and challenge registries stay in
 * step. Saving writes the registry flags out as tagged lines, loading reads them back, and
 * resetting locks a single slot. The main menu's resume button reacts when the saved plugin list
 * differs. Each test loads a slot through the shared hosted helpers, then compares the modded file
 * text or the flags that Registries collects.
 */
using CWAPI.Saves;
using CWAPI.Utilities;
using ExampleMod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CWAPI.Tests;

public class SaveTests : HostedTest
{
    /// <summary>
    /// Reads the whole modded file for a slot as one string, so tests can compare it character for
    /// character with the expected save text.
    /// </summary>
    private static string ModdedFile(int slot) => File.ReadAllText(ModdedSaveManager.GetSaveFilePath(slot));

    /// <summary>
    /// Merges every modded item, character and challenge into one name-to-flag map. Items and
    /// characters contribute their unlock state and challenges their completion; ToDictionary
    /// throws if two entries share a name.
    /// </summary>
    private static Dictionary<string, bool> Registries() => ItemUtils.ModdedItems.ToDictionary(item => item.Name, item => item.IsUnlocked)
        .Concat(CharacterUtils.ModdedCharacters.ToDictionary(character => character.GetName(), character => character.IsUnlocked))
        .Concat(ChallengeUtils.ModdedChallenges.ToDictionary(challenge => challenge.ChallengeName, challenge => challenge.IsCompleted)).ToDictionary();

    [Fact]
    public void SavingASlotWritesItsModdedFileFromTheRegistries()
    {
        // A plugin header followed by one tagged line per entry, with mixed flags; the expected
        // text ends with a newline after the last entry.
        const string mixed = Plugins + """
            [ITEM | False] Example Item
            [ITEM | False] Test Item
            [ITEM | True] Broken Item
            [ITEM | False] Undecodable Item
            [CHAR | False] Example Character
            [CHAR | True] Secret Character
            [CHAL | True] Example Challenge
            [CHAL | False] Test Challenge

            """;
        LoadModdedSave(2, mixed);
        // The file for slot 2 is deleted, yet saving slot 0 is expected to recreate it exactly, so
        // the modded file follows the slot last loaded.
        File.Delete(ModdedSaveManager.GetSaveFilePath(2));
        SaveManager.SaveFileToFile(0);
        Assert.Equal(mixed, ModdedFile(2));
        // Flipping one challenge and saving must change only that entry's line, which is the last
        // in the file.
        ChallengeUtils.ModdedChallenges.OfType<TestChallenge>().Single().IsCompleted = true;
        SaveManager.SaveFileToFile(2);
        Assert.EndsWith("[CHAL | True] Test Challenge\n", ModdedFile(2));
    }

    [Fact]
    public void LoadingASlotReadsItsModdedFileIntoTheRegistries()
    {
        // Everything starts unlocked, so only valid lines in the next file can turn a flag off.
        LoadModdedSave(2, SaveOfAll(true));
        string log = Logged(() => LoadModdedSave(2, Plugins + """
            [ITEM | False] Example Item
            [ITEM | maybe] Test Item
            [ITEM | False] Nobody
            [CHAR | False] Secret Character
            [CHAL | False] Test Challenge
            [NOTE | 3] a custom line

            """));
        // Only entries with a well-formed False line end up locked. Test Item's "maybe" flag is
        // rejected, so it keeps True, and entries absent from the file also keep True.
        Assert.Equal(["Example Item", "Secret Character", "Test Challenge"], Registries().Where(entry => !entry.Value).Select(entry => entry.Key));
        Assert.Contains("Item Formatted Impoperly - [ITEM | maybe] Test Item", log);
        // A well-formed line naming an unknown entry is ignored without a malformed-line message.
        Assert.DoesNotContain("Impoperly - [ITEM | False] Nobody", log);
        // A line with an unrecognised tag is handed to the plugin's custom data as NOTE|3|a custom
        // line.
        Assert.Contains("NOTE|3|a custom line", TestPlugin.CustomData);
        Assert.True(ModdedSaveManager.ModSaveFile.canResumeGame);

        // An empty file is rewritten with every entry false, and every registry flag is cleared.
        LoadModdedSave(2, "");
        Assert.Equal(SaveOfAll(false), ModdedFile(2));
        Assert.All(Registries().Values, Assert.False);

        // A plugin at version 1.0.0 instead of 2.0.0 blocks resuming, and so does a header that
        // lists only one plugin at another version.
        LoadModdedSave(2, Plugins.Replace("2.0.0", "1.0.0"));
        Assert.False(ModdedSaveManager.ModSaveFile.canResumeGame);
        LoadModdedSave(2, "[PLUG | 0.1.1] ElneNo.CursedAPI\n");
        Assert.False(ModdedSaveManager.ModSaveFile.canResumeGame);
    }

    [Fact]
    public void ResettingASlotLocksEverythingInItsModdedFileOnly()
    {
        // Slot 3 is loaded first, so its all-unlocked file exists and must survive the reset of
        // slot 2 unchanged.
        LoadModdedSave(3, SaveOfAll(true));
        LoadModdedSave(2, SaveOfAll(true));
        SaveManager.ResetSave(2);
        Assert.Equal(SaveOfAll(false), ModdedFile(2));
        Assert.All(Registries().Values, Assert.False);
        Assert.Equal(SaveOfAll(true), ModdedFile(3));
    }

    [Fact]
    public void ResumeIsGreyedOutWhenTheModsDiffer()
    {
        // With a current run the button stays in place, but a mismatched plugin list disables it
        // and tints every child image grey at 0.5.
        GameStatics.CurrentRun = new RunProgress();
        LoadModdedSave(2, "[PLUG | 9.9.9] Gone.Mod\n");
        var resume = Field<GameObject>(Open<MainMenuOptionsController>(), "_continueGO");
        Assert.False(resume.GetComponent<Button>().enabled);
        Assert.All(resume.GetComponentsInChildren<Image>(), image => Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1), image.color));

        // A save whose plugins match makes the button usable again.
        LoadModdedSave(2, SaveOfAll(false));
        resume = Field<GameObject>(Open<MainMenuOptionsController>(), "_continueGO");
        Assert.True(resume.GetComponent<Button>().enabled);

        // Without a current run the button is expected to be hidden, while its Button stays
        // enabled and its images stay white.
        GameStatics.CurrentRun = null;
        LoadModdedSave(2, "[PLUG | 9.9.9] Gone.Mod\n");
        resume = Field<GameObject>(Open<MainMenuOptionsController>(), "_continueGO");
        Assert.Equal((false, true), (resume.activeSelf, resume.GetComponent<Button>().enabled));
        Assert.All(resume.GetComponentsInChildren<Image>(), image => Assert.Equal(Color.white, image.color));
    }
}
