/*
 * BepInEx entry point that sets up the framework. Awake stores the instance, applies every Harmony
 * patch class in this assembly and takes the chainloader's table of loaded plugins. It also
 * prefills the Console reflection handles. Start then scans the plugins' assemblies for modded
 * items, tiles, characters and challenges, and sets up modded save files. Update forwards each
 * frame to the console hotkey handler.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using CWAPI.Challenges;
using CWAPI.Characters;
using CWAPI.Items;
using CWAPI.Tiles;
using CWAPI.Utilities;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace CWAPI
{
    [BepInPlugin("ElneNo.CursedAPI", "Cursed Words API", "0.1.1")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        /// <summary>
        /// Reads through Instance, so any log call made before Awake assigns Instance throws a
        /// NullReferenceException.
        /// </summary>
        public static ManualLogSource Log => Instance.Logger;

        /// <summary>
        /// Replaced in Awake by Chainloader.PluginInfos. Every Utils scan finds mod assemblies
        /// through this table.
        /// </summary>
        public static Dictionary<string,PluginInfo> loadedPlugins = new();

        private void Awake()
        {
            Instance = this;
            Log.LogInfo("Starting API");

            Harmony harmony = new Harmony("ElneNo.CursedAPI");

            try
            {
                // If patching throws, the assignment below is skipped, loadedPlugins stays empty
                // and every scan in Start finds nothing.
                harmony.PatchAll();

                loadedPlugins = Chainloader.PluginInfos;

                // Example: a count of 1 logs "1 Mod:", a count of 3 logs "3 Mods:".
                Log.LogWarning($"Currently Loading {loadedPlugins.Count} Mod{(loadedPlugins.Count == 1 ? "" : "s")}:");
                foreach (var info in loadedPlugins.Values)
                {
                    Log.LogWarning(info.Metadata.Name);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e);
            }

            Console.onOrOffMethod = typeof(ConsoleController).GetMethod("OnOrOff", BindingFlags.Instance | BindingFlags.NonPublic);
            Console.tryExecuteCommandMethod = typeof(ConsoleController).GetMethod("TryExecuteCommand", BindingFlags.Instance | BindingFlags.NonPublic);
            Console.inputFieldField = typeof(ConsoleController).GetField("_inputField", BindingFlags.Instance | BindingFlags.NonPublic);
            Console.Instance = new Console();
        }

        private void Start()
        {
            ItemUtils.PopulateModdedItems();
            TileUtils.PopulateModdedTileTypes();
            CharacterUtils.PopulateModdedCharacters();
            ChallengeUtils.PopulateModdedChallenges();
            //Mod Save Shit
            Saves.ModdedSaveManager.InitiateModdedSaveFiles();
        }

        private void Update()
        {
            Console.Instance.UpdateConsole();
        }
    }
}
