// Stand-in for the game (global-namespace types: rarity, prices, settings, clocks, map rewards, the GameData shortcut), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Rarity { Common, Rare, Unique, Legendary }

public class RarityPrices
{
    readonly int[] prices;
    public RarityPrices(int common, int rare, int unique, int legendary) { prices = new[] { common, rare, unique, legendary }; }
    public int this[Rarity rarity] { [MethodImpl(MethodImplOptions.NoInlining)] get => prices[(int)rarity]; }
}

public class Settings
{
    public static Settings instance = new Settings();
    public readonly RarityPrices bonesToUpgrade = new RarityPrices(10, 15, 25, 40);
}

// A clock whose step is its parent's step (or the engine's frame delta) times the product of its attached scales.
public class Chronometer
{
    public static readonly Chronometer @global = new Chronometer(null);
    public Chronometer parent;
    readonly Dictionary<object, float> scales = new Dictionary<object, float>();

    public Chronometer() : this(@global) { }
    public Chronometer(Chronometer parent) { this.parent = parent; }

    public float timeScale { get { float s = 1; foreach (var v in scales.Values) s *= v; return s; } }
    public float deltaTime => (parent != null ? parent.deltaTime : Time.deltaTime) * timeScale;
    public void AttachTimeScale(object key, float scale) { scales[key] = scale; }
    public void DetachTimeScale(object key) { scales.Remove(key); }
}

// A reward placed in a room. Activate uses it once: gold is earned, a chest hands out its item.
public class MapReward : MonoBehaviour
{
    public enum Type { Gold, Chest }
    public Type type;
    public bool activated;
    public bool hardmode;
    public int gold;

    public bool isHardmodeItem { [MethodImpl(MethodImplOptions.NoInlining)] get => hardmode; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Activate()
    {
        if (activated) return false;
        activated = true;
        OnActivate();
        return true;
    }

    protected virtual void OnActivate()
    {
        if (type == Type.Gold) global::Data.GameData.Currency.gold.Earn(gold);
    }
}

// Shortcut written as GameData.Currency.* by files that import only Data; hands on to the same objects.
public static class GameData
{
    public static class Currency
    {
        public static global::Data.GameData.Currency gold => global::Data.GameData.Currency.gold;
        public static global::Data.GameData.Currency heartQuartz => global::Data.GameData.Currency.heartQuartz;
        public static void SaveAll() { global::Data.GameData.Currency.SaveAll(); }
    }
}
