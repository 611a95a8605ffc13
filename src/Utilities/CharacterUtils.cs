/*
 * Finds modded characters the same way the other scanners do, then builds FullCharactersList. That
 * list holds the modded instances first, followed by a fresh instance of each type from
 * Character.GetAllCharacters.
 */
using CWAPI.Challenges;
using CWAPI.Characters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CWAPI.Utilities
{
    public static class CharacterUtils
    {
        /// <summary>
        /// Rebuilt on every PopulateModdedCharacters call; holds one instance per concrete
        /// ModdedCharacter subclass.
        /// </summary>
        public static List<ModdedCharacter> ModdedCharacters = new List<ModdedCharacter>();
        /// <summary>
        /// Holds the same modded objects as ModdedCharacters, not copies, followed by base
        /// characters.
        /// </summary>
        public static List<Character> FullCharactersList = new List<Character>();

        public static void PopulateModdedCharacters()
        {
            ModdedCharacters = new List<ModdedCharacter>();
            
            foreach (var assembly in Plugin.loadedPlugins.Values.Where(info => info.Instance != null).Select(info => info.Instance.GetType().Assembly).Distinct())
            {
                var allCharTypes = assembly.GetTypes()
                    .Where(type => type.IsClass && !type.IsAbstract && type.IsSubclassOf(typeof(ModdedCharacter)))
                    .ToList();
                // The Exists check keeps one instance per type, even across assemblies.
                foreach (Type characterType in allCharTypes)
                    if (!ModdedCharacters.Exists(character => character.GetType() == characterType))
                        ModdedCharacters.Add((ModdedCharacter)Activator.CreateInstance(characterType));
            }

            if (ModdedCharacters.Count > 0)
                Plugin.Log.LogInfo($"Modded Characters Found: {
                    string.Join("\n", ModdedCharacters.Select(character => character.GetName() + character))}");
            else Plugin.Log.LogWarning("No Modded Characters Found");
            
            FullCharactersList = new List<Character>(ModdedCharacters);
            // Each element of GetAllCharacters is used as a type and instantiated through its
            // parameterless constructor.
            FullCharactersList.AddRange(Character.GetAllCharacters().Select(character => (Character)Activator.CreateInstance(character)));
        }
    }
}
