/*
 * Stand-in for the word game's challenges, save files, main menu and developer console, which
 * can't be had here. A slot's save is a text file of tab-separated lines under the persistent
 * data folder; its ascension table is read back through FullSerializer's dictionary converter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FullSerializer;
using FullSerializer.Internal;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// SaveManager keeps one SaveFile in a static field. LoadSaveFromFile replaces it with a new one
/// and, if the slot's file exists, adds the type on each tab-separated line to the set its first
/// field names; ascension lines go through fsDictionaryConverter into the table, which already
/// holds Crystal at -1. SaveFileToFile writes the sets back in the same line form, and slot 0
/// stands for GameStatics.SaveSlot. SetChallengeComplete also unlocks the item mapped to that
/// challenge in ChallengeRuns.ItemUnlocks. The console's give command looks up the type by its full
/// name in Item's assembly only, adds a new one to the player and refreshes the inventory view.
/// </summary>
public abstract class ChallengeRun
{
    public abstract string ChallengeName { get; }
}

public class HourglassChallenge : ChallengeRun
{
    public override string ChallengeName => "Against the Clock";
}

public static class ChallengeRuns
{
    /// <summary>Each challenge and the item that finishing it unlocks.</summary>
    public static Dictionary<Type, Type> ItemUnlocks = new Dictionary<Type, Type> { { typeof(HourglassChallenge), typeof(Hourglass) } };
}

public class ChallengesCanvasController : MonoBehaviour
{
    private RectTransform _contentRT;

    private void Awake()
    {
        _contentRT = (RectTransform)Scene.Child(transform, "Content", typeof(RectTransform), typeof(GridLayoutGroup)).transform;
    }

    public void Start()
    {
        foreach (var challengeType in ChallengeRuns.ItemUnlocks.Keys)
            Scene.Child(_contentRT, challengeType.Name);
    }
}

public class SaveFile
{
    public HashSet<Type> UnlockedItems = new HashSet<Type>();
    public HashSet<Type> UnlockedCharacters = new HashSet<Type> { typeof(Crystal) };
    public HashSet<Type> CompletedChallenges = new HashSet<Type>();
    public Dictionary<Type, int> CharacterHighestCompletedAscensions = new Dictionary<Type, int> { { typeof(Crystal), -1 } };
}

public static class SaveManager
{
    private static SaveFile _saveFile = new SaveFile();

    private static string GetPath(int slotIndex)
    {
        return Path.Combine(Application.persistentDataPath, GameStatics.SaveDirectory, $"slot_{(slotIndex == 0 ? GameStatics.SaveSlot : slotIndex)}.txt");
    }

    public static void LoadSaveFromFile(int slotIndex)
    {
        GameStatics.SaveSlot = slotIndex;
        _saveFile = new SaveFile();
        string path = GetPath(slotIndex);
        if (!File.Exists(path)) return;

        var ascensions = new fsData();
        foreach (var parts in File.ReadAllLines(path).Select(line => line.Split('\t')))
        {
            // A type that no longer loads reads as null.
            var type = Type.GetType(parts[1]);
            switch (parts[0])
            {
                case "Item": _saveFile.UnlockedItems.Add(type); break;
                case "Character": _saveFile.UnlockedCharacters.Add(type); break;
                case "Challenge": _saveFile.CompletedChallenges.Add(type); break;
                case "Ascension": ascensions.Entries.Add(new KeyValuePair<object, object>(type, int.Parse(parts[2]))); break;
            }
        }
        object ascensionTable = _saveFile.CharacterHighestCompletedAscensions;
        new fsDictionaryConverter().TryDeserialize(ascensions, ref ascensionTable, typeof(Dictionary<Type, int>));
    }

    public static void SaveFileToFile(int slotIndex)
    {
        string path = GetPath(slotIndex);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, _saveFile.UnlockedItems.Select(type => "Item\t" + type.AssemblyQualifiedName)
            .Concat(_saveFile.UnlockedCharacters.Select(type => "Character\t" + type.AssemblyQualifiedName))
            .Concat(_saveFile.CompletedChallenges.Select(type => "Challenge\t" + type.AssemblyQualifiedName))
            .Concat(_saveFile.CharacterHighestCompletedAscensions.Select(entry => $"Ascension\t{entry.Key.AssemblyQualifiedName}\t{entry.Value}")));
    }

    public static void ResetSave(int slotIndex)
    {
        _saveFile = new SaveFile();
        SaveFileToFile(slotIndex);
    }

    public static bool IsItemUnlocked(Type itemType) => !GameStatics.IsUnlockRequired(itemType) || _saveFile.UnlockedItems.Contains(itemType);

    public static List<Type> GetUnlockedCharacters() => new List<Type>(_saveFile.UnlockedCharacters);

    public static bool IsCharacterUnlocked(Character character) => _saveFile.UnlockedCharacters.Contains(character.GetType());

    public static int GetHighestCompletedAscension(Type characterType) => _saveFile.CharacterHighestCompletedAscensions[characterType];

    public static void SetChallengeComplete(Type challengeType)
    {
        _saveFile.CompletedChallenges.Add(challengeType);
        if (ChallengeRuns.ItemUnlocks.TryGetValue(challengeType, out var itemType))
            _saveFile.UnlockedItems.Add(itemType);
    }

    public static bool IsChallengeComplete(Type challengeType) => _saveFile.CompletedChallenges.Contains(challengeType);

    public static bool IsChallengeComplete(ChallengeRun challenge) => _saveFile.CompletedChallenges.Contains(challenge.GetType());
}

public class MainMenuOptionsController : MonoBehaviour
{
    private GameObject _continueGO;

    private void Awake()
    {
        _continueGO = Scene.Child(transform, "Resume", typeof(Button), typeof(Image));
        Scene.Child(_continueGO.transform, "Icon", typeof(Image));
    }

    /// <summary>Resume is offered while a run is in progress.</summary>
    public void Start() => _continueGO.SetActive(GameStatics.CurrentRun != null);
}

public class ConsoleController : MonoBehaviour
{
    public bool IsOn;
    private TMP_InputField _inputField;

    private void Awake()
    {
        _inputField = Scene.Child(transform, "Input", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        _inputField.gameObject.SetActive(false);
    }

    private void OnOrOff() => _inputField.gameObject.SetActive(IsOn);

    private void TryExecuteCommand(string command)
    {
        string[] args = command.Split(' ');
        if (args[0] == "give") GiveItem(args);
        else Debug.Log("Unknown command: " + args[0]);
    }

    private void GiveItem(string[] args)
    {
        Type itemType = args.Length > 1 ? typeof(Item).Assembly.GetType(args[1]) : null;
        if (itemType == null || !itemType.IsSubclassOf(typeof(Item)))
        {
            Debug.Log("No such item: " + string.Join(" ", args.Skip(1)));
            return;
        }
        GameStatics.GetPlayer().AddItemToInventory((Item)Activator.CreateInstance(itemType));
        CharacterInfoPanel.SingletonInventoryVisualController.PopulateAll();
    }
}
