/*
 * Holds the unlock state of modded items and characters and the completion state of modded
 * challenges, keyed by each object's runtime Type, and moves that state between the live
 * registries and a text save file. UpdateToCurrent copies the registries' flags in, and
 * UpdateCurrentToThis writes the stored flags back, with absent entries becoming false.
 * GetSaveFromPath starts from a snapshot of the current state and overrides it with the lines it
 * reads. It clears canResumeGame when the saved plugins or their versions differ from those
 * loaded.
 */
using CWAPI.Characters;
using CWAPI.Challenges;
using CWAPI.Items;
using CWAPI.Utilities;
using FullSerializer;
using FullSerializer.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CWAPI.Saves
{
	public class ModdedSaveFile
	{
		/// <summary>
		/// Cleared by GetSaveFromPath when the saved plugin list differs from the loaded one;
		/// otherwise it stays true.
		/// </summary>
		public bool canResumeGame = true;
		public bool UsingSameMods = true;

		/// <summary>
		/// Keys are runtime types, so two registered objects of the same class share one entry, and
		/// the one processed last wins.
		/// </summary>
		public Dictionary<Type, bool> ModdedItemsDictionary = new Dictionary<Type, bool>();
		public Dictionary<Type, bool> ModdedCharactersDictionary = new Dictionary<Type, bool>();
		public Dictionary<Type, bool> ModdedChallengesDictionary = new Dictionary<Type, bool>();

		public ModdedSaveFile(int slotIndex = 0, bool update = true)
		{
			// With update false, all three dictionaries start empty.
			if (update) UpdateToCurrent();
		}

		/// <summary>
		/// Indexer assignment adds new types and overwrites existing ones, so calling this again
		/// refreshes the snapshot without duplicate-key errors.
		/// </summary>
		public void UpdateToCurrent()
		{
			foreach (var item in ItemUtils.ModdedItems)
			{
				ModdedItemsDictionary[item.GetType()] = item.IsUnlocked;
			}

			foreach (var chara in CharacterUtils.ModdedCharacters)
			{
				ModdedCharactersDictionary[chara.GetType()] = chara.IsUnlocked;
			}

			foreach (var chal in ChallengeUtils.ModdedChallenges)
			{
				ModdedChallengesDictionary[chal.GetType()] = chal.IsCompleted;
			}
		}


		public void UpdateCurrentToThis()
		{
			foreach (var item in ItemUtils.ModdedItems)
			{
				// A type missing from the dictionary reads as locked, because TryGetValue fails
				// and the && short-circuits to false.
				item.isUnlocked = ModdedItemsDictionary.TryGetValue(item.GetType(), out bool val) && val;
				Plugin.Log.LogDebug($"{item.Name} Is Unlocked: {item.IsUnlocked}");
			}

			foreach (var chara in CharacterUtils.ModdedCharacters)
			{
				chara.isUnlocked = ModdedCharactersDictionary.TryGetValue(chara.GetType(), out bool val) && val;
                Plugin.Log.LogDebug($"{chara.GetName()} Is Unlocked: {chara.IsUnlocked}");
			}

			foreach (var chal in ChallengeUtils.ModdedChallenges)
			{
				chal.IsCompleted = ModdedChallengesDictionary.TryGetValue(chal.GetType(), out bool val) && val;
                Plugin.Log.LogDebug($"{chal.ChallengeName} Is Completed: {chal.IsCompleted}");
			}
		}

		

		public static ModdedSaveFile GetSaveFromPath(string path)
		{
			// Starting from the current state means anything not named in the file keeps its live
			// value.
			ModdedSaveFile newSave = new ModdedSaveFile(0, true);
			List<(string, string)> mods = new List<(string, string)>();


			var lines = System.IO.File.ReadLines(path);
			foreach (var line in lines)
			{
				// Each line must fit the shape these three Substring calls expect. For "[ITEM|
				// True] Sword", characters 1 to 4 give ITEM, the text from two past '|' up to ']'
				// gives True, and everything from two past ']' gives Sword. A line that is too
				// short or lacks either marker makes Substring throw.
				var dataType = line.Substring(1, 4);
				var dataModifier = line.Substring(line.IndexOf('|') + 2, line.IndexOf(']') - (line.IndexOf('|') + 2));
				var dataName = line.Substring(line.IndexOf(']') + 2);
				
				Plugin.Log.LogInfo($"{dataType}|{dataModifier}|{dataName}");
				
				switch (dataType)
				{
					// PLUG lines carry a plugin key as the name and its version string as the
					// modifier. They are only collected here and compared after the loop.
					case "PLUG":
						mods.Add((dataName, dataModifier));
						break;
					case "ITEM":
						// The name is matched to the first registered item with that Name. Unknown
						// names are skipped silently, while a known name whose modifier
						// bool.TryParse rejects is logged as an error.
						var item = ItemUtils.ModdedItems.FirstOrDefault(i => i.Name == dataName);
						if (item != null && bool.TryParse(dataModifier, out bool itemUnlocked))
						{
							Plugin.Log.LogInfo($"{item.Name} isUnlocked? {itemUnlocked}");
							if (newSave.ModdedItemsDictionary.ContainsKey(item.GetType()))
								newSave.ModdedItemsDictionary[item.GetType()] = itemUnlocked;
							else
								newSave.ModdedItemsDictionary.Add(item.GetType(), itemUnlocked);
						}
						else if (item != null)
							Plugin.Log.LogError($"Error: Item Formatted Impoperly - {line}");
						break;
					case "CHAR":
						// Characters match on GetName() and challenges on ChallengeName, with the
						// same skip and error rules as items.
						var chara = CharacterUtils.ModdedCharacters.FirstOrDefault(chara => chara.GetName() == dataName);
						if (chara != null && bool.TryParse(dataModifier, out bool characterUnlocked))
						{
							Plugin.Log.LogInfo($"{chara.GetName()} isUnlocked? {characterUnlocked}");
							if (newSave.ModdedCharactersDictionary.ContainsKey(chara.GetType()))
								newSave.ModdedCharactersDictionary[chara.GetType()] = characterUnlocked;
							else
								newSave.ModdedCharactersDictionary.Add(chara.GetType(), characterUnlocked);
						}
						else if (chara != null)
							Plugin.Log.LogError($"Error: Character Formatted Impoperly - {line}");
						break;
					case "CHAL":
						var chal = ChallengeUtils.ModdedChallenges.FirstOrDefault(chal => chal.ChallengeName == dataName);
						if (chal != null && bool.TryParse(dataModifier, out bool challengeCompleted))
						{
							Plugin.Log.LogInfo($"{chal.ChallengeName} isUnlocked? {challengeCompleted}");
							if (newSave.ModdedChallengesDictionary.ContainsKey(chal.GetType()))
								newSave.ModdedChallengesDictionary[chal.GetType()] = challengeCompleted;
							else
								newSave.ModdedChallengesDictionary.Add(chal.GetType(), challengeCompleted);
						}
						else if (chal != null)
							Plugin.Log.LogError($"Error: Challenge Formatted Impoperly - {line}");
						break;
					default:
						// Every other four-letter type goes to HandleCustomData with the parsed
						// parts.
						HandleCustomData(dataType, dataModifier, dataName);
						break;
				}
			}

			// Resuming needs the same number of plugins as Plugin.loadedPlugins and, checked
			// below, every saved key loaded with an identical version string. For example, one
			// saved plugin against two loaded clears the flag here.
			if (mods.Count != Plugin.loadedPlugins.Keys.Count)
			{
				newSave.canResumeGame = false;

				Plugin.Log.LogError($"Error: Mismatched Mods! Won't Be Able To Resume Run!");
			}
			else
			{
				foreach (var mod in mods)
				{
					if (!Plugin.loadedPlugins.ContainsKey(mod.Item1))
					{
						newSave.canResumeGame = false;
						Plugin.Log.LogError($"Error: Mismatched Mods! Won't Be Able To Resume Run!");
						break;
					}
					// Versions compare as strings, so the saved modifier must equal the loaded
					// metadata version's ToString() exactly.
					if (Plugin.loadedPlugins[mod.Item1].Metadata.Version.ToString() != mod.Item2)
					{
						newSave.canResumeGame = false;
						Plugin.Log.LogError($"Error: Mismatched Mods! Won't Be Able To Resume Run!");
						break;
					}
				}
			}

			return newSave;
		}


		/// <summary>
		/// Called for every line of a save file whose type isn't one of the built-in ones (PLUG, ITEM, CHAR, CHAL).
		/// </summary>
		/// <param name="dataType">The four-letter identifier of the line.</param>
		/// <param name="dataModifier">The value stored between the separator and the closing bracket.</param>
		/// <param name="dataName">The name that follows the closing bracket.</param>
		public static void HandleCustomData(string dataType, string dataModifier, string dataName) { }
	}
}
