/*
 * Discovers modded items and wires them into the game through Harmony patches. PopulateModdedItems
 * fills ModdedItems, then FullItemsList with those items plus an instance of every concrete Item
 * subclass in the game's assembly. The patches read ModdedItems, so they reflect the latest scan.
 * They add a "Modded" option and the items to the collection screen, and filter that screen to
 * modded items at dropdown index 4. IsItemUnlocked follows each item's IsUnlocked, and the items
 * are put into the pools with the unlocked list kept in step. The console give command also
 * accepts modded item names.
 */
using BepInEx.Bootstrap;
using CWAPI.Items;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace CWAPI.Utilities {
    public static class ItemUtils
    {
        public static List<ModdedItem> ModdedItems = new List<ModdedItem>();
        /// <summary>
        /// Modded instances come first, then base items.
        /// </summary>
        public static List<Item> FullItemsList = new List<Item>();

        public static void PopulateModdedItems()
        {
            ModdedItems = new List<ModdedItem>();
            
            foreach (var assembly in Plugin.loadedPlugins.Values.Where(info => info.Instance != null).Select(info => info.Instance.GetType().Assembly).Distinct())
            {
                var allItemTypes = assembly.GetTypes()
                    .Where(type => type.IsClass && !type.IsAbstract && type.IsSubclassOf(typeof(ModdedItem)))
                    .ToList();
                foreach (Type itemType in allItemTypes)
                    if (!ModdedItems.Exists(item => item.GetType() == itemType))
                        ModdedItems.Add((ModdedItem)Activator.CreateInstance(itemType));
            }

            if (ModdedItems.Count > 0)
                Plugin.Log.LogInfo($"Modded Items Found: {
                    string.Join("\n", ModdedItems.Select(item => item.Name + item))}");
            else Plugin.Log.LogWarning("No Modded Items Found");

            FullItemsList = new List<Item>(ModdedItems);
            // Every concrete Item subclass in Item's own assembly is created through its
            // parameterless constructor; a type without one throws and ends the build.
            FullItemsList.AddRange(Assembly.GetAssembly(typeof(Item)).GetTypes()
                .Where(type => 
                    type.IsClass 
                    && !type.IsAbstract 
                    && type.IsSubclassOf(typeof(Item)))    
                .Select(item => (Item)Activator.CreateInstance(item)));
        }

        [HarmonyPatch(typeof(CollectionCanvasController), "Start")]
        public static class AddItemsToCollection_Patch
        {
            /// <summary>
            /// The triple-underscore parameter is Harmony's ref to the private AlphabeticalItems
            /// field, so the reassignment below writes the sorted list back into the controller.
            /// </summary>
            public static void Postfix(ref CollectionCanvasController __instance, ref List<Item> ___AlphabeticalItems)
            {
                // Appends to the first TMP_Dropdown found under the controller, after its existing
                // options.
                __instance.gameObject.GetComponentInChildren<TMP_Dropdown>().AddOptions(new List<string>() { "Modded" });
                ___AlphabeticalItems.AddRange(ModdedItems);
                // Sorting by Name mixes modded and base items into one alphabetical order.
                ___AlphabeticalItems = ___AlphabeticalItems.OrderBy(item => item.Name).ToList();
            }
        }

        [HarmonyPatch(typeof(CollectionCanvasController), "OnDropdownValueChangedCallback")]
        public static class OnlyShowModdedItems
        {
            /// <summary>
            /// Four underscores inject private fields whose names start with an underscore, such as
            /// _pageNumber.
            /// </summary>
            public static void Postfix(ref CollectionCanvasController __instance,
                ref List<Item> ___AlphabeticalItems,
                TMP_Dropdown change,
                ref bool ___OnlyShowNewItems, 
                ref bool ___OnlyShowUnlockedItems, 
                ref bool ___OnlyShowUnlockableItems,
                ref int ____pageNumber,
                ref List<Item> ____itemsToDisplay,
                ref int ____totalPages)
            {
                try
                {
                    // Runs after the game's own handler, so for index 4 these assignments override
                    // whatever it set.
                    if (change.value == 4)
                    {
                        Plugin.Log.LogInfo(change.value);

                        // All three filters are cleared so the modded filter alone decides what is
                        // shown.
                        ___OnlyShowNewItems = false;
                        ___OnlyShowUnlockableItems = false;
                        ___OnlyShowUnlockedItems = false;
                        ____pageNumber = 1;
                        GameStatics.LastCollectionPageViewed = 1;

                        ____itemsToDisplay = ___AlphabeticalItems.Where(item => item is ModdedItem).ToList();
                        // Eight items per page, rounded up: 17 modded items give 3 pages, and none
                        // give 0.
                        ____totalPages = (int)Mathf.Ceil((float)____itemsToDisplay.Count / 8);

                        __instance.Populate();
                    }
                }
                catch (Exception e) {
                    // Any exception is logged here and does not leave the dropdown callback.
                    Plugin.Log.LogFatal(e);
                }
            }
        }

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.IsItemUnlocked), new Type[] { typeof(Type) })]
        public static class ProperlyLockItemViz
        {
            public static void Postfix(Type itemType, ref bool __result)
            {
                // Only ModdedItem subclasses are touched; a subclass not in ModdedItems keeps the
                // game's result.
                if (itemType.IsSubclassOf(typeof(ModdedItem)))
                {
                    var item = ModdedItems.FirstOrDefault(i => i.GetType() == itemType);
                    if (item == null) return;
                    __result = item.IsUnlocked;
                }
            }
        }

        [HarmonyPatch(typeof(ItemPools), "AddItemsToPools", new Type[] { typeof(List<Type>) })]
        public static class AddItemsToPools_Patch
        {
            // Edits both the type list passed in and the private _unlockedItemsTypes field before
            // the original method runs.
            public static void Prefix(ref List<Type> itemTypes, ref List<Type> ____unlockedItemsTypes)
            {
                foreach (ModdedItem item in ModdedItems)
                {
                    try
                    {
                        // The return value is discarded. A throw is logged under the item's name
                        // and the item is still added to the pools.
                        item.GetCurrentSprite();
                    }
                    catch (Exception ex) { 
                        Plugin.Log.LogError(item.Name + ":");
                        Plugin.Log.LogError(ex);
                    }
                    var itemType = item.GetType();
                    // Removing every entry first and then adding at most one keeps the unlocked
                    // list matching IsUnlocked without duplicates on repeated calls.
                    ____unlockedItemsTypes.RemoveAll(unlockedItemType => unlockedItemType == itemType);
                    if (item.IsUnlocked) ____unlockedItemsTypes.Add(itemType);
                    if (!itemTypes.Contains(itemType)) itemTypes.Add(itemType);
                }
            }
        }

        [HarmonyPatch(typeof(ConsoleController), "GiveItem", new Type[] { typeof(string[]) })]
        public static class AddItemsToConsolePool_Patch
        {
            // Returning false skips the original GiveItem once a modded item is given; every other
            // path returns true and the original still runs after it.
            public static bool Prefix(ref string[] args)
            {
                // With one element there is no item argument at args[1].
                if (args.Length == 1) return true;

                // Without an assembly-qualified name, Type.GetType searches only the calling
                // assembly and mscorlib.
                Type itemType = Type.GetType(args[1]);

                if (itemType == null)
                {
                    Plugin.Log.LogDebug("Console Error: Type Is Null. Testing With Extension:");

                    var itemName = args[1];
                    // Spaces in names are typed as hyphens, and the match is case-sensitive: an
                    // item named "Lucky Coin" matches the argument "Lucky-Coin".
                    if (ItemUtils.ModdedItems.Any(item => item.Name.Replace(" ", "-") == itemName))
                    {
                        // If two items map to the same hyphenated name, the first in ModdedItems
                        // wins.
                        itemType = ItemUtils.ModdedItems.FirstOrDefault(item => item.Name.Replace(" ", "-") == itemName).GetType();

                        if (itemType != null && itemType.IsSubclassOf(typeof(Item))) {

                            // A fresh instance is given, not the shared one held in ModdedItems.
                            Item itemInstance = (Item)Activator.CreateInstance(itemType);

                            // Only "-f" or "-foil" as the third argument sets foil; any other
                            // value is ignored.
                            if (args.Length >= 3)
                                if(args[2] == "-f" || args[2] == "-foil")
                                    itemInstance.IsFoil = true;

                            GameStatics.GetPlayer().AddItemToInventory(itemInstance);
                            // Refreshes the inventory display so the new item appears.
                            CharacterInfoPanel.SingletonInventoryVisualController.PopulateAll();
                            Plugin.Log.LogDebug("Gave Item: " + itemInstance.Name);
                            return false;
                        }
                    } else Plugin.Log.LogError("Item Not Found Even In Modded Items");
                }
                return true;
            }
        }
    }
}
