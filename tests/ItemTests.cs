/*
 * Tests modded items in the hosted game: art from the mod's embedded image and the placeholder
 * when it can't load, unlock rules, the collection screen's Modded filter, collection cards, item
 * pools, and the developer console's give command. Tests that depend on unlock state reload a
 * known modded save first. Console tests share whichever console the scene already holds, and
 * drive it through the stub's key input and frame loop. Private results are read with Field and
 * private methods run with Call, both from HostedTest.
 */
using CWAPI.Items;
using CWAPI.Utilities;
using ExampleMod;
using nickeltin.SDF.Runtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace CWAPI.Tests;

public class ItemTests : HostedTest
{
    /// <summary>
    /// Reuses a console already in the scene, else opens one, so the two console tests don't each
    /// add another.
    /// </summary>
    private static ConsoleController SceneConsole => UnityEngine.Object.FindFirstObjectByType<ConsoleController>() ?? Open<ConsoleController>();

    [Fact]
    public void ItemArtIsTheModsEmbeddedImage()
    {
        var item = new ExampleItem();
        var sprite = item.GetCurrentSprite();

        // A 32×16 image with a centred pivot gives a pivot of 16, 8 in pixels, because the stub
        // scales the normalised pivot by the rect's size; the image uses 200 pixels per unit.
        Assert.Equal((32f, 16f, 16f, 8f, 200f), (sprite.rect.width, sprite.rect.height, sprite.pivot.x, sprite.pivot.y, sprite.pixelsPerUnit));
        Assert.Same(sprite, Field<SDFSpriteMetadata>(item.GetCurrentSDFSprite(), "_metadata").SourceSprite);
        // A fresh metadata asset has no source sprite, so the match above isn't a default value.
        Assert.Null(Field<SDFSpriteMetadata>(ScriptableObject.CreateInstance<SDFSpriteMetadataAsset>(), "_metadata").SourceSprite);
        var ghost = Assert.Single(item.SpriteData);
        Assert.Equal((ItemSpriteUsage.GhostBatteriesData, "Ambulance", sprite), (ghost.Usage, ghost.Name, ghost.ItemSprite));
        var blank = new TestItem().GetCurrentSprite();
        // An empty sprite path gives a 1×1 texture with a zero-width rect.
        Assert.Equal((1, 1, 0f), (blank.texture.width, blank.texture.height, blank.rect.width));
    }

    [Fact]
    public void ItemWhoseImageCantLoadGetsTheBlankPlaceholder()
    {
        BrokenItem missing = null;
        // The constructor is wrapped in Logged, because the failure is logged while the item is
        // built.
        Assert.Contains("Failed to find embedded resource: Missing.png", Logged(() => missing = new BrokenItem()));
        Assert.Equal((1, 0f), (missing.GetCurrentSprite().texture.width, missing.GetCurrentSprite().rect.width));
        Assert.Equal(0f, new UndecodableItem().GetCurrentSprite().rect.width);
        // Start went on past them to the tiles, characters, challenges and save files.
        Assert.Contains("Modded Challenges Found", StartLog);
    }

    [Fact]
    public void ModdedItemsNeedUnlockingAndFollowTheirOwnRule()
    {
        // Modded items need unlocking, while a base item such as CrystalBall does not.
        Assert.True(GameStatics.IsUnlockRequired(typeof(BrokenItem)));
        Assert.False(GameStatics.IsUnlockRequired(typeof(CrystalBall)));
        LoadModdedSave(1, SaveOfAll(false));
        Assert.False(SaveManager.IsItemUnlocked(typeof(TestItem)));
        Assert.True(SaveManager.IsItemUnlocked(typeof(CrystalBall)));
        // The override beats a locked save entry; the flag is cleared at once, since it is static
        // and shared with other tests.
        TestItem.ForceUnlocked = true;
        Assert.True(SaveManager.IsItemUnlocked(typeof(TestItem)));
        TestItem.ForceUnlocked = false;
        LoadModdedSave(1, SaveOfAll(true));
        Assert.True(SaveManager.IsItemUnlocked(typeof(ExampleItem)));
    }

    [Fact]
    public void CollectionShowsOnlyModdedItemsFromPageOneAtIndexFour()
    {
        var collection = Open<CollectionCanvasController>();
        var dropdown = collection.GetComponentInChildren<TMP_Dropdown>();
        var alphabetical = Field<List<Item>>(collection, "AlphabeticalItems");
        Assert.Equal(["All", "New", "Unlocked", "Unlockable", "Modded"], dropdown.options.Select(option => option.text));
        // AlphabeticalItems comes out sorted by name, modded items included.
        Assert.Equal(alphabetical.Select(item => item.Name).Order(), alphabetical.Select(item => item.Name));
        Assert.Equal(ItemUtils.ModdedItems.Count, alphabetical.Count(item => item is ModdedItem));

        // Index 3 is "Unlockable" in the options above, and index 4 is "Modded".
        dropdown.value = 3;
        Assert.All(Field<List<Item>>(collection, "_itemsToDisplay"), item => Assert.True(GameStatics.IsUnlockRequired(item.GetType())));
        Assert.Contains(Field<List<Item>>(collection, "_itemsToDisplay"), item => item is Hourglass);

        // Page 2 is set first, so the check below shows that switching to Modded goes back to page
        // 1 of 1.
        GameStatics.LastCollectionPageViewed = 2;
        dropdown.value = 4;
        Assert.Equal(ItemUtils.ModdedItems.Select(item => item.Name).Order(), Field<List<Item>>(collection, "_itemsToDisplay").Select(item => item.Name));
        Assert.Equal((1, 1, 1), (Field<int>(collection, "_pageNumber"), Field<int>(collection, "_totalPages"), GameStatics.LastCollectionPageViewed));
        // Each modded item gets exactly one active card.
        Assert.Equal(ItemUtils.ModdedItems.Count, collection.GetComponentsInChildren<CollectionCard>().Count(card => card.gameObject.activeSelf));
    }

