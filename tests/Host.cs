// Starts the game once per test run the way the host does: BepInEx loads CWAPI, the example mod
// and the test mod below, then Unity runs a frame. Harmony patches once per process and CWAPI's
// registries are static, so the tests run one at a time.
using BepInEx;
using BepInEx.Bootstrap;
using CWAPI.Challenges;
using CWAPI.Characters;
using CWAPI.Items;
using CWAPI.Saves;
using CWAPI.Tiles;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CWAPI.Tests;

public abstract class HostedTest
{
    /// <summary>
    /// Captures everything written to the console from the static constructor on; the stub's Debug
    /// writes there, so game and plug-in logs land here too.
    /// </summary>
    private static readonly StringWriter log = new();
    /// <summary>
    /// The log as it stood when start-up finished, for tests that check what loading reported.
    /// </summary>
    protected static readonly string StartLog;

    static HostedTest()
    {
        System.Console.SetOut(log);
        // Set before the plug-ins load, so every save written during the run lands in a fresh
        // temporary folder.
        Application.persistentDataPath = Directory.CreateTempSubdirectory("cwapi-tests-").FullName;
        Chainloader.Start(typeof(Plugin).Assembly, typeof(ExampleMod.ExamplePlugin).Assembly, typeof(HostedTest).Assembly);
        // One frame sends Start to the behaviours made during loading, which the stub's player
        // loop only does inside RunFrames.
        Application.RunFrames();
        // Loads slot 1 so the game has a save before any test runs.
        SaveManager.LoadSaveFromFile(1);
        StartLog = log.ToString();
    }

    /// <summary>What the game and its plug-ins log while the action runs.</summary>
    protected static string Logged(Action action)
    {
        // The builder's length marks where the action's output begins; slicing from there returns
        // only what the action wrote. If the action throws, nothing is returned.
        int start = log.GetStringBuilder().Length;
        action();
        return log.ToString()[start..];
    }

    /// <summary>A new scene object with the given controller, after its first frame.</summary>
    protected static T Open<T>() where T : MonoBehaviour
    {
        // AddComponent sends Awake at once; the frame that follows sends Start and the first
        // Update.
        var controller = new GameObject(typeof(T).Name).AddComponent<T>();
        Application.RunFrames();
        return controller;
    }

    /// <summary>
    /// Uses Harmony's Traverse to read a private instance field by name; a wrong name or type fails
    /// only at run time.
    /// </summary>
    protected static T Field<T>(object instance, string name) => Traverse.Create(instance).Field(name).GetValue<T>();

    /// <summary>
    /// SaveManager's private static save, the game's own file, kept apart from the modded save
    /// file.
    /// </summary>
    protected static SaveFile GameSave => Traverse.Create(typeof(SaveManager)).Field("_saveFile").GetValue<SaveFile>();

    /// <summary>Loads the slot through the game after putting the given modded save file beside it.</summary>
    protected static void LoadModdedSave(int slot, string contents)
    {
        // The modded file is written first, so the load that follows reads these contents for the
        // slot.
        File.WriteAllText(ModdedSaveManager.GetSaveFilePath(slot), contents);
        SaveManager.LoadSaveFromFile(slot);
    }

    /// <summary>
    /// Header lines naming each plug-in and its version; Tests.Mod 2.0.0 matches TestPlugin's
    /// attribute.
    /// </summary>
    protected const string Plugins = "[PLUG | 0.1.1] ElneNo.CursedAPI\n[PLUG | 1.0.0] Example.Mod\n[PLUG | 2.0.0] Tests.Mod\n";

    /// <summary>A modded save file of this run's mods that names every entry with the same state.</summary>
    protected static string SaveOfAll(bool state) => Plugins + $"""
        [ITEM | {state}] Example Item
        [ITEM | {state}] Test Item
        [ITEM | {state}] Broken Item
        [ITEM | {state}] Undecodable Item
        [CHAR | {state}] Example Character
        [CHAR | {state}] Secret Character
        [CHAL | {state}] Example Challenge
        [CHAL | {state}] Test Challenge

        """;

    /// <summary>
    /// AccessTools.Method finds the method by name only, so private methods such as
    /// TryExecuteCommand can be called with the given arguments.
    /// </summary>
    protected static object Call(object instance, string method, params object[] args) => AccessTools.Method(instance.GetType(), method).Invoke(instance, args);
}

