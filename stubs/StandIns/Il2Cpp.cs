/*
 * Stand-in for Il2CppInterop (its attributes and struct arrays) and for the game's asset warehouse
 * (Il2CppSLZ.Marrow.Warehouse), which knows the crates of the levels that the host has loaded.
 */
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(T[] items) => _items = items;
        public int Length => _items.Length;
        /// <summary>
        /// Read-only here over a managed array; Il2CppInterop's indexer can also set items and
        /// works on an IL2CPP array in native memory.
        /// </summary>
        public T this[int index] => _items[index];
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode
    {
        public Barcode(string id) => ID = id;
        public string ID { get; }
    }

    public class Crate
    {
        public Crate(string barcode, string title) => (Barcode, Title) = (new Barcode(barcode), title);
        public Barcode Barcode { get; }
        public string Title { get; }
    }

    public sealed class AssetWarehouse
    {
        private readonly Dictionary<string, Crate> _crates = new();

        public static AssetWarehouse Instance { get; } = new();

        public void AddCrate(Crate crate) => _crates[crate.Barcode.ID] = crate;

        public bool TryGetCrate(Barcode barcode, out Crate crate) => _crates.TryGetValue(barcode.ID, out crate!);
    }
}
