/*
 * Stand-in for the word game's characters, save slots, character select and collection screens,
 * which can't be had here. Each controller builds in Awake just the children that its scene
 * would hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Character.GetAllCharacters lists three fixed character types, and each screen builds what it
/// shows from that list, creating characters by type through Activator. CharacterSelectController
/// maps each listed type to whether SaveManager's unlocked characters hold it, and
/// SaveSlotController fills its tiles the same way from a SaveFile. CollectionCanvasController
/// builds its dropdown and eight cards in Awake and gathers the concrete Item types of Item's
/// assembly, sorted by name, in Start, so a dropdown change only finds items after Start has run.
/// Each change filters those items, resets the page to GameStatics.LastCollectionPageViewed and
/// shows that page; each card pins the listed character whose item has the same type.
/// </summary>
public enum Emotions { Happy, Calm, Angry }

public abstract class Character
{
    private readonly string name, artFileName;
    private readonly Item characterItem;
    private readonly bool isSecret;

    protected Character(string name, string steamAchievementName, string description, Item characterItem, string artFileName, Color uiColorA, Color uiColorB, Vector3 endScreenVictoryOffset, Vector3 endScreenDefeatOffset, List<Type> goodIntroItemTypes, Emotions myEmotion, bool isSecret = false, string secretUnlockCondition = "")
    {
        this.name = name;
        this.characterItem = characterItem;
        this.artFileName = artFileName;
        this.isSecret = isSecret;
    }

    public static List<Type> GetAllCharacters() => new List<Type> { typeof(Crystal), typeof(Amber), typeof(Jade) };

    public string GetName() => name;
    public bool IsSecret() => isSecret;
    public Item GetCharacterItem() => characterItem;

    public virtual Sprite GetCharacterSprite() => Resources.Load<Sprite>($"Piero/Players/{artFileName}/{artFileName}");
    public virtual RuntimeAnimatorController GetRuntimeAnimatorController() => Resources.Load<RuntimeAnimatorController>($"Piero/Players/{artFileName}/{artFileName}");
}

public class Crystal : Character
{
    public Crystal() : base("Crystal", "CRYSTAL", "Sees the next grid.", new CrystalBall(), "Crystal", Color.white, Color.white, Vector3.zero, Vector3.zero, new List<Type>(), Emotions.Calm) { }
}

public class Amber : Character
{
    public Amber() : base("Amber", "AMBER", "Keeps one tile.", new AmberPendant(), "Amber", Color.white, Color.white, Vector3.zero, Vector3.zero, new List<Type>(), Emotions.Happy) { }
}

public class Jade : Character
{
    public Jade() : base("Jade", "JADE", "Rerolls for free.", new JadeRing(), "Jade", Color.white, Color.white, Vector3.zero, Vector3.zero, new List<Type>(), Emotions.Angry) { }
}

public class CharacterSelectTile : MonoBehaviour
{
    public Character Character;
    public bool IsUnlocked;

    public void Populate(Character character, CharacterSelectController controller, bool isUnlocked)
    {
        Character = character;
        IsUnlocked = isUnlocked;
    }
}

public class CharacterSelectController : MonoBehaviour
{
    private Dictionary<Type, bool> _characters = new Dictionary<Type, bool>();
    /// <summary>The challenge the player is starting, if any.</summary>
    public ChallengeRun Challenge;

    public bool IsInChallenge() => Challenge != null;

    public Dictionary<Type, bool> GetCharacters()
    {
        _characters = Character.GetAllCharacters().ToDictionary(type => type, type => SaveManager.GetUnlockedCharacters().Contains(type));
        return _characters;
    }
}

public class SaveSlotController : MonoBehaviour
{
    private CharacterSelectTile[] _characterTiles;

    private void Awake()
    {
        var grid = Scene.Child(transform, "Characters", typeof(RectTransform), typeof(GridLayoutGroup));
        _characterTiles = Character.GetAllCharacters().Select(type => Scene.Child(grid.transform, type.Name, typeof(CharacterSelectTile)).GetComponent<CharacterSelectTile>()).ToArray();
    }

    public void Populate(SaveFile saveFile, bool isNewFile)
    {
        // Fills the tile of each of the game's own characters; tiles past them are left as they are.
        var characters = Character.GetAllCharacters();
        for (int i = 0; i < characters.Count; i++)
        {
            var character = (Character)Activator.CreateInstance(characters[i]);
            _characterTiles[i].Populate(character, null, saveFile.UnlockedCharacters.Contains(character.GetType()));
        }
    }
}

public class CollectionCard : MonoBehaviour
{
    public Item Item;
    /// <summary>The character whose item this card shows, pinned beside it.</summary>
    public Character PinnedCharacter;

    public void Populate(Item item)
    {
        Item = item;
        List<Character> characters = Character.GetAllCharacters().Select(type => (Character)Activator.CreateInstance(type)).ToList();
        PinnedCharacter = characters.Find(character => character.GetCharacterItem()?.GetType() == item.GetType());
    }
}

public class CollectionCanvasController : MonoBehaviour
{
    private const int ItemsPerPage = 8;
    private List<Item> AlphabeticalItems = new List<Item>();
    // New-item marks are not kept by the stand-in, so the New filter hides nothing.
    private bool OnlyShowNewItems, OnlyShowUnlockedItems, OnlyShowUnlockableItems;
    private int _pageNumber = 1, _totalPages;
    private List<Item> _itemsToDisplay = new List<Item>();
    private TMP_Dropdown _dropdown;
    private CollectionCard[] _cards;

    private void Awake()
    {
        _dropdown = Scene.Child(transform, "Filter", typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
        _dropdown.AddOptions(new List<string> { "All", "New", "Unlocked", "Unlockable" });
        _dropdown.onValueChanged.AddListener(_ => OnDropdownValueChangedCallback(_dropdown));
        _cards = Enumerable.Range(0, ItemsPerPage).Select(i => Scene.Child(transform, "Card", typeof(CollectionCard)).GetComponent<CollectionCard>()).ToArray();
    }

    private void Start()
    {
        AlphabeticalItems = typeof(Item).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Item)) && !type.IsAbstract)
            .Select(type => (Item)Activator.CreateInstance(type)).OrderBy(item => item.Name).ToList();
    }

    private void OnDropdownValueChangedCallback(TMP_Dropdown change)
    {
        OnlyShowNewItems = change.value == 1;
        OnlyShowUnlockedItems = change.value == 2;
        OnlyShowUnlockableItems = change.value == 3;
        _pageNumber = GameStatics.LastCollectionPageViewed;
        _itemsToDisplay = AlphabeticalItems.Where(item => (!OnlyShowUnlockedItems || SaveManager.IsItemUnlocked(item.GetType()))
            && (!OnlyShowUnlockableItems || GameStatics.IsUnlockRequired(item.GetType()))).ToList();
        _totalPages = (int)Mathf.Ceil((float)_itemsToDisplay.Count / ItemsPerPage);
        Populate();
    }

    /// <summary>Shows the current page's items on the cards and hides the cards left over.</summary>
    public void Populate()
    {
        var page = _itemsToDisplay.Skip((_pageNumber - 1) * ItemsPerPage).Take(ItemsPerPage).ToList();
        for (int i = 0; i < _cards.Length; i++)
        {
            _cards[i].gameObject.SetActive(i < page.Count);
            if (i < page.Count) _cards[i].Populate(page[i]);
        }
    }
}
