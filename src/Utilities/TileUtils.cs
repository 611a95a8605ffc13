/*
 * Registers modded tile types by giving each new ModdedTileType subclass a TileType value from a
 * running counter. Values follow discovery order across the plugins' assemblies. A type's number
 * therefore depends on where it falls among the other loaded tile types. GetTileType<T> looks up
 * the value assigned to a given subclass.
 */
using CWAPI.Tiles;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CWAPI.Utilities
{
    public static class TileUtils
    {
        public static List<ModdedTileType> ModdedTileTypes = new List<ModdedTileType>();

        public static GameObject DefaultTileObject;

        public static void PopulateModdedTileTypes()
        {
            ModdedTileTypes = new List<ModdedTileType>();
            // The first new tile type gets 12, the next 13, and so on; a duplicate type is skipped
            // without using a number.
            int expectedID = 12;

            foreach (var assembly in Plugin.loadedPlugins.Values.Where(info => info.Instance != null).Select(info => info.Instance.GetType().Assembly).Distinct())
            {
                var allTileTypes = assembly.GetTypes()
                    .Where(type => type.IsClass && !type.IsAbstract && type.IsSubclassOf(typeof(ModdedTileType)))
                    .ToList();

                foreach (Type tileType in allTileTypes)
                {
                    if (!ModdedTileTypes.Exists(tile => tile.GetType() == tileType))
                    {
                        var newTile = (ModdedTileType)Activator.CreateInstance(tileType);
                        // The post-increment assigns the current value, then advances the counter
                        // for the next type.
                        newTile.tileType = (TileType)expectedID++;
                        ModdedTileTypes.Add(newTile);
                    }
                }
            }

            if (ModdedTileTypes.Count > 0)
                Plugin.Log.LogInfo($"Modded Tiles Found: {
                    string.Join("\n", ModdedTileTypes.Select(tile => tile.TileName + tile.tileType))}");
            else Plugin.Log.LogWarning("No Modded Tiles Found");
        }
        public static TileType GetTileType<T>() where T : ModdedTileType
        {
            // Falls back to TileType 0 when T has no registered instance, for example before
            // PopulateModdedTileTypes has run.
            return ModdedTileTypes.FirstOrDefault(t => t.GetType() == typeof(T))?.tileType ?? 0;
        }
    }
}
