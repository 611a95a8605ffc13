/*
 * Keeps a second save file for each slot beside the game's own, filled from the registered
 * plugins, items, characters and challenges. Harmony postfixes tie it to the vanilla cycle.
 * Loading a slot parses the matching file into the shared static ModSaveFile, saving a slot
 * rewrites the file from that instance, and resetting swaps in a blank instance before reloading.
 * Files must exist before loading, and InitiateModdedSaveFiles creates empty ones for slots 1 to
 * 3. The main-menu patch reads ModSaveFile, so a slot must already be loaded.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CWAPI.Saves
{
    public class ModdedSaveManager
    {
        /// <summary>
        /// The modded save in use, shared by every patch here and by challenge completion; each
        /// load or reset replaces it.
        /// </summary>
        public static ModdedSaveFile ModSaveFile;


        //Creates Modded Save Files for all vanilla save files if they do not exist
        public static void InitiateModdedSaveFiles()
        {
            // An existing file is left untouched; an empty one gets defaults when it is loaded.
            for (int i = 1; i < 4; i++)
            {
                if (!System.IO.File.Exists(GetSaveFilePath(i)))
                {
                    CreateSave(i);
                }
            }
        }

        //Returns location of modded save file based on the vanilla save file's location
        public static string GetSaveFilePath(int slotIndex)
        {
            //This is done so that modded save files are contained in their own seperate location! Do not change!
            string moddedDirectory = System.IO.Path.Combine(Application.persistentDataPath, "Saves");
            moddedDirectory = System.IO.Path.Combine(moddedDirectory, "Local");

            if (!System.IO.Directory.Exists(moddedDirectory))
            {
                System.IO.Directory.CreateDirectory(moddedDirectory);
            }

            // Only slotIndex fills the name, and 0 means the current GameStatics.SaveSlot. Slot 2
            // gives "slot_2_modded.txt" in Saves/Local under Unity's persistent data folder, which
            // is created on demand above.
            return System.IO.Path.Combine(moddedDirectory, string.Format("slot_{0}_modded.txt", slotIndex == 0 ? GameStatics.SaveSlot : slotIndex));
        }

        //Simply creates a new save file on the path designated if there is none
        public static void CreateSave(int slotIndex = 0)
        {
            // File.Create truncates any existing file; disposing the stream at once frees the
            // handle so the file can be read or written straight away.
            System.IO.File.Create(GetSaveFilePath(slotIndex)).Dispose();
        }

        public static void SaveToFile(ModdedSaveFile moddedSaveFile, int slotIndex = 0, bool UpdateToCurrent = true)
        {
            // The load path passes false because it has just called UpdateCurrentToThis on the
            // fresh instance.
            if (UpdateToCurrent)
            {
                moddedSaveFile.UpdateToCurrent();
            }

            string path = GetSaveFilePath(slotIndex);
            string fileContents = "";



            // The file is rebuilt in full on every save, one line per entry, so only what is
            // registered now is written. A bool prints as True or False, so an unlocked character
            // X becomes "[CHAR | True] X".
            foreach (var plugin in Plugin.loadedPlugins)
            {
                fileContents += string.Format("[PLUG | {0}] {1}\n", plugin.Value.Metadata.Version, plugin.Key);
            }
            foreach (var item in CWAPI.Utilities.ItemUtils.ModdedItems)
            {
                // A type missing from the dictionary is written as False.
                fileContents += string.Format("[ITEM | {0}] {1}\n", moddedSaveFile.ModdedItemsDictionary.ContainsKey(item.GetType()) && moddedSaveFile.ModdedItemsDictionary[item.GetType()], item.Name);
            }
            foreach (var mchar in CWAPI.Utilities.CharacterUtils.ModdedCharacters)
            {
                bool isUnlocked = moddedSaveFile.ModdedCharactersDictionary.TryGetValue(mchar.GetType(), out bool boolean) && boolean;

                fileContents += string.Format("[CHAR | {0}] {1}\n", isUnlocked, mchar.GetName());
            }
            foreach (var chal in CWAPI.Utilities.ChallengeUtils.ModdedChallenges)
            {
                bool isCompleted = moddedSaveFile.ModdedChallengesDictionary.TryGetValue(chal.GetType(), out bool boolean) && boolean;

                fileContents += string.Format("[CHAL | {0}] {1}\n", isCompleted, chal.ChallengeName);
            }
            Plugin.Log.LogInfo($"File Contents:\n{fileContents}");

            System.IO.File.WriteAllText(path, fileContents);
        }

        //Creates a modded save file instance based on the contents of a path
        public static void LoadSaveFromFile(int slotIndex = 0, bool newFile = true)
        {
            //Checks if file is empty, and if it is then just create a new modded save file, save it, and then return this file
            //This is done so that we don't cause errors by indexing null save files if the save file can't be found
            if (System.IO.File.ReadAllText(GetSaveFilePath(slotIndex)).Count() == 0)
            {
                // An empty file first gets a default instance written into it. Control then falls
                // through, so both cases end by parsing the file. ReadAllText above throws if the
                // file is missing.
                ModSaveFile = new(0, false);
                ModSaveFile.UpdateCurrentToThis();
                SaveToFile(ModSaveFile, slotIndex, false);
            }
            ModSaveFile = ModdedSaveFile.GetSaveFromPath(GetSaveFilePath(slotIndex));
            ModSaveFile.UpdateCurrentToThis();
        }


        #region Saving and Loading with the rest of the vanilla save files
        //Loads Modded Save File with the vanilla save file
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadSaveFromFile))]
        public static class LoadFromFile
        {
            /// <summary>
            /// Runs after the game has loaded its own slot, with the same slot index.
            /// </summary>
            public static void Postfix(int slotIndex)
            {
                LoadSaveFromFile(slotIndex);
            }
        }

        //Saves the Modded Save File to file
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SaveFileToFile))]
        public static class SaveFileToFile
        {
            public static void Postfix(int slotIndex)
            {
                // Runs after the game writes its slot, so both files are saved together.
                SaveToFile(ModSaveFile, slotIndex);
            }
        }

        //Resets Modded Save File and Reloads it
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.ResetSave))]
        public static class ResetModdedSave
        {
            /// <summary>
            /// The prefix swaps in a blank instance before the game resets the slot; the postfix
            /// then reloads from the slot's modded file.
            /// </summary>
            public static void Prefix(int slotIndex)
            {
                Plugin.Log.LogInfo("Resetting Modded Save: " + slotIndex);
                ModSaveFile = new ModdedSaveFile(0, false);
                ModSaveFile.UpdateCurrentToThis();
            }
            public static void Postfix(int slotIndex)
            {
                LoadSaveFromFile(slotIndex);
            }
        }
        #endregion

        [HarmonyPatch(typeof(MainMenuOptionsController), nameof(MainMenuOptionsController.Start))]
        public static class DontResumeOnMismatchedMods
        {
            public static void Postfix(ref GameObject ____continueGO)
            {
                // Only an active Resume button is changed. Its Button component is disabled so
                // clicks do nothing, and each child image is halved in brightness with alpha kept,
                // so white (1,1,1,1) becomes (0.5,0.5,0.5,1). ____continueGO is Harmony's
                // injection of the private _continueGO field.
                if (____continueGO.activeSelf && !ModSaveFile.canResumeGame)
                {
                    ____continueGO.GetComponentInChildren<Button>().enabled = false;
                    foreach (var image in ____continueGO.GetComponentsInChildren<Image>())
                    {
                        image.color = new(image.color.r * 0.5f, image.color.g * 0.5f, image.color.b * 0.5f, image.color.a);
                    }
                }
            }
        }
    }
}
