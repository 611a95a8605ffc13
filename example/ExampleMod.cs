/*
 * An example mod built on CWAPI: a BepInEx plug-in whose assembly holds one modded item, with its
 * image embedded, one character who starts with that item, one challenge that unlocks it and one
 * tile type that scores double. CWAPI finds them all when it starts.
 */
using BepInEx;
using CWAPI.Challenges;
using CWAPI.Characters;
using CWAPI.Items;
using CWAPI.Tiles;
using UnityEngine;

namespace ExampleMod
{
    [BepInPlugin("Example.Mod", "Example Mod", "1.0.0")]
    public class ExamplePlugin : BaseUnityPlugin { }

    public class ExampleItem : ModdedItem
    {
        public override string Name => "Example Item";
        public override string SpritePath => "ExampleMod.ExampleItem.png";
    }

    public class ExampleCharacter : ModdedCharacter
    {
        public ExampleCharacter() : base("Example Character", "EXAMPLE", "Starts with the example item.", new ExampleItem(), "Example",
            Color.white, Color.white, Vector3.zero, Vector3.zero, new List<Type>(), Emotions.Happy) { }
    }

    public class ExampleChallenge : ModdedChallenge
    {
        public override string ChallengeName => "Example Challenge";
        public override Type ChallengeUnlock => typeof(ExampleItem);
    }

    public class ExampleTile : ModdedTileType
    {
        public override string TileName => "Example Tile";

        public override ScorePacket ModifyTileValue(ScorePacket tileValue)
        {
            tileValue.Points *= 2;
            return tileValue;
        }
    }
}
