/*
 * Stand-in for the word game's board, tiles, scoring and tile visuals, which can't be had here.
 * Boards are lists of lettered tiles; scoring gives one visualisation step per scoring event.
 * Nothing is drawn, and a selection sound is logged instead of played.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public enum TileType { NORMAL, RED, ORANGE, YELLOW, GREEN, BLUE, PURPLE, PINK, WHITE, BLACK, GOLD, VOLTIC }

public class Tile
{
    public char Letter;
    public TileType MyTileType;

    public Tile(char letter, TileType tileType)
    {
        Letter = letter;
        MyTileType = tileType;
    }

    public TileType GetTileType() => MyTileType;

    public ScorePacket GetValue() => new ScorePacket { Points = 1, Multiplier = 1 };
}

public struct ScorePacket
{
    public int Points;
    public int Multiplier;
}

public class TileSelection
{
    public Tile SelectedTile;
}

public class HistoricWord
{
    public string Word;
}

public class BossModifier { }

public class GridData
{
    public List<Tile> GridTiles = new List<Tile>();
}

public class BoardGenVizInfo
{
    public GridData Grid;

    /// <summary>Keeps its own copy of the board, rebuilt from the tiles as the board holds them.</summary>
    public BoardGenVizInfo(GridData grid, Item item, List<Tile> tiles, bool isSpawn, Type effectType, bool isMove, bool isDestroy, bool isReroll, Tile[] changedTiles)
    {
        Grid = new GridData { GridTiles = tiles.Select(tile => new Tile(tile.Letter, tile.MyTileType)).ToList() };
    }
}

public class GridUtilitySingleton
{
    /// <summary>Keeps the given tiles and fills the rest of the board with new plain ones.</summary>
    public GridData GenerateGrid(int gridNumber, int numberOfGrids, int width, int height, List<HistoricWord> previousWords, List<BossModifier> bossModifiers, out List<BoardGenVizInfo> vizSteps, bool isReroll, List<Tile> keptTiles)
    {
        var grid = new GridData { GridTiles = new List<Tile>(keptTiles) };
        while (grid.GridTiles.Count < width * height)
            grid.GridTiles.Add(new Tile((char)('A' + UnityEngine.Random.Range(0, 26)), TileType.NORMAL));
        vizSteps = new List<BoardGenVizInfo>
        {
            new BoardGenVizInfo(grid, null, keptTiles, false, null, false, false, isReroll, keptTiles.ToArray()),
            new BoardGenVizInfo(grid, null, grid.GridTiles, true, null, false, false, isReroll, grid.GridTiles.ToArray())
        };
        return grid;
    }

    /// <summary>The player's items adjust a copy of the board; the stand-in's items change nothing.</summary>
    public GridData MakeStartOfGridItemAdjustments(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
    {
        return new GridData { GridTiles = new List<Tile>(gridData.GridTiles) };
    }
}

public class ScoreCalcVizInfo
{
    public List<Tile> LettersOnGridToPulse = new List<Tile>();
    public ScorePacket Score;
}

public static class ScoreCalculation
{
    /// <summary>One step for the word's letters, then one for each foil item, which adds to the multiplier.</summary>
    public static List<ScoreCalcVizInfo> CalculateOverallScore(List<TileSelection> selections, List<string> words, List<Item> items, List<HistoricWord> previousWords, List<BossModifier> bossModifiers, GridData gridData, int gridNumber)
    {
        List<ScoreCalcVizInfo> vizInfo = new List<ScoreCalcVizInfo>();
        ScoreCalcVizInfo wordStep = GetNextStep(vizInfo);
        foreach (TileSelection selection in selections)
        {
            wordStep.Score.Points += selection.SelectedTile.GetValue().Points;
            wordStep.LettersOnGridToPulse.Add(selection.SelectedTile);
        }
        vizInfo.Add(wordStep);
        foreach (Item item in new List<Item>(items))
        {
            if (!item.IsFoil) continue;
            ScoreCalcVizInfo itemStep = GetNextStep(vizInfo);
            itemStep.Score.Multiplier += 1;
            vizInfo.Add(itemStep);
        }
        return vizInfo;
    }

    /// <summary>A new step that carries on from the score of the last one.</summary>
    public static ScoreCalcVizInfo GetNextStep(List<ScoreCalcVizInfo> steps)
    {
        return new ScoreCalcVizInfo { Score = steps.Count > 0 ? steps[steps.Count - 1].Score : new ScorePacket { Multiplier = 1 } };
    }
}

public class RunProgress
{
    public List<TileType> AvailableColours = new List<TileType> { TileType.NORMAL, TileType.RED, TileType.GREEN, TileType.BLUE };

    /// <summary>Adds a colour that the run doesn't have yet, picked at random.</summary>
    private TileType GetNewTileColour()
    {
        List<TileType> candidates = Enum.GetValues(typeof(TileType)).Cast<TileType>().Where(colour => !AvailableColours.Contains(colour)).ToList();
        TileType newColour = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        AvailableColours.Add(newColour);
        return newColour;
    }
}

public class SoundController : MonoBehaviour
{
    private Dictionary<TileType, string> _tileSelectionClips = Enum.GetValues(typeof(TileType)).Cast<TileType>().Take(10).ToDictionary(type => type, type => "Tiles/Select " + type);

    private void PlayTileTypeSound(Tile tile, float pitchDifference)
    {
        if (_tileSelectionClips.TryGetValue(tile.MyTileType, out string clip))
            Debug.Log($"Playing {clip} at pitch {1 + pitchDifference}");
    }
}

public class TileObject : MonoBehaviour
{
    private GameObject _mesh;

    private void Awake()
    {
        _mesh = Scene.Child(transform, "Mesh");
        _mesh.SetActive(false);
    }

    /// <summary>Shows the tile with the mesh this object holds.</summary>
    public void Populate(bool isNewTile, Tile tile, bool animate) => _mesh.SetActive(true);
}

public class WordLetterController : MonoBehaviour
{
    private GameObject[] _tileColorGOs;

    private void Awake()
    {
        var colours = Scene.Child(transform, "Tile Colours");
        _tileColorGOs = Enum.GetNames(typeof(TileType)).Select(name => Scene.Child(colours.transform, name, typeof(TextMeshProUGUI))).ToArray();
    }

    public GameObject GetGOFromTileType(TileType tileType) => _tileColorGOs[(int)tileType];
}