    [Fact]
    public void CollectionCardPinsTheModdedCharacterOfItsItem()
    {
        var card = new GameObject("Card").AddComponent<CollectionCard>();
        // A modded item pins the character that starts with it; Hourglass belongs to none, so
        // nothing is pinned and a message is logged.
        card.Populate(new ExampleItem());
        Assert.IsType<ExampleCharacter>(card.PinnedCharacter);
        card.Populate(new TestItem());
        Assert.IsType<SecretCharacter>(card.PinnedCharacter);
        Assert.Contains("Character is null", Logged(() => card.Populate(new Hourglass())));
        Assert.Null(card.PinnedCharacter);
    }

    [Fact]
    public void ItemPoolsTakeEachModdedItemOnceAndKeepUnlocksInStep()
    {
        LoadModdedSave(1, SaveOfAll(false).Replace("[ITEM | False] Example Item", "[ITEM | True] Example Item"));
        var pools = new ItemPools();
        // BrokenItem is passed in as well, yet each modded type must appear only once in the pool.
        pools.AddItemsToPools([typeof(Hourglass), typeof(BrokenItem)]);
        Assert.All(ItemUtils.ModdedItems, item => Assert.Single(pools.Pool, item.GetType()));
        // A second call must not repeat the unlocked type; after a locked reload, the list is
        // empty, so it is rebuilt from the save on each call.
        pools.AddItemsToPools([]);
        Assert.Equal([typeof(ExampleItem)], Field<List<Type>>(pools, "_unlockedItemsTypes"));

        LoadModdedSave(1, SaveOfAll(false));
        pools.AddItemsToPools([]);
        Assert.Empty(Field<List<Type>>(pools, "_unlockedItemsTypes"));
    }

    [Fact]
    public void BackquoteTogglesTheConsoleAndReturnRunsWhatIsTyped()
    {
        var console = SceneConsole;
        var inventory = GameStatics.GetPlayer().Inventory;
        console.GetComponentInChildren<TMP_InputField>().text = "give Test-Item";
        int held = inventory.Count;
        // The console is closed, so releasing Return leaves the typed text unrun and the inventory
        // unchanged.
        Input.ReleaseKey(KeyCode.Return);
        Application.RunFrames();
        Assert.Equal(held, inventory.Count);

        // BackQuote opens the console in the next frame; Return in the frame after runs the text,
        // which puts a TestItem at index held.
        Input.PressKey(KeyCode.BackQuote);
        Assert.Contains("Console toggled: True", Logged(() => Application.RunFrames()));
        Assert.True(console.GetComponentInChildren<TMP_InputField>().gameObject.activeSelf);
        Input.ReleaseKey(KeyCode.Return);
        Application.RunFrames();
        Assert.IsType<TestItem>(inventory[held]);

        // Once the console is closed again, Return no longer runs the text, so the count stays
        // held + 1.
        Input.PressKey(KeyCode.BackQuote);
        Application.RunFrames();
        Assert.False(console.IsOn);
        Input.ReleaseKey(KeyCode.Return);
        Application.RunFrames();
        Assert.Equal(held + 1, inventory.Count);
    }

    [Fact]
    public void GiveCommandFindsModdedItemsByHyphenatedName()
    {
        var console = SceneConsole;
        var inventory = GameStatics.GetPlayer().Inventory;
        // Hyphens stand for spaces, so "Example-Item" finds Example Item; -f makes it foil, and
        // the same item shows in the inventory panel.
        Assert.DoesNotContain("No such item", Logged(() => Call(console, "TryExecuteCommand", "give Example-Item -f")));
        Assert.True(Assert.IsType<ExampleItem>(inventory.Last()).IsFoil);
        Assert.Same(inventory.Last(), CharacterInfoPanel.SingletonInventoryVisualController.ShownItems.Last());
        Call(console, "TryExecuteCommand", "give Test-Item");
        Assert.False(Assert.IsType<TestItem>(inventory.Last()).IsFoil);
        // An unknown name logs both the modded lookup's failure and the console's own message.
        string missing = Logged(() => Call(console, "TryExecuteCommand", "give Missing-Item"));
        Assert.Contains("Item Not Found Even In Modded Items", missing);
        Assert.Contains("No such item: Missing-Item", missing);
    }
}
