/*
 * Gives add-on items a sprite read from an image embedded in the add-on's assembly, plus an SDF
 * metadata asset built around that sprite, and makes the items lockable. The constructor raises
 * the static ShouldSwapSDF flag only while creating the metadata asset, so the constructor postfix
 * writes metadata whose source is this sprite. Other patches force these items to need unlocking
 * and redirect the collection card's character lookup to the full character list.
 */
using UnityEngine;
using nickeltin.SDF.Runtime;
using System;
using HarmonyLib;
using System.Linq;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using System.IO;
using CWAPI.Saves;
using CWAPI.Utilities;

namespace CWAPI.Items
{
    public abstract class ModdedItem : Item
    {
        /// <summary>
        /// Manifest resource name of the image; an empty string yields a blank placeholder sprite.
        /// </summary>
        public abstract string SpritePath { get; }

        public virtual Sprite ItemSprite { get; private set; }
        //Loads item sprite, attached it to ModdedItem.cs, and puts it in the ghost batteriesdata
        public ModdedItem()
        {
            ItemSprite = LoadSprite() ?? Sprite.Create(new Texture2D(1,1), new(), Vector2.zero);
            ItemSprite.name = "ModdedItem";
            // The flag is set just before CreateInstance and cleared just after, because the
            // postfix acts on every SDFSpriteMetadataAsset built while it is raised.
            ShouldSwapSDF = (true, ItemSprite);
            ItemSDFSprite = ScriptableObject.CreateInstance<SDFSpriteMetadataAsset>();
            ShouldSwapSDF = (false, null);
            ItemSprite.AddScriptableObject(ItemSDFSprite);


            // The same sprite is also registered as ghost-batteries data under the Ambulance
            // display type's name.
            ItemSpriteData data = new(ItemSpriteUsage.GhostBatteriesData, BatteriesDisplayType.Ambulance.ToString());
            data.ItemSprite = ItemSprite;
            SpriteData.Add(data);
        }

        public override Sprite GetCurrentSprite()
        {
            return ItemSprite;
        }

        public virtual SDFSpriteMetadataAsset ItemSDFSprite { get; private set; }

        public static (bool, Sprite) ShouldSwapSDF = (false, null);

        [HarmonyPatch(typeof(SDFSpriteMetadataAsset), MethodType.Constructor)]
        public static class ReplaceSDFMetadataSprite
        {
            public static void Postfix(ref SDFSpriteMetadata ____metadata)
            {
                // Assets created while the flag is down keep their own metadata.
                if (!ShouldSwapSDF.Item1) return;
                Plugin.Log.LogInfo($"Replacing SDF Metadata");
                ____metadata = new SDFSpriteMetadata()
                {
                    SourceSprite = ShouldSwapSDF.Item2
                };
            }
        }

        //Unlocks Item
        [HarmonyPatch(typeof(GameStatics), nameof(GameStatics.IsUnlockRequired))]
        public static class OverrideUnlockStuff
        {
            public static void Postfix(Type itemType, ref bool __result)
            {
                // Every ModdedItem subclass is reported as needing an unlock; other types keep the
                // game's answer.
                if (itemType.IsSubclassOf(typeof(ModdedItem)))
                {
                    __result = true;
                }
            }
        }

        //Resolves the card's character from the full characters list so it can be pinned in the collection menu
        [HarmonyPatch(typeof(CollectionCard), nameof(CollectionCard.Populate))]
        public static class LockedCardPopulatePatch
        {
            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo findMethod = AccessTools.Method(typeof(List<Character>), nameof(List<Character>.Find));
                MethodInfo getCharacterMethod = AccessTools.Method(typeof(LockedCardPopulatePatch), nameof(GetCharacter));

                CodeMatcher matcher = new CodeMatcher(instructions);
                matcher.MatchStartForward(
                    new CodeMatch(OpCodes.Callvirt, findMethod)
                );

                if (matcher.IsValid)
                {
                    // After Find, the found Character is on the stack. ldarg_1 pushes Populate's
                    // first parameter, the card's Item, and GetCharacter consumes both and pushes
                    // a Character, so the code that follows sees the same stack shape. Only the
                    // first Find call is patched.
                    matcher.Advance(1);
                    matcher.InsertAndAdvance(
                        new CodeInstruction(OpCodes.Ldarg_1),
                        new CodeInstruction(OpCodes.Call, getCharacterMethod)
                    );
                } else
                {
                    // With no match the instructions are returned unchanged.
                    Plugin.Log.LogInfo("Couldn't Find Patch Spot For Character Interception via List.Find");
                }

                return matcher.InstructionEnumeration();
            }

            private static Character GetCharacter(Character original, Item item)
            {
                Plugin.Log.LogInfo("Getting Character From Full Characters List Instead");
                // Matches on the exact type of each character's item. With a null item, the first
                // character without an item also matches, because both sides compare as null. If
                // nothing matches, the result of Find is kept.
                var character = CharacterUtils.FullCharactersList.FirstOrDefault(c => c.GetCharacterItem()?.GetType() == item?.GetType());

                if (character != null)
                {
                    Plugin.Log.LogInfo($"Pin Character: {character.GetName()}");
                    return character;
                }
                Plugin.Log.LogError("Error: Character is null");
                return original;
            }

        }

        #region Get Sprites
        //Loads sprite as a unity Texture2D
        private Sprite LoadSprite(float pixelsPerUnit = 200f)
        {
            if (SpritePath == "")
            {
                // A zero Rect on a 1x1 texture gives an empty sprite instead of null.
                return Sprite.Create(new Texture2D(1,1), new(), Vector2.zero);
            }

            // The lookup uses the concrete subclass's assembly, so each add-on embeds its own
            // images.
            using (Stream resourceStream = GetType().Assembly.GetManifestResourceStream(SpritePath))
            {
                if (resourceStream == null)
                {
                    Debug.LogError($"[CWAPI] Failed to find embedded resource: {SpritePath}");
                    return null;
                }

                byte[] fileBytes = new byte[resourceStream.Length];
                resourceStream.Read(fileBytes, 0, fileBytes.Length);

                // LoadImage resizes this 2x2 texture to the decoded image; if decoding fails it
                // returns false and the method returns null.
                Texture2D tex = new(2, 2, TextureFormat.RGBA32, false);

                if (tex.LoadImage(fileBytes))
                {
                    Rect rect = new(0, 0, tex.width, tex.height);
                    Vector2 pivot = new(0.5f, 0.5f);

                    // Full-image rect with a centred pivot; at the default 200 pixels per unit, a
                    // 400x200 image spans 2 by 1 world units.
                    return Sprite.Create(tex, rect, pivot, pixelsPerUnit);
                }
            }
            return null;
        }

        public override SDFSpriteMetadataAsset GetCurrentSDFSprite()
        {
            return ItemSDFSprite;
        }
        #endregion

        //Lockable Collection Cards
        #region Collection Cards

        internal bool isUnlocked = false;
        /// <summary>
        /// Goes through the virtual CheckUnlocked, so a subclass can supply its own rule. By
        /// default it returns isUnlocked, which ModdedChallenge.UnlockItem sets.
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
