/*
 * Defines the base class a mod subclasses to add a tile type, and the Harmony patches that route
 * the game's tile code to those subclasses. Each patch treats a tile whose TileType enum value is
 * above 11 as modded and finds its ModdedTileType in TileUtils.ModdedTileTypes by matching the
 * tileType field. It then calls the matching virtual hook: scoring through GetValue and the
 * CalculateOverallScore transpiler, and spawn and start-of-grid effects after grid generation.
 * Further patches cover the selection sound, the colour object and the run start colours. The
 * virtual defaults return their input unchanged or do nothing, so a subclass overrides only the
 * hooks it needs, while other patches keep modded types intact through save loading and board
 * rebuilding.
 */
using BepInEx;
using HarmonyLib;
using CWAPI.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using TMPro;

namespace CWAPI.Tiles;

/// <summary>
/// Subclasses must supply TileName and set tileType to a value above 11 that no other registered
/// type uses. Every patch picks the first entry of TileUtils.ModdedTileTypes whose tileType equals
/// the tile's type, so a repeated value would be shadowed by the earlier entry.
/// </summary>
public abstract class ModdedTileType
{
    /// <summary>
    /// Backing store for tileMesh; a subclass that overrides tileMesh bypasses this field.
    /// </summary>
    private GameObject privateTileMesh;
    
    /// <summary>
    /// The name of this tile (for saving and loading purposes).
    ///
    /// THIS CAN NEVER BE CHANGED.
    /// </summary>
    public abstract string TileName { get; }
    
    /// <summary>
    /// The enum type that will be used to represent this tile.
    /// </summary>
    public TileType tileType;
    
    /// <summary>
    /// The game object that will be used to spawn this tile.
    /// </summary>
    public virtual GameObject tileMesh
    {
        get => privateTileMesh;
        set => privateTileMesh = value;
    }
    
    /// <summary>
    /// The sound effect that will play when this tile is selected.
    /// </summary>
    public virtual string tileSelectionClip { get => "Tiles/Select Colour Tile Shiny"; }

    /// <summary>
    /// Does this tile count as a "can spread" tile for the purposes of
    /// De-Spreading ("Understanding Language") and Striking ("The Maverick")?
    /// </summary>
    public virtual bool canRandomSpread { get => false; }
    
    /// <summary>
    /// Does this tail get included in the XENO board generation?
    /// </summary>
    public virtual bool isXenocolor { get => false; }
    
    /// <summary>
    /// Does this tile pulse?
    /// </summary>
    public virtual bool pulses { get => true; }

    /// <summary>
    /// Item2 is the colour GetGOFromModdedTileType applies to the shared modded tile object's
    /// TextMeshPro text; both parts default to green.
    /// </summary>
    public virtual (Color, Color) textColor { get => (Color.green, Color.green); }
    /// <summary>
    /// Defaults to Color.clear, which is fully transparent.
    /// </summary>
    public virtual Color tileColor { get => Color.clear; }
    