[BepInPlugin("Tests.Mod", "Test Mod", "2.0.0")]
public class TestPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Holds one "type|modifier|name" string for each call to ModdedSaveFile.HandleCustomData. It
    /// is static, so entries pile up across tests.
    /// </summary>
    public static readonly List<string> CustomData = [];

    /// <summary>
    /// PatchAll applies the nested ReadCustomData patch.
    /// </summary>
    private void Awake() => new Harmony("Tests.Mod").PatchAll();

    [HarmonyPatch(typeof(ModdedSaveFile), nameof(ModdedSaveFile.HandleCustomData))]
    public static class ReadCustomData
    {
        /// <summary>
        /// The postfix runs after the original; Harmony binds its parameters to the original's by
        /// name, so the names must match.
        /// </summary>
        public static void Postfix(string dataType, string dataModifier, string dataName) => CustomData.Add($"{dataType}|{dataModifier}|{dataName}");
    }
}

public class TestItem : ModdedItem
{
    /// <summary>
    /// A static flag that outlives a test, so any test that sets it must clear it again.
    /// </summary>
    public static bool ForceUnlocked;
    public override string Name => "Test Item";
    /// <summary>
    /// With an empty path the item falls back to the blank placeholder, a 1×1 texture with a
    /// zero-width rect, as ItemTests checks.
    /// </summary>
    public override string SpritePath => "";
    public override bool CheckUnlocked() => ForceUnlocked || base.CheckUnlocked();
}

public class BrokenItem : ModdedItem
{
    public override string Name => "Broken Item";
    /// <summary>
    /// No such resource is embedded, so constructing the item logs a failure and it gets the
    /// placeholder.
    /// </summary>
    public override string SpritePath => "Missing.png";
}

public class UndecodableItem : ModdedItem
{
    public override string Name => "Undecodable Item";
    /// <summary>
    /// A path that can't be decoded as an image, which also ends in the placeholder.
    /// </summary>
    public override string SpritePath => "NotAnImage";
}

public class SecretCharacter : ModdedCharacter
{
    /// <summary>
    /// Static, so tests can check with Assert.Same that exactly these objects are returned.
    /// </summary>
    public static readonly Sprite Art = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
    public static readonly RuntimeAnimatorController Moves = new();

    /// <summary>
    /// TestItem is passed here, which is why a collection card for TestItem pins SecretCharacter.
    /// </summary>
    public SecretCharacter() : base("Secret Character", "SECRET", "Hidden.", new TestItem(), "Secret", Color.white, Color.white,
        Vector3.zero, Vector3.zero, [], Emotions.Calm, true) { }

    public override Sprite CharacterSprite => Art;
    public override RuntimeAnimatorController CharacterAnimator => Moves;
}

public class TestChallenge : ModdedChallenge
{
    public override string ChallengeName => "Test Challenge";
    /// <summary>
    /// Hourglass is a base item, so completing this challenge can't find a modded item to unlock.
    /// </summary>
    public override Type ChallengeUnlock => typeof(Hourglass);
}

/// <summary>Records each hook it is given; each start-of-grid effect returns a new grid with a tile of its own added.</summary>
public abstract class RecordingTile : ModdedTileType
{
    /// <summary>
    /// Each entry records the tile type, the name of the hook and the argument it saw.
    /// </summary>
    public static readonly List<(ModdedTileType Type, string Hook, object Argument)> Calls = [];

    /// <summary>
    /// Adds 10 points and keeps the multiplier; for example, 5 points × 2 becomes 15 × 2.
    /// </summary>
    public override ScorePacket ModifyTileValue(ScorePacket tileValue) => new() { Points = tileValue.Points + 10, Multiplier = tileValue.Multiplier };

    public override void ApplyTileBonus(ScoreCalcVizInfo step, int index, List<Tile> tiles, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData)
    {
        Calls.Add((this, "tile bonus", index));
        // Adds 100 to the running score after recording the tile's index.
        step.Score.Points += 100;
    }

    public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData)
    {
        // Records the points as they stand when the word bonus runs, which shows what the earlier
        // tile bonuses added.
        Calls.Add((this, "word bonus", step.Score.Points));
    }

    public override void ApplyTileSpawnEffect(Tile tile, GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
    {
        Calls.Add((this, "spawn", (tile, gridData, isReroll)));
    }

    public override GridData ApplyStartOfGridEffect(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
    {
        Calls.Add((this, "start of grid", gridData));
        // The spread copies the old tiles into a new list before 'X' is appended, so the grid
        // passed in is left unchanged.
        return new GridData { GridTiles = [.. gridData.GridTiles, new Tile('X', tileType)] };
    }
}

public class TestTile : RecordingTile
{
    public override string TileName => "Test Tile";

    public TestTile()
    {
        // The mesh is made inactive, so the stub's ActiveComponents and FindFirstObjectByType skip
        // its components.
        tileMesh = new GameObject("Test Tile Mesh");
        tileMesh.SetActive(false);
    }
}

public class XenoTile : RecordingTile
{
    public override string TileName => "Xeno Tile";
    public override bool isXenocolor => true;
    public override bool pulses => false;
    public override string tileSelectionClip => "Tiles/Xeno";
    public override (Color, Color) textColor => (Color.white, new Color(1, 0, 0));
}
