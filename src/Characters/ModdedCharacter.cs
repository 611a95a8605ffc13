/*
 * Lets add-on characters appear in the save-slot preview and on the character select screen,
 * report themselves unlocked through their own IsUnlocked rule, and take part in ascension
 * tracking. A subclass may leave its sprite and animator null and fall back to a built-in
 * resource. Postfixes add modded types to the game's unlocked list and to the select dictionary.
 * In the slot preview, a vanilla tile is cloned for each modded character and the grid is rescaled
 * to fit. A prefix seeds ascension entries before the game reads them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using UnityEngine.UI;
using System.Linq;
using CWAPI.Utilities;
using System.Reflection.Emit;

namespace CWAPI.Characters
{
    public abstract class ModdedCharacter : Character
    {
        public virtual Sprite CharacterSprite { get { return null; } }
        public virtual RuntimeAnimatorController CharacterAnimator { get { return null; } }

        public ModdedCharacter(string name, string steamAchievementName, string description, Item characterItem, string artFileName, Color uiColorA, Color uiColorB, Vector3 endScreenVictoryOffset, Vector3 endScreenDefeatOffset, List<Type> goodIntroItemTypes, Emotions myEmotion, bool isSecret = false, string secretUnlockCondition = "") : base(name, steamAchievementName, description, characterItem, artFileName, uiColorA, uiColorB, endScreenVictoryOffset, endScreenDefeatOffset, goodIntroItemTypes, myEmotion, isSecret, secretUnlockCondition)
        {
        }

        public override Sprite GetCharacterSprite()
        {
            if (CharacterSprite == null)
            {
                // Used when the subclass supplies no sprite, so a character is always drawn; the
                // animator below falls back the same way.
                return Resources.Load<Sprite>("Piero/Players/Crystal/Crystal");
            }

            return CharacterSprite;
        }

        public override RuntimeAnimatorController GetRuntimeAnimatorController()
        {
            if (CharacterAnimator == null)
            {
                return Resources.Load<RuntimeAnimatorController>("Piero/Players/Crystal/Crystal");
            }
            return CharacterAnimator;
        }

        #region Get Characters
        [HarmonyPatch(typeof(SaveSlotController), nameof(SaveSlotController.Populate), [typeof(SaveFile), typeof(bool)])]
        public static class ReplaceMiniCharacterImages
        {
            public static void Postfix(SaveFile saveFile, bool isNewFile, ref CharacterSelectTile[] ____characterTiles)
            {
                // Slots for new files are left as the game builds them.
                if (isNewFile)
                {
                    return;
                }
                // A slot populated again already holds its clones, so nothing is cloned or
                // rescaled twice.
                if (____characterTiles.Any(tile => tile.name == "ModdedCharacterTile")) return;

                foreach (var characterTile in ____characterTiles)
                {
                    // Tiles are hidden while the list is rebuilt and shown again afterwards. The
                    // private array is replaced through the ref, so the controller keeps the
                    // vanilla tiles plus one clone per modded character.
                    characterTile.gameObject.SetActive(false);
                }

                ____characterTiles = CreateCharacterTiles(____characterTiles, ____characterTiles[0].transform.parent.gameObject).ToArray();

                foreach (var characterTile in ____characterTiles)
                {
                    characterTile.gameObject.SetActive(true);
                }
            }

            private static List<CharacterSelectTile> CreateCharacterTiles(CharacterSelectTile[] vanillaTiles, GameObject tileParent)
            {
                var tiles = new List<CharacterSelectTile>(vanillaTiles);
                // At least one vanilla tile must exist; it is cloned as the template under the
                // same grid parent.
                var vanillaTileGO = tiles[0].gameObject;


                foreach (var moddedCharacter in CharacterUtils.ModdedCharacters)
                {
                    var tileGO = UnityEngine.Object.Instantiate(vanillaTileGO, tileParent.transform, false);
                    tileGO.name = "ModdedCharacterTile";
                    var moddedTile = tileGO.GetComponentInChildren<CharacterSelectTile>();

                    moddedTile.Populate(moddedCharacter, null, true);
                    tiles.Add(moddedTile);
                }
                // The tile count is divided by four and rounded up, and cell size is scaled by 3
                // over that number. 12 tiles give 3 and keep their size, 13 give 4 and shrink to
                // 0.75, and 8 give 2 and grow by 1.5. Flexible drops any fixed column count so the
                // grid can reflow.
                var newColumnNum = Mathf.Ceil(tiles.Count / 4f);
                var gridLayoutGroup = tileParent.GetComponent<GridLayoutGroup>();
                gridLayoutGroup.constraint = GridLayoutGroup.Constraint.Flexible;
                gridLayoutGroup.cellSize *= 3 / newColumnNum;

                return tiles;
            }
        }

        [HarmonyPatch(typeof(CharacterSelectController), nameof(CharacterSelectController.GetCharacters))]
        public static class AddCharactersToSelectScreen
        {
            /// <summary>
            /// First priority, so later postfixes already see the modded entries.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            public static void Postfix(ref Dictionary<Type, bool> ____characters, ref CharacterSelectController __instance)
            {
                //Adds each modded character to the character select menu, leaving out secret ones during challenges
                foreach (var character in CharacterUtils.ModdedCharacters)
                {
                    // The value says whether the type is in GetUnlockedCharacters, which the patch
                    // below extends. Dictionary.Add throws if the type is already a key. During a
                    // challenge, secret characters are removed again at once.
                    ____characters.Add(character.GetType(), SaveManager.GetUnlockedCharacters().Contains(character.GetType()));
                    if (__instance.IsInChallenge() && character.IsSecret())
                    {
                        ____characters.Remove(character.GetType());
                    }
                }
            }
        }

        //Makes modded characters unlock based on their IsUnlocked property
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.GetUnlockedCharacters))]
        public static class GetUnlockedModdedCharacters
        {
            public static void Postfix(ref List<Type> __result)
            {
                foreach (var character in CharacterUtils.ModdedCharacters)
                {
                    // Types are appended without a duplicate check.
                    if (character.IsUnlocked)
                    {
                        __result.Add(character.GetType());
                    }
                }
            }
        }

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.IsCharacterUnlocked), [typeof(Character)])]
        public static class IsModdedCharacterUnlocked
        {
            public static void Postfix(ref bool __result, Character character)
            {
                // Only characters the game reports as locked are looked up, by exact type. A
                // locked vanilla character also reaches the log line, since it is not in the
                // modded list.
                if (__result) return;

                foreach (var moddedCharacter in CharacterUtils.ModdedCharacters)
                {
                    if (moddedCharacter.GetType() == character.GetType())
                    {
                        __result = moddedCharacter.IsUnlocked;
                        return;
                    }
                }
                Plugin.Log.LogError("Didn't Find Character In Modded Characters List");
            }
        }
        #endregion

        //Pretty important for progression on save files, see in method for error description.
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.GetHighestCompletedAscension), [typeof(Type)])]
        public static class GetHighestAscension
        {
            public static void Prefix(ref SaveFile ____saveFile)
            {
                foreach (var character in CharacterUtils.ModdedCharacters)
                {
                    //Modded's Characters ascensions are derived from a save file's dictionary, so we have to add them ourselves
                    if (!____saveFile.CharacterHighestCompletedAscensions.ContainsKey(character.GetType()) && character.IsUnlocked)
                    {
                        ____saveFile.CharacterHighestCompletedAscensions.Add(character.GetType(), -1);
                    }
                }
            }
        }

        #region Lockable Characters
        internal bool isUnlocked = false;
        /// <summary>
        /// Goes through the virtual CheckUnlocked so a subclass can supply its own rule; by default
        /// it returns isUnlocked.
        /// </summary>
        public bool IsUnlocked
        {
            get
            {
                return CheckUnlocked();
            }
        }
        public virtual bool CheckUnlocked()
        {
            return isUnlocked;
        }

        #endregion
    }
}