    /// <summary>
    /// This modifies any bonuses from a tile of this type in an existing ScorePacket value. This means adding/multiplying/subtracting
    /// to its ScorePacket's current values.
    /// <c>Required parameters:</c>
    /// <param name="tileValue">The ScorePacket value.</param> the tile player is currently holding (read-only; do not set its
    /// ScorePacket's values)
    /// </summary>
    /// <returns></returns>
    public virtual ScorePacket ModifyTileValue(ScorePacket tileValue)
    {
        // The default leaves the packet unchanged, so ModifyBaseValuePatch passes the game's value
        // straight through.
        return tileValue;
    }
    
        
    /// <summary>
    /// This method applies bonuses from tiles of this type for words they're not a part of. Currently, a tile's bonus shouldn't be
    /// applied based on which letters are around it; it should only apply to the number of tiles that share its mechanical
    /// bonus. You can modify the score calc step to first highlight all the letters that meet the criteria for your tile, or if it needs to evaluate conditions at the time of score calculation, you can do that. All tile states will be correct for the time this method is called; This does <b>NOT</b> occur at the time of selection.
    /// <c>Required parameters:</c>
    /// <param name="step">The VizInfo step that is used to calculate score bonuses. Modifying the properties of this will affect the order things are highlighted in and
    /// the corresponding animations that play.</param>
    /// <param name="index">The index of the tile to apply the effect to. <br/>
    /// <c>NOTE:</c> THIS IS NOT THE GRID INDEX. It is the index in the <paramref name="selections"/> list.</param>
    /// <param name="tiles">A list of all the tiles on the board.</param>
    /// <param name="selections">A list of all the selected tiles. This list is sequential, and each index of the list matches
    /// with the index of the corresponding tile in the parameter <paramref name="tiles"/>.</param>
    /// <param name="previousWords">A list of HistoricWords from the words that have been submitted so far.</param>
    /// <param name="gridData">All tile information (without variable bonuses included) in the form of a GridData class.</param>
    ///
    /// <c>ADDENDUM:</c> The ScoreCalcVizInfo class has some VERY useful methods that can help you calculate words/tile
    /// bonuses likes "isConnectedToOtherTile." This will return true if an adjacent tile shares a boolean variable you pass
    /// to the method. Combine it with check bosses that can alter the standard orthogonal adjacency ruleset, and you'll have
    /// all the foundation you need to calculate pretty much anything.
    /// </summary>
    public virtual void ApplyTileBonus(ScoreCalcVizInfo step, int index, List<Tile> tiles, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData)
    {
        // No bonus by default, but PatchAllTiles still creates, pulses and appends a step for each
        // selected tile of this type.
        return;
    }
    
