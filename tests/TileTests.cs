/*
 * Tests how modded tile types hook into board generation, start-of-grid effects, scoring, sound,
 * meshes, colour objects and run setup. Each modded type gets a TileType number. RecordingTile
 * logs every hook call, with its name and argument, into one shared list that tests clear before
 * acting and then filter through Recorded. Other checks read private fields through Field and call
 * private methods through Call to inspect what the game code produced.
 */
using CWAPI.Tiles;
using CWAPI.Utilities;
using ExampleMod;
using FullSerializer;
using FullSerializer.Internal;
using TMPro;
using UnityEngine;
using Xunit;

namespace CWAPI.Tests;

public class TileTests : HostedTest
{
    /// <summary>
    /// Looked up once for the class; TileTypesAreNumberedFrom12InTheOrderFound pins these as 12, 13
    /// and 14.
    /// </summary>
    private static readonly TileType Example = TileUtils.GetTileType<ExampleTile>(), Test = TileUtils.GetTileType<TestTile>(), Xeno = TileUtils.GetTileType<XenoTile>();

    /// <summary>
    /// Filters the shared call log by hook name, keeping the call order, so a test can cast each
    /// argument to the type that hook passes.
    /// </summary>
    private static List<(ModdedTileType Type, string Hook, object Argument)> Recorded(string hook) => RecordingTile.Calls.Where(call => call.Hook == hook).ToList();

    [Fact]
    public void TileTypesAreNumberedFrom12InTheOrderFound()
    {
        Assert.Equal(((TileType)12, (TileType)13, (TileType)14), (Example, Test, Xeno));
        // RecordingTile gets no number of its own, and the lookup returns 0 for it.
        Assert.Equal((TileType)0, TileUtils.GetTileType<RecordingTile>());
    }

    [Fact]
    public void EachModdedTileOfTheFinalBoardGetsItsSpawnEffectOnce()
    {
        // The call log is shared, so it is cleared to drop calls left by other tests.
        RecordingTile.Calls.Clear();
        // Tile D has type 30, which no mod registers, so only the Test and Xeno tiles should fire
        // a spawn hook.
        new GridUtilitySingleton().GenerateGrid(2, 4, 3, 3, [], [], out var vizSteps, true, [new('A', Test), new('B', TileType.RED), new('C', Xeno), new('D', (TileType)30)]);
        var board = vizSteps.Last().Grid;
        var spawns = Recorded("spawn").Select(call => ((Tile Tile, GridData Grid, bool IsReroll))call.Argument).ToList();
        Assert.Equal([Test, Xeno], spawns.Select(spawn => spawn.Tile.MyTileType));
        // Each spawn must receive the last visualisation step's grid and a tile that is actually
        // on that board, with IsReroll set.
        Assert.All(spawns, spawn => Assert.True(spawn.Grid == board && board.GridTiles.Contains(spawn.Tile) && spawn.IsReroll));
    }

    [Fact]
    public void StartOfGridEffectsChainAfterTheGameUnlessTheHourglassCountIsOdd()
    {
        var inventory = GameStatics.GetPlayer().Inventory;
        // Hourglass items are removed first, because an odd count of them changes which grid the
        // first hook receives.
        inventory.RemoveAll(item => item is Hourglass);
        var grid = new GridData { GridTiles = [new('A', TileType.RED)] };
        var utility = new GridUtilitySingleton();

        RecordingTile.Calls.Clear();
        var result = utility.MakeStartOfGridItemAdjustments(grid, 1, 4, [], [], false);
        var given = Recorded("start of grid").Select(call => (GridData)call.Argument).ToList();
        // With no hourglass, the first hook receives a copy of the input grid, not the grid
        // itself.
        Assert.NotSame(grid, given[0]);
        Assert.Equal(grid.GridTiles, given[0].GridTiles);
        // The result's first two tiles match what the second hook call received, and the result
        // ends with Test and then Xeno after the red tile.
        Assert.Equal(given[1].GridTiles.Take(2), result.GridTiles.Take(2));
        Assert.Equal([TileType.RED, Test, Xeno], result.GridTiles.Select(tile => tile.MyTileType));

        // With one hourglass, an odd count, the first hook gets the original grid itself, and the
        // second sees red and Test; the final tile list is the same as before.
        inventory.Add(new Hourglass());
        RecordingTile.Calls.Clear();
        result = utility.MakeStartOfGridItemAdjustments(grid, 1, 4, [], [], false);
        given = Recorded("start of grid").Select(call => (GridData)call.Argument).ToList();
        inventory.RemoveAll(item => item is Hourglass);
        Assert.Same(grid, given[0]);
        Assert.Equal([TileType.RED, Test], given[1].GridTiles.Select(tile => tile.MyTileType));
        Assert.Equal([TileType.RED, Test, Xeno], result.GridTiles.Select(tile => tile.MyTileType));
    }

