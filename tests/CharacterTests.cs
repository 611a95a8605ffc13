/*
 * Tests how modded characters and challenges reach the game's screens and saves, running against
 * the game that HostedTest starts once. They cover default art, the save-slot preview and
 * character select lists, unlock and ascension state read from the modded save, the challenge
 * grid's resizing, and what completing a challenge writes. Most tests first call LoadModdedSave
 * with SaveOfAll(false), after flipping one entry by string replacement, so each starts from a
 * known slot whatever earlier tests left behind. Open builds a controller and runs its first frame
 * before the test reads it. Field reads the game's private state by name.
 */
using CWAPI.Saves;
using CWAPI.Utilities;
using ExampleMod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CWAPI.Tests;

public class CharacterTests : HostedTest
{
    [Fact]
    public void CharactersWithoutArtDrawAsCrystal()
    {
        var example = new ExampleCharacter();
        Assert.Equal("Crystal", example.GetCharacterSprite().name);
        // ExampleCharacter gives no art of its own, so it gets Crystal's. Assert.Same holds
        // because the stub's Resources caches each placeholder by path and type.
        Assert.Same(Resources.Load<Sprite>("Piero/Players/Crystal/Crystal"), example.GetCharacterSprite());
        Assert.Same(Resources.Load<RuntimeAnimatorController>("Piero/Players/Crystal/Crystal"), example.GetRuntimeAnimatorController());
        // SecretCharacter overrides CharacterSprite and CharacterAnimator, so its own static
        // objects come back instead of Crystal's.
        Assert.Same(SecretCharacter.Art, new SecretCharacter().GetCharacterSprite());
        Assert.Same(SecretCharacter.Moves, new SecretCharacter().GetRuntimeAnimatorController());
    }

