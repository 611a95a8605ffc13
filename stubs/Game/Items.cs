/*
 * Stand-in for the word game's items, player and run-wide statics, which can't be had here. Every
 * concrete Item has a parameterless constructor, since the game and CWAPI create them all by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nickeltin.SDF.Runtime;
using UnityEngine;

public abstract class Item
{
    public abstract string Name { get; }
    public bool IsFoil;
    public List<ItemSpriteData> SpriteData = new List<ItemSpriteData>();

    public virtual Sprite GetCurrentSprite() => SpriteData.FirstOrDefault()?.ItemSprite;
    public virtual SDFSpriteMetadataAsset GetCurrentSDFSprite() => null;
}

public enum ItemSpriteUsage { Default, GhostBatteriesData }

public enum BatteriesDisplayType { Default, Ambulance }

public class ItemSpriteData
{
    public ItemSpriteUsage Usage;
    public string Name;
    public Sprite ItemSprite;

    public ItemSpriteData(ItemSpriteUsage usage, string name)
    {
        Usage = usage;
        Name = name;
    }
}

public class Hourglass : Item { public override string Name => "Hourglass"; }
public class CrystalBall : Item { public override string Name => "Crystal Ball"; }
public class AmberPendant : Item { public override string Name => "Amber Pendant"; }
public class JadeRing : Item { public override string Name => "Jade Ring"; }

public class Player
{
    public List<Item> Inventory = new List<Item>();

    public void AddItemToInventory(Item item) => Inventory.Add(item);

    public List<Item> GetUnpackedItemsOfType(Type itemType, bool includeSubclasses)
    {
        return Inventory.Where(item => includeSubclasses ? itemType.IsInstanceOfType(item) : item.GetType() == itemType).ToList();
    }
}

public class InventoryVisualController
{
    public List<Item> ShownItems = new List<Item>();

    public void PopulateAll() => ShownItems = new List<Item>(GameStatics.GetPlayer().Inventory);
}

public class CharacterInfoPanel
{
    public static InventoryVisualController SingletonInventoryVisualController = new InventoryVisualController();
}

public class ItemPools
{
    private List<Type> _unlockedItemsTypes = new List<Type>();
    public List<Type> Pool = new List<Type>();

    public void AddItemsToPools(List<Type> itemTypes) => Pool.AddRange(itemTypes);
}

public static class GameStatics
{
    private static readonly Player player = new Player();
    public static int SaveSlot = 1;
    public static string SaveDirectory = "Saves";
    public static int LastCollectionPageViewed = 1;
    public static RunProgress CurrentRun;

    public static Player GetPlayer() => player;

    /// <summary>Items that a challenge unlocks must be unlocked before they are offered.</summary>
    public static bool IsUnlockRequired(Type itemType) => ChallengeRuns.ItemUnlocks.ContainsValue(itemType);
}

internal static class Scene
{
    // A new object under the given parent, as the game's scenes hold them.
    internal static GameObject Child(Transform parent, string name, params Type[] components)
    {
        var child = new GameObject(name, components);
        child.transform.parent = parent;
        return child;
    }
}