    /// <summary>
    /// This method applies bonuses from tiles of this type for words they're a part of. The same properties as <seealso cref="ApplyTileBonus(ScoreCalcVizInfo, int, List{Tile}, List{TileSelection}, List{HistoricWord}, GridData)"/> apply here.
    /// </summary>
    /// <param name="step">The VizInfo step that is used to calculate score bonuses. Do NOT add visualization for tiles applying bonuses here, it is not supported at the moment.</param>
    /// <param name="gridNumber">The current grid number this step takes place on.</param>
    /// <param name="words">A list of words that will be processed for score calculation.</param>
    public virtual void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData)
    {
        return;
    }
    
    /// <summary>
    /// This method applies bonuses from tiles of this type for tiles that have just been spawned onto the grid.
    /// <c>Required parameters:</c>
    /// <param name="tile">The Tile object of the tile just placed.</param>
    /// <param name="gridData">All tile information (base values; no modifiers) from the current round in a GridData class.</param>
    /// <param name="gridNumber">The current grid number (1-4).</param>
    /// <param name="numberOfGrids">The total number of grids to be placed.<br/>
    /// This is usually 4, but it can be modified by some game effects to be less.</param>
    /// <param name="previousWords">A list of HistoricWords from the words that have been submitted so far.</param>
    /// <param name="vizSteps">Collection of all the Viz Steps - spawn/move/destroy wise - from board generation.</param>
    /// <param name="isReroll">If this is a re-roll or not (board #1 isn't being generated initially).</param>
    public virtual void ApplyTileSpawnEffect(Tile tile, GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
    {
        return;
    }
    
    /// <summary>
    /// This method applies effects from tiles of this type at the start of a grid.
    /// <c>Required parameters:</c>
    /// <param name="gridData">All tile information (base values; no modifiers) from the current round in a GridData class.</param>
    /// <param name="gridNumber">The current grid number (1-4).</param>
    /// <param name="numberOfGrids">The total number of grids to be placed.<br/>
    /// This is usually 4, but it can be modified by some game effects to be less.</param>
    /// <param name="previousWords">A list of HistoricWords from the words that have been submitted so far.</param>
    /// <param name="vizSteps">Collection of all the Viz Steps - spawn/move/destroy wise - from board generation.</param>
    /// <param name="isReroll">If this is a re-roll or not (board #1 isn't being generated initially).</param>
    /// <returns>GridData - The grid data you return will be the one used to make the board look like it does.</returns>
    public virtual GridData ApplyStartOfGridEffect(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
    {
        // Returning the same object keeps the board as built, and the returned grid is handed to
        // the next modded type in the chain.
        return gridData;
    }
    
    /// <summary>
    /// Applies the spawn effect of every modded tile on the freshly generated grid.
    /// </summary>
    [HarmonyPatch(typeof(GridUtilitySingleton), nameof(GridUtilitySingleton.GenerateGrid),
        new[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(List<HistoricWord>), typeof(List<BossModifier>), typeof(List<BoardGenVizInfo>), typeof(bool), typeof(List<Tile>) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal })]
    public static class OrganizeAndDoTileStuff
    {
        // Runs after GenerateGrid has filled its out vizSteps list. The last step holds the final
        // board, so spawn effects receive its tiles and its Grid, not __result.
        public static void Postfix(ref GridData __result, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
        {
            var tiles = vizSteps.Last().Grid.GridTiles;
            
            foreach (Tile tile in tiles)
            {
                // Enum values of 11 or less are left to the game.
                if ((int) tile.MyTileType <= 11) continue;
                ModdedTileType tileType = TileUtils.ModdedTileTypes.FirstOrDefault(t => t.tileType == tile.MyTileType);
                
                // Every modded tile on the final board triggers its type's spawn effect once, in
                // GridTiles order, with isReroll passed on from GenerateGrid. A type with no
                // registered ModdedTileType has no effect.
                tileType?.ApplyTileSpawnEffect(tile, vizSteps.Last().Grid, gridNumber, numberOfGrids, previousWords, vizSteps, isReroll);
            }
        }
    }

    /// <summary>
    /// Applies the start of grid effects of every modded tile type.
    /// Uses the prefix if hourglass is found an odd number of times,
    /// and uses the postfix if hourglass isn't found or is found an even number of times.
    /// </summary>
    [HarmonyPatch(typeof(GridUtilitySingleton), nameof(GridUtilitySingleton.MakeStartOfGridItemAdjustments))]
    public static class MakeStartOfGridTileAdjustments
    {
        /// <summary>
        /// Runs before the game's own adjustments only when the player owns an odd number of
        /// unpacked Hourglass items. With 1 or 3 the modulo is 1, so this loop runs and the postfix
        /// returns early; exactly one of the two runs per call. The effects start from the grid
        /// the game is about to adjust, and the game's adjustments start from what they return.
        /// </summary>
        public static void Prefix(ref GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
        {
            if (GameStatics.GetPlayer().GetUnpackedItemsOfType(typeof(Hourglass), false).Count % 2 == 0) return;
            foreach (ModdedTileType tileType in TileUtils.ModdedTileTypes)
            {
                // Each modded type receives the grid returned by the one before it, in
                // ModdedTileTypes order, so later types see earlier types' changes.
                gridData = tileType.ApplyStartOfGridEffect(gridData, gridNumber, numberOfGrids, previousWords, vizSteps, isReroll);
            }
        }
        
        /// <summary>
        /// Mirror of Prefix. With 0 or 2 Hourglass items the modulo is 0, so the effects run after
        /// the game's adjustments and start from the grid the game returned.
        /// </summary>
        public static void Postfix(ref GridData __result, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
        {
            if (GameStatics.GetPlayer().GetUnpackedItemsOfType(typeof(Hourglass), false).Count % 2 == 1) return;
            foreach (ModdedTileType tileType in TileUtils.ModdedTileTypes)
            {
                __result = tileType.ApplyStartOfGridEffect(__result, gridNumber, numberOfGrids, previousWords, vizSteps, isReroll);
            }
        }
    }
    
    /// <summary>
    /// Modifies the base value of a tile based on implementations.
    /// </summary>
    [HarmonyPatch(typeof(Tile), nameof(Tile.GetValue))]
    public static class ModifyBaseValuePatch
    {
        /// <summary>
        /// Runs after the game's GetValue, so ModifyTileValue receives the packet the game
        /// computed, and its return value replaces the tile's value.
        /// </summary>
        public static void Postfix(ref Tile __instance, ref ScorePacket __result)
        {
            if ((int) __instance.MyTileType <= 11) return;
            TileType tileType = __instance.MyTileType;
            ModdedTileType instance = TileUtils.ModdedTileTypes.FirstOrDefault(t => t.tileType == tileType);
            // A type above 11 with no registered ModdedTileType keeps the game's value.
            if (instance == null) return;
            __result = instance.ModifyTileValue(__result);
        }
    }
    
    /// <summary>
    /// Plays a modded tile's selection sound.
    /// </summary>
    [HarmonyPatch(typeof(SoundController), "PlayTileTypeSound", typeof(Tile), typeof(float))]

    public static class PlayModdedTileSound
    {
        /// <summary>
        /// Fills the game's private selection-clip dictionary, reached through Harmony's
        /// triple-underscore field injection, before the original method looks up the clip.
        /// </summary>
        public static void Prefix(Tile tile, float pitchDifference, ref Dictionary<TileType, string> ____tileSelectionClips)
        {
            // Acts as a run-once guard. While the dictionary holds 10 or fewer keys the modded
            // clips are added, after which the count is above 10 and later calls stop here; for
            // example, 10 keys plus 2 modded types gives 12. Dictionary.Add throws on a key that
            // is already present, so the loop must not run twice.
            if (____tileSelectionClips.Keys.Count() > 10) return;
            foreach (ModdedTileType tileType in TileUtils.ModdedTileTypes)
            {
                ____tileSelectionClips.Add(tileType.tileType, tileType.tileSelectionClip);
            }
        }
    }
    
    /// <summary>
    /// `Populate` normally ignores tile types that don't fall within the standard letter color types.
    /// These patches make it so that it populates the tile type accordingly.
    /// </summary>
    [HarmonyPatch(typeof(TileObject), nameof(TileObject.Populate), typeof(bool), typeof(Tile), typeof(bool))]
    public static class CorrectlyPopulateModdedTile
    {
        // Stores a GameObject per TileObject so that it can be reset near the end of `Populate`.
        private static Dictionary<TileObject, GameObject> normalGlitchMeshes = new Dictionary<TileObject, GameObject>();
        
        private static TileType currentTileType;

        /// <summary>
        /// Before the game shows a modded tile, keeps the object's own mesh and puts the type's
        /// tileMesh in its place. A type without a tileMesh keeps the object's own.
        /// </summary>
        public static void Prefix(TileObject __instance, Tile tile, ref GameObject ____mesh)
        {
            currentTileType = tile.MyTileType;
            if ((int) currentTileType <= 11) return;
            ModdedTileType tileType = TileUtils.ModdedTileTypes.FirstOrDefault(t => t.tileType == currentTileType);
            if (tileType?.tileMesh == null) return;
            normalGlitchMeshes[__instance] = ____mesh;
            ____mesh = tileType.tileMesh;
        }

        /// <summary>
        /// Puts the object's own mesh back once the modded one is shown, so the next tile
        /// populated on the same object shows its normal mesh.
        /// </summary>
        public static void Postfix(TileObject __instance, ref GameObject ____mesh)
        {
            if ((int) currentTileType <= 11 || !normalGlitchMeshes.TryGetValue(__instance, out GameObject normalMesh)) return;
            ____mesh = normalMesh;
            normalGlitchMeshes.Remove(__instance);
        }
    }
    
    /// <summary>
    /// Will get the game object for modded tile types (if one has a non-standard color for itself).
    /// Also records instantiated game objects, so that none are created twice.
    /// </summary>
    [HarmonyPatch(typeof(WordLetterController), nameof(WordLetterController.GetGOFromTileType),typeof(TileType))]
    public static class GetGOFromModdedTileType
    {
        /// <summary>
        /// Only modded types are handled; returning true for values of 11 or less lets the game's
        /// own lookup run.
        /// </summary>
        public static bool Prefix(TileType tileType, ref GameObject __result, ref GameObject[] ____tileColorGOs)
        {
            if ((int) tileType <= 11) return true;
            // The clone is created only when no entry is named ModdedTile, so all modded types
            // share one object, and that name is the marker every later lookup depends on.
            if (!____tileColorGOs.Any(GO => GO.name == "ModdedTile"))
            {
                // instantiate a new gameobject using the normal 2 color tile as a base
                GameObject moddedTileGO = UnityEngine.Object.Instantiate<GameObject>(____tileColorGOs[2], ____tileColorGOs[0].transform.parent, false);
                moddedTileGO.name = "ModdedTile";

                if (moddedTileGO == null)
                {
                    Plugin.Log.LogError("Error: ModdedTileColorGameObject Failed To Set");
                }
                
                // convert to list which allows for easy addition
                List<GameObject> tileColorGOList = ____tileColorGOs.ToList();
                // Appending puts the clone after every existing entry. The grown array is written
                // back through the ref field, so later calls find the clone instead of cloning
                // again.
                tileColorGOList.Add(moddedTileGO);
			
                // convert back to array stored in game
                ____tileColorGOs = tileColorGOList.ToArray();
            }
            
            __result = ____tileColorGOs.FirstOrDefault(GO => GO.name == "ModdedTile");
            // Because the object is shared, its text shows the colour of whichever modded type
            // requested it last.
            var text = __result.GetComponentInChildren<TextMeshProUGUI>();
            var moddedTile = TileUtils.ModdedTileTypes.FirstOrDefault(t => t.tileType == tileType);
            if (moddedTile != null)
                text.color = moddedTile.textColor.Item2;
            
            // Returning false skips the game's original method, so the caller gets the __result
            // set here.
            return false;
        }
    }
    
    /// <summary>
    /// Quickfix for a game bug where the game was trying to add a null key or a duplicate key to a dictionary
    /// while loading saves.
    /// </summary>
    [HarmonyPatch(typeof(FullSerializer.Internal.fsDictionaryConverter), "AddItemToDictionary")]
    public static class FixDuplicateKeyPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(System.Collections.IDictionary dictionary, object key, object value)
        {
            // Returning false skips the original add, so an entry with a null key is dropped
            // without error.
            if (key == null) return false;
            if (dictionary.Contains(key))
            {
                // A repeated key overwrites the earlier value instead of throwing, so the last
                // value read from the save wins.
                dictionary[key] = value;
                return false;
            }
            // Only new, non-null keys reach the original method.
            return true;
        }
    }

    /// <summary>
    /// Makes sure Modded Tile types that are applied by effects (such as Escarte, or Philanderer) stay when the game
    /// generates a GridData object from its own gamestate at the start of the next round.
    /// </summary>
    [HarmonyPatch(typeof(BoardGenVizInfo), MethodType.Constructor,typeof(GridData), typeof(Item), typeof(List<Tile>), typeof(bool), typeof(System.Type), typeof(bool), typeof(bool), typeof(bool), typeof(Tile[]))]
    public static class UnserializeGridData
    {
        /// <summary>
        /// Runs after the BoardGenVizInfo constructor has built its own Grid. It copies each source
        /// tile's type onto that grid, so modded types set by effects survive the rebuild.
        /// </summary>
        public static void Postfix(GridData grid, ref BoardGenVizInfo __instance)
        {
            if (grid == null) return;
            if (__instance?.Grid == null) return;
            
            // Tiles are paired by position, so the source grid's GridTiles must hold at least as
            // many tiles as the new grid, in the same order.
            var index = 0;
            foreach (Tile tile in __instance.Grid.GridTiles)
            {
                tile.MyTileType = grid.GridTiles[index].MyTileType;
                index++;
            }
        }
    }

    /// <summary>
    /// Adds every modded tile type that isn't a xenocolor to the colours a run can start with.
    /// </summary>
    [HarmonyPatch(typeof(RunProgress), MethodType.Constructor)]
    public static class AddToAvailableStartColors
    {
        /// <summary>
        /// Runs after every RunProgress constructor call, so each new run sees the modded colours.
        /// </summary>
        public static void Postfix(ref RunProgress __instance)
        {
            foreach (ModdedTileType tileType in TileUtils.ModdedTileTypes)
            {
                // Xenocolour types are left out of the start colours.
                if (tileType.isXenocolor) continue;
                // Skipping entries that are already present keeps the list free of duplicates if
                // the constructor added a type already.
                if (__instance.AvailableColours.Contains(tileType.tileType)) continue;
                __instance.AvailableColours.Add(tileType.tileType);
            }
        }
    }

    [HarmonyPatch(typeof(RunProgress), "GetNewTileColour")]
    public static class ModifyTileListPatch
    {
        /// <summary>
        /// Rewrites GetNewTileColour so the list produced by its first ToList call passes through
        /// InjectCustomTiles before the rest of the method uses it.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var injectionMethod = AccessTools.Method(typeof(ModifyTileListPatch), nameof(InjectCustomTiles));

            if (injectionMethod == null)
                throw new NullReferenceException("[ModifyTileListPatch] Failed to find InjectCustomTiles method.");

            var matcher = new CodeMatcher(instructions)
                .MatchStartForward(
                    new CodeMatch(op => op.opcode == OpCodes.Call && op.operand is MethodInfo mi && mi.Name == "ToList")
                );

            // Advance(1) steps past the matched call, so the inserted call takes the fresh list
            // off the stack and leaves its return value in the same place.
            matcher.Advance(1)
                .Insert(new CodeInstruction(OpCodes.Call, injectionMethod));

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Adds TileType.VOLTIC to the candidate list at most once. It returns the same list
        /// instance, so the stack holds what the original code expects.
        /// </summary>
        public static List<TileType> InjectCustomTiles(List<TileType> originalList)
        {
            if (!originalList.Contains(TileType.VOLTIC))
            {
                originalList.Add(TileType.VOLTIC);
            }

            return originalList;
        }
    }
    
    /// <summary>
    /// A transpiler (trans-compiler) patch that makes tiles apply their unique effects. This works on the player's submitted words, not boss-specific scoring.
    /// </summary>
    [HarmonyPatch]
    public static class ApplyModdedTileBonuses
    {
        /// <summary>
        /// Selects the public static CalculateOverallScore overload whose first seven parameter
        /// types match expectedParameters. It must have either no eighth parameter or one named
        /// submittedWords whose type is named SubmittedWords.
        /// </summary>
        [HarmonyTargetMethod]
        static MethodBase TargetMethod()
        {
            // Define the expected parameter types for the method
            var expectedParameters = new Type[]
            {
                typeof(List<TileSelection>),
                typeof(List<string>),
                typeof(List<Item>),
                typeof(List<HistoricWord>),
                typeof(List<BossModifier>),
                typeof(GridData),
                typeof(int)
            };

            // Find the method by name and parameter types
            return typeof(ScoreCalculation).GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(method =>
            {
                if (method.Name != "CalculateOverallScore")
                    return false;

                var methodParameters = method.GetParameters();

                // Check if the method has exactly 7 or 8 parameters
                if (methodParameters.Length != 7 && methodParameters.Length != 8)
                    return false;

                // Verify the first 7 parameters match expected types
                for (int i = 0; i < expectedParameters.Length; i++)
                {
                    // Parameter order matters, because the transpiler's ldarg indexes expect
                    // selections at 0, words at 1, historic words at 3, GridData at 5 and the grid
                    // number at 6.
                    if (methodParameters[i].ParameterType != expectedParameters[i])
                        return false;
                }

                // Verify the 8th parameter, if it exists
                return methodParameters.Length == 7 ||
                    (methodParameters[7].Name == "submittedWords" && methodParameters[7].ParameterType.Name == "SubmittedWords");
            });
        }

        /// <summary>
        /// Inserts a call to PatchAllTiles just before the first construction of a List&lt;Item&gt;
        /// copied from another List&lt;Item&gt;.
        /// </summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var constructorInfo = AccessTools.Constructor(typeof(List<Item>), new[] { typeof(List<Item>) });
            var PatchAllTiles = AccessTools.Method(typeof(ApplyModdedTileBonuses), nameof(ApplyModdedTileBonuses.PatchAllTiles));

            var matcher = new CodeMatcher(instructions);
            matcher.MatchStartForward(
                new CodeMatch(OpCodes.Newobj, constructorInfo)
            );
            // The inserted code duplicates the list already on the stack for the constructor and
            // pushes six more arguments in PatchAllTiles' parameter order. The call consumes the
            // duplicate and those arguments, so the constructor still finds its original argument.
            if (matcher.IsValid)
                matcher.Insert(
                    new CodeInstruction(OpCodes.Dup),
                    new CodeInstruction(OpCodes.Ldarg_0), // selectedTiles
                    new CodeInstruction(OpCodes.Ldarg_1), // words
                    new CodeInstruction(OpCodes.Ldloc_0), // vizInfo
                    new CodeInstruction(OpCodes.Ldarg_S, 3), // historicWords
                    new CodeInstruction(OpCodes.Ldarg_S, 5), // gridData
                    new CodeInstruction(OpCodes.Ldarg_S, 6), // gridNumber
                    new CodeInstruction(OpCodes.Call, PatchAllTiles)
                    );
            else
            {
                // Without a match the method is returned unchanged, and modded tile bonuses are
                // not applied to submitted words.
                Plugin.Log.LogInfo("Couldn't Find Patch Spot For Tile Apply Score Stuff");
            }
            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Called from inside CalculateOverallScore; newList is the duplicated list that the
        /// inserted call consumes.
        /// </summary>
        private static void PatchAllTiles(
            List<Item> newList, List<TileSelection> selectedTiles, List<string> words, List<ScoreCalcVizInfo> vizInfo, List<HistoricWord> historicWords, GridData gridData, int gridNumber
        )
        {
            Plugin.Log.LogInfo("Patching In Tile Scoring");

            // Only selections whose tile type is above 11 get a step. With five selected tiles of
            // which two are modded, two steps are created and appended in selection order.
            foreach (var selectedTile in selectedTiles.Where(selTile => (int) selTile.SelectedTile.GetTileType() > 11))
            {
                // The step comes from GetNextStep given the steps so far. It is appended only
                // after both bonus hooks have edited it, so the next modded tile's step follows
                // this one.
                var step = ScoreCalculation.GetNextStep(vizInfo);
                var modded = TileUtils.ModdedTileTypes.FirstOrDefault(t => t.tileType == selectedTile.SelectedTile.MyTileType);

                // Pulsing is opt-out through the pulses property, which defaults to true.
                if (modded != null && modded.pulses) step.LettersOnGridToPulse.Add(selectedTile.SelectedTile);
                // The index is the tile's position in selectedTiles, and the tile list is rebuilt
                // in the same order, so both refer to the same tile. IndexOf returns the first
                // matching position. A type with no registered ModdedTileType adds no bonus, and
                // its step is appended unchanged.
                modded?.ApplyTileBonus(step, selectedTiles.IndexOf(selectedTile),
                    selectedTiles.Select(selTile => selTile.SelectedTile).ToList(), selectedTiles, historicWords,
                    gridData);
                // Both hooks edit the same step: tile bonus first, then word bonus.
                modded?.ApplyWordBonus(step, gridNumber,
                    selectedTiles.Select(selTile => selTile.SelectedTile).ToList(), words, selectedTiles, historicWords,
                    gridData);
                vizInfo.Add(step);
            }
        }
    }
}