    [Fact]
    public void SaveSlotPreviewAddsATileForEachModdedCharacter()
    {
        var slot = Open<SaveSlotController>();
        var grid = slot.GetComponentInChildren<GridLayoutGroup>();
        // With true, the preview keeps three tiles and the grid keeps fixed columns at 100 wide;
        // with false, the two modded characters are added.
        slot.Populate(new SaveFile(), true);
        Assert.Equal(3, Field<CharacterSelectTile[]>(slot, "_characterTiles").Length);
        Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 100f), (grid.constraint, grid.cellSize.x));

        slot.Populate(new SaveFile(), false);
        var tiles = Field<CharacterSelectTile[]>(slot, "_characterTiles");
        Assert.Equal(["Crystal", "Amber", "Jade", "Example Character", "Secret Character"], tiles.Select(tile => tile.Character.GetName()));
        Assert.All(tiles, tile => Assert.True(tile.gameObject.activeSelf && tile.transform.parent == grid.transform));
        // Five tiles make two columns of four, so cells grow by 3 / 2.
        Assert.Equal((GridLayoutGroup.Constraint.Flexible, 150f), (grid.constraint, grid.cellSize.x));

        // A second Populate must not stack tiles or grow the cells again: there are still five
        // tiles, and the width stays 150 rather than 150 × 3 / 2 = 225.
        slot.Populate(new SaveFile(), false);
        Assert.Equal((5, 150f), (Field<CharacterSelectTile[]>(slot, "_characterTiles").Length, grid.cellSize.x));
    }

    [Fact]
    public void CharacterSelectListsModdedCharactersAndHidesSecretOnesInChallenges()
    {
        // Only Example Character is flipped to True, so the secret one stays locked.
        LoadModdedSave(1, SaveOfAll(false).Replace("[CHAR | False] Example Character", "[CHAR | True] Example Character"));
        var select = Open<CharacterSelectController>();
        var characters = select.GetCharacters();
        // GetCharacters maps each character type to whether it is unlocked.
        Assert.Equal((true, false), (characters[typeof(ExampleCharacter)], characters[typeof(SecretCharacter)]));

        // With a challenge set, SecretCharacter drops out of the list, while the three base
        // characters and ExampleCharacter stay, in that order.
        select.Challenge = new HourglassChallenge();
        Assert.Equal([typeof(Crystal), typeof(Amber), typeof(Jade), typeof(ExampleCharacter)], select.GetCharacters().Keys);
    }

    [Fact]
    public void UnlockedModdedCharactersCountAsUnlocked()
    {
        LoadModdedSave(1, SaveOfAll(false).Replace("[CHAR | False] Secret Character", "[CHAR | True] Secret Character"));
        Assert.Contains(typeof(SecretCharacter), SaveManager.GetUnlockedCharacters());
        Assert.DoesNotContain(typeof(ExampleCharacter), SaveManager.GetUnlockedCharacters());
        Assert.True(SaveManager.IsCharacterUnlocked(new SecretCharacter()));
        Assert.False(SaveManager.IsCharacterUnlocked(new ExampleCharacter()));
        // A base character stays unlocked whatever the modded save holds.
        Assert.True(SaveManager.IsCharacterUnlocked(new Crystal()));
    }

    [Fact]
    public void UnlockedModdedCharacterStartsAtAscensionMinusOne()
    {
        LoadModdedSave(3, SaveOfAll(false).Replace("[CHAR | False] Example Character", "[CHAR | True] Example Character"));
        // The unlocked modded character gets ascension -1 in the game save, and the locked one
        // gets no entry at all.
        Assert.Equal(-1, SaveManager.GetHighestCompletedAscension(typeof(ExampleCharacter)));
        Assert.False(GameSave.CharacterHighestCompletedAscensions.ContainsKey(typeof(SecretCharacter)));
    }

    [Fact]
    public void ChallengeScreenListsModdedChallengesAndScalesPast35()
    {
        var challenges = Open<ChallengesCanvasController>();
        var grid = challenges.GetComponentInChildren<GridLayoutGroup>();
        // ItemUnlocks maps each challenge type to the item it unlocks.
        Assert.Equal((typeof(ExampleItem), typeof(Hourglass)), (ChallengeRuns.ItemUnlocks[typeof(ExampleChallenge)], ChallengeRuns.ItemUnlocks[typeof(TestChallenge)]));

        // If n challenges are registered, 36 - n fillers are taken, and all but the first are
        // added, so there are 35 entries. That keeps fixed columns; adding the last filler makes
        // 36, which switches the grid to flexible.
        var fillers = typeof(object).Assembly.GetTypes().Take(36 - ChallengeRuns.ItemUnlocks.Count).ToList();
        fillers.Skip(1).ToList().ForEach(type => ChallengeRuns.ItemUnlocks.Add(type, typeof(Hourglass)));
        challenges.Start();
        Assert.Equal(GridLayoutGroup.Constraint.FixedColumnCount, grid.constraint);
        ChallengeRuns.ItemUnlocks.Add(fillers[0], typeof(Hourglass));
        challenges.Start();
        // The fillers are removed before asserting, so a failed assert can't leave the static
        // registry grown for later tests.
        fillers.ForEach(type => ChallengeRuns.ItemUnlocks.Remove(type));
        // 36 entries make six columns of seven, so cells shrink by 5.5 / 6.
        Assert.Equal(GridLayoutGroup.Constraint.Flexible, grid.constraint);
        Assert.Equal(100f * 5.5f / 6, grid.cellSize.x, 3);
    }

    [Fact]
    public void FinishingAModdedChallengeUnlocksItsItemAndSavesTheSlot()
    {
        LoadModdedSave(2, SaveOfAll(false));
        SaveManager.SetChallengeComplete(typeof(ExampleChallenge));
        Assert.True(ItemUtils.ModdedItems.OfType<ExampleItem>().Single().IsUnlocked);
        // The modded save file for the slot is written at once, and the item is marked unlocked.
        string saved = File.ReadAllText(ModdedSaveManager.GetSaveFilePath(2));
        Assert.Contains("[ITEM | True] Example Item\n", saved);
        Assert.Contains("[CHAL | True] Example Challenge\n[CHAL | False] Test Challenge\n", saved);
        Assert.True(SaveManager.IsChallengeComplete(typeof(ExampleChallenge)) && SaveManager.IsChallengeComplete(new ExampleChallenge()));
        Assert.False(SaveManager.IsChallengeComplete(typeof(TestChallenge)) || SaveManager.IsChallengeComplete(new TestChallenge()));
        // A modded challenge is kept only in the modded file, not in the game's
        // CompletedChallenges.
        Assert.DoesNotContain(typeof(ExampleChallenge), GameSave.CompletedChallenges);

        // A base challenge goes into the game save as before.
        SaveManager.SetChallengeComplete(typeof(HourglassChallenge));
        Assert.Contains(typeof(HourglassChallenge), GameSave.CompletedChallenges);
        // TestChallenge unlocks Hourglass, which is no modded item, so the lookup logs. The
        // challenge is still stored as complete in the modded file and left out of the game save.
        Assert.Contains("Couldn't Find Challenge Item", Logged(() => SaveManager.SetChallengeComplete(typeof(TestChallenge))));
        Assert.DoesNotContain(typeof(TestChallenge), GameSave.CompletedChallenges);
        Assert.Contains("[CHAL | True] Test Challenge\n", File.ReadAllText(ModdedSaveManager.GetSaveFilePath(2)));
    }

    [Fact]
    public void ModdedChallengeStateIsItsIsCompleted()
    {
        // Completion is read from the modded entry, both by type and by instance.
        LoadModdedSave(1, SaveOfAll(false).Replace("[CHAL | False] Example Challenge", "[CHAL | True] Example Challenge"));
        Assert.True(SaveManager.IsChallengeComplete(typeof(ExampleChallenge)));
        Assert.True(SaveManager.IsChallengeComplete(new ExampleChallenge()));
        Assert.False(SaveManager.IsChallengeComplete(typeof(TestChallenge)));
        Assert.False(SaveManager.IsChallengeComplete(new TestChallenge()));
    }
}
