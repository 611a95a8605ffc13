/*
 * Lets add-on challenges appear on the challenge screen, unlock an add-on item when finished, and
 * report completion from their own IsCompleted field. Completing one skips the game's
 * SetChallengeComplete. Instead it sets the registered challenge's IsCompleted, sets isUnlocked on
 * the matching registered ModdedItem and writes the modded save for the current slot. Challenges
 * are matched to registered instances by exact runtime type.
 */
using HarmonyLib;
using System;
using CWAPI.Items;
using System.Linq;
using CWAPI.Utilities;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.Events;
using CWAPI.Saves;

namespace CWAPI.Challenges
{
    public abstract class ModdedChallenge : ChallengeRun
    {
        /// <summary>
        /// Both IsChallengeComplete patches read this instead of the game's answer.
        /// </summary>
        public bool IsCompleted;
        /// <summary>
        /// Must be the exact type of a registered ModdedItem; otherwise UnlockItem only logs an
        /// error.
        /// </summary>
        public abstract Type ChallengeUnlock { get; }

        public void UnlockItem()
        {
            var item = ItemUtils.ModdedItems.FirstOrDefault((ModdedItem i) => i.GetType() == ChallengeUnlock);

            if (item == null)
            {
                Plugin.Log.LogError($"Error: Couldn't Find Challenge Item: {ChallengeUnlock}");
                return;
            }
            // Sets the flag on the shared registered instance, so its IsUnlocked turns true
            // everywhere unless CheckUnlocked is overridden.
            item.isUnlocked = true;
        }

        //Allows the modded challenges to show up on the challenge select screen, unlocks the item
        [HarmonyPatch(typeof(ChallengesCanvasController), nameof(ChallengesCanvasController.Start))]
        public static class PopulateModdedChallenges
        {
            public static void Prefix(ref RectTransform ____contentRT)
            {
                foreach (var modChal in ChallengeUtils.ModdedChallenges)
                {
                    // Keys already present are skipped, so a repeated Start does not throw on Add.
                    if (!ChallengeRuns.ItemUnlocks.ContainsKey(modChal.GetType()))
                    {
                        ChallengeRuns.ItemUnlocks.Add(modChal.GetType(), modChal.ChallengeUnlock);
                    }
                }
                // Entries are divided by seven and rounded up. Up to 35 entries the layout is left
                // alone; beyond that, cells scale by 5.5 over the result, so 42 entries give 6 and
                // a factor of about 0.92.
                var newColumnNum = Mathf.Ceil(ChallengeRuns.ItemUnlocks.Keys.Count / 7f);
                if (newColumnNum < 6) return;

                var gridLayoutGroup = ____contentRT.GetComponent<GridLayoutGroup>();
                gridLayoutGroup.constraint = GridLayoutGroup.Constraint.Flexible;
                gridLayoutGroup.cellSize *= 5.5f / newColumnNum;
            }
        }

        //Unlocks Challenge Item
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SetChallengeComplete), [typeof(Type)])]
        public static class UnlockChallengeItem
        {
            /// <summary>
            /// Returning false skips the game's method for modded challenge types, even when none
            /// is registered; other types return true and run normally.
            /// </summary>
            public static bool Prefix(Type challengeType)
            {
                if (challengeType.IsSubclassOf(typeof(ModdedChallenge)))
                {
                    var challenge = ChallengeUtils.ModdedChallenges.FirstOrDefault((ModdedChallenge chal) => chal.GetType() == challengeType);

                    if (challenge == null)
                    {
                        Plugin.Log.LogError($"Couldn't Find Challenge You Just Completed!");
                        return false;
                    }
                    challenge.IsCompleted = true;
                    challenge.UnlockItem();
                    
                    // The unlock is saved at once for the current slot.
                    ModdedSaveManager.SaveToFile(ModdedSaveManager.ModSaveFile, GameStatics.SaveSlot);
                    return false;
                }
                return true;
            }
        }

        //Checks if certain modded challenges are complete so we get the icon in menus
       [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.IsChallengeComplete), [typeof(Type)])]
        public static class CheckChallengeTypeComplete
        {
            public static void Postfix(Type challengeType, ref bool __result)
            {
                if (!challengeType.IsSubclassOf(typeof(ModdedChallenge)))
                    return;

                var challenge = ChallengeUtils.ModdedChallenges.FirstOrDefault((ModdedChallenge chal) => chal.GetType() == challengeType);

                // An unregistered modded type keeps the game's result.
                if (challenge != null)
                {
                    __result = challenge.IsCompleted;
                }
            }
        }

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.IsChallengeComplete), [typeof(ChallengeRun)])]
        public static class CheckChallengeRunComplete
        {
            public static void Postfix(ChallengeRun challenge, ref bool __result)
            {
                if (challenge is not ModdedChallenge)
                    return;

                // Matches by runtime type, so any instance of a registered challenge class maps to
                // the registered object.
                var modChallenge = ChallengeUtils.ModdedChallenges.FirstOrDefault((ModdedChallenge chal) => chal.GetType() == challenge.GetType());

                if (modChallenge != null)
                {
                    __result = modChallenge.IsCompleted;
                }
            }
        }
    }
}
