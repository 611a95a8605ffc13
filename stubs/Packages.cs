/*
 * Stand-ins for nickeltin's SDF sprite package (nickeltin.SDF.Runtime) and for FullSerializer,
 * which can't be had here. An SDF metadata asset holds the metadata of the sprite it was made
 * for; FullSerializer's dictionary converter fills a dictionary from deserialised entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace nickeltin.SDF.Runtime
{
    public class SDFSpriteMetadata
    {
        public Sprite SourceSprite;
    }

    public class SDFSpriteMetadataAsset : ScriptableObject
    {
        private SDFSpriteMetadata _metadata = new SDFSpriteMetadata();
    }

    public static class SpriteExtensions
    {
        /// <summary>The assets attached to each sprite.</summary>
        public static readonly Dictionary<Sprite, List<ScriptableObject>> Attached = new Dictionary<Sprite, List<ScriptableObject>>();

        public static void AddScriptableObject(this Sprite sprite, ScriptableObject scriptableObject)
        {
            if (!Attached.TryGetValue(sprite, out var list)) Attached[sprite] = list = new List<ScriptableObject>();
            list.Add(scriptableObject);
        }
    }
}

namespace FullSerializer
{
    /// <summary>Serialised data; here, the entries of a dictionary already read back.</summary>
    public class fsData
    {
        public List<KeyValuePair<object, object>> Entries = new List<KeyValuePair<object, object>>();
    }
}

namespace FullSerializer.Internal
{
    public class fsDictionaryConverter
    {
        public bool TryDeserialize(fsData data, ref object instance, Type storageType)
        {
            instance = instance ?? Activator.CreateInstance(storageType);
            foreach (var entry in data.Entries)
                AddItemToDictionary((IDictionary)instance, entry.Key, entry.Value);
            return true;
        }

        private void AddItemToDictionary(IDictionary dictionary, object key, object value)
        {
            dictionary.Add(key, value);
        }
    }
}
