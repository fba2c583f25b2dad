// Stand-in for BepInEx's keyboard shortcut setting (not BepInEx's code): a main key and its
// modifier keys, written in the .cfg file as "U" or "U + LeftShift".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // The main key first, then the modifiers.
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Length > 0)
                throw new ArgumentException("Can't set modifier keys without a main key");
            _allKeys = new[] { mainKey }
                .Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey && k != KeyCode.None).Distinct())
                .ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>Reads "U" or "U + LeftShift"; text naming no known key gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = (str ?? string.Empty).Split('+')
                    .Select(p => p.Trim())
                    .Where(p => p.Length > 0)
                    .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true))
                    .ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (SystemException e)
            {
                new BepInEx.Logging.ManualLogSource("BepInEx").LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        /// <summary>The text written in the file: the main key, then " + " and each modifier.</summary>
        public override string ToString() =>
            MainKey == KeyCode.None ? string.Empty : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : Modifiers.Aggregate((int)MainKey, (h, k) => h ^ (int)k * 397);
    }
}