    [Fact]
    public void ModdedTileValueIsItsTypesChangeOfTheGamesValue()
    {
        // Example is worth 2 points and Xeno 11, while the unregistered type 30 is worth 1.
        Assert.Equal(2, new Tile('A', Example).GetValue().Points);
        Assert.Equal(11, new Tile('A', Xeno).GetValue().Points);
        Assert.Equal(1, new Tile('A', (TileType)30).GetValue().Points);
    }

    [Fact]
    public void ModdedTilePlaysItsOwnSelectionClip()
    {
        var sound = Open<SoundController>();
        // Xeno plays its own clip, and passing 0.5 logs pitch 1.5. Example falls back to the
        // game's shiny colour clip, and the clip table holds 13 entries afterwards.
        Assert.Contains("Playing Tiles/Xeno at pitch 1.5", Logged(() => Call(sound, "PlayTileTypeSound", new Tile('A', Xeno), 0.5f)));
        Assert.Contains("Playing Tiles/Select Colour Tile Shiny", Logged(() => Call(sound, "PlayTileTypeSound", new Tile('A', Example), 0f)));
        Assert.Equal(13, Field<Dictionary<TileType, string>>(sound, "_tileSelectionClips").Count);
    }

    [Fact]
    public void TileObjectShowsTheModdedMeshThenGoesBackToItsOwn()
    {
        var tileObject = Open<TileObject>();
        var ownMesh = Field<GameObject>(tileObject, "_mesh");
        var moddedMesh = TileUtils.ModdedTileTypes.OfType<TestTile>().Single().tileMesh;
        // The modded mesh is hidden first, so the test can see Populate switch it on.
        moddedMesh.SetActive(false);

        tileObject.Populate(true, new Tile('A', Test), false);
        Assert.Equal((true, false), (moddedMesh.activeSelf, ownMesh.activeSelf));
        // The _mesh field must still point at the object's own mesh: the modded mesh is shown
        // while the own one is hidden, not swapped into the field.
        Assert.Same(ownMesh, Field<GameObject>(tileObject, "_mesh"));
        // Populating with a red tile brings the object's own mesh back.
        tileObject.Populate(false, new Tile('B', TileType.RED), false);
        Assert.True(ownMesh.activeSelf);
    }

    [Fact]
    public void ModdedTypesShareOneColourObjectInTheirOwnTextColour()
    {
        var words = Open<WordLetterController>();
        var colours = Field<GameObject[]>(words, "_tileColorGOs");
        var xeno = words.GetGOFromTileType(Xeno);
        // Xeno gets a new object named ModdedTile, under the same parent as the game's colour
        // objects, with its text in Xeno's colour (red).
        Assert.Equal(("ModdedTile", colours[0].transform.parent), (xeno.name, xeno.transform.parent));
        Assert.Equal(new Color(1, 0, 0), xeno.GetComponentInChildren<TextMeshProUGUI>().color);
        // Example reuses that same object, recoloured green, and the colour array grows to 13
        // while red keeps its original entry.
        Assert.Same(xeno, words.GetGOFromTileType(Example));
        Assert.Equal(Color.green, xeno.GetComponentInChildren<TextMeshProUGUI>().color);
        Assert.Equal(13, Field<GameObject[]>(words, "_tileColorGOs").Length);
        Assert.Same(colours[1], words.GetGOFromTileType(TileType.RED));
    }

