/*
 * Builds ModdedChallenges from scratch on each call. It holds one instance of every concrete
 * ModdedChallenge subclass found in the assemblies of loaded plugins that have an Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CWAPI.Utilities
{
    public static class ChallengeUtils
    {
        public static List<Challenges.ModdedChallenge> ModdedChallenges = new List<Challenges.ModdedChallenge>();

        public static void PopulateModdedChallenges()
        {
            ModdedChallenges = new List<Challenges.ModdedChallenge>();

            // Distinct scans an assembly once even when several plugins share it; plugins without
            // an Instance are skipped.
            foreach (var assembly in Plugin.loadedPlugins.Values.Where(info => info.Instance != null).Select(info => info.Instance.GetType().Assembly).Distinct())
            {
                var allChallengeTypes = assembly.GetTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(Challenges.ModdedChallenge)))
                    .ToList();
                // One instance per type. Activator needs a public parameterless constructor, and a
                // throw here aborts the rest of the scan.
                foreach (Type challengeType in allChallengeTypes)
                    if (!ModdedChallenges.Exists(challenge => challenge.GetType() == challengeType))
                        ModdedChallenges.Add((Challenges.ModdedChallenge)Activator.CreateInstance(challengeType));
            }

            if (ModdedChallenges.Count > 0)
                Plugin.Log.LogInfo($"Modded Challenges Found: {
                    string.Join("\n", ModdedChallenges.Select(challenge => challenge.ChallengeName + challenge))}");
            else Plugin.Log.LogWarning("No Modded Challenges Found");
        }
    }
}