    [Fact]
    public void LoadingADictionaryDropsNullKeysAndKeepsTheLastOfARepeatedKey()
    {
        object table = null;
        // One null key and a repeated Crystal key: the null entry is dropped and the later value 3
        // replaces 2.
        new fsDictionaryConverter().TryDeserialize(new fsData { Entries = [new(null, 1), new(typeof(Crystal), 2), new(typeof(Crystal), 3)] }, ref table, typeof(Dictionary<Type, int>));
        Assert.Equal([new(typeof(Crystal), 3)], (Dictionary<Type, int>)table);
    }

    [Fact]
    public void RebuiltBoardKeepsTheSourceGridsTileTypes()
    {
        var grid = new GridData { GridTiles = [new('A', Xeno), new('B', TileType.RED)] };
        // The step gets a grid of Xeno and red tiles plus a second list of NORMAL tiles, and its
        // Grid must keep the source grid's types.
        var step = new BoardGenVizInfo(grid, null, [new('A', TileType.NORMAL), new('B', TileType.NORMAL)], false, null, false, false, false, []);
        Assert.Equal([Xeno, TileType.RED], step.Grid.GridTiles.Select(tile => tile.MyTileType));
    }

    [Fact]
    public void NewRunOffersEachModdedColourButXenocolours()
    {
        // Example and Test each appear exactly once, and Xeno is never offered.
        var colours = new RunProgress().AvailableColours;
        Assert.Single(colours, Example);
        Assert.Single(colours, Test);
        Assert.DoesNotContain(Xeno, colours);
    }

    [Fact]
    public void NewTileColourCanBeVoltic()
    {
        // With every TileType available, GetNewTileColour is expected to return VOLTIC, and
        // InjectCustomTiles given just VOLTIC returns one entry.
        var run = new RunProgress { AvailableColours = [.. Enum.GetValues<TileType>()] };
        Assert.Equal(TileType.VOLTIC, Call(run, "GetNewTileColour"));
        Assert.Single(ModdedTileType.ModifyTileListPatch.InjectCustomTiles([TileType.VOLTIC]));
    }

    [Fact]
    public void EachSelectedModdedTileAddsAScoringStepAfterItsBonuses()
    {
        RecordingTile.Calls.Clear();
        Tile red = new('R', TileType.RED), test = new('T', Test), xeno = new('X', Xeno);
        var steps = ScoreCalculation.CalculateOverallScore([new() { SelectedTile = red }, new() { SelectedTile = test }, new() { SelectedTile = xeno }],
            ["RTX"], [], [], [], new GridData(), 1);

        // The scores are 23 for red, then 100 more for each modded tile (123, 223). Test's step
        // pulses its own tile, and Xeno's step pulses none.
        Assert.Equal([23, 123, 223], steps.Select(step => step.Score.Points));
        Assert.Equal([test], steps[1].LettersOnGridToPulse);
        Assert.Empty(steps[2].LettersOnGridToPulse);
        // Each modded tile's tile bonus, passed 1 and then 2, comes before its word bonus, which
        // receives that step's running score.
        Assert.Equal([("tile bonus", 1), ("word bonus", 123), ("tile bonus", 2), ("word bonus", 223)], RecordingTile.Calls.Select(call => (call.Hook, call.Argument)));
        // A word with only a red tile yields a single step.
        Assert.Single(ScoreCalculation.CalculateOverallScore([new() { SelectedTile = red }], ["R"], [], [], [], new GridData(), 1));
        // A type above 11 that no mod registered still gets its step, with no bonus.
        Assert.Equal(2, ScoreCalculation.CalculateOverallScore([new() { SelectedTile = new('U', (TileType)30) }], ["U"], [], [], [], new GridData(), 1).Count);
    }
}
