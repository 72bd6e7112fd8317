// Stand-in for the game's own types that the plug-in patches or reads, and for Steam's stats
// (AchievementManager). Only what the plug-in, the example and the tests call. The patched
// methods are kept out of line so that Harmony's patches reach every caller.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T _instance;

        public static T Instance => _instance;

        protected virtual void Awake()
        {
            _instance = (T)this;
        }
    }
}

public class CustomizationOption : UnityEngine.Object
{
}

public class Customization : Singleton<Customization>
{
    public CustomizationOption[] skins = new CustomizationOption[0];
    public CustomizationOption[] eyes = new CustomizationOption[0];
    public CustomizationOption[] mouths = new CustomizationOption[0];
    public CustomizationOption[] accessories = new CustomizationOption[0];
    public CustomizationOption[] fits = new CustomizationOption[0];
    public CustomizationOption[] hats = new CustomizationOption[0];
    public CustomizationOption[] sashes = new CustomizationOption[0];
}

public enum STEAMSTATTYPE
{
    CHARACTER_SKIN,
    EYES,
    MOUTH,
    ACCESSORY,
    OUTFIT,
    HAT,
    SASH
}

public class AchievementManager : Singleton<AchievementManager>
{
    private readonly Dictionary<STEAMSTATTYPE, int> _stats = new Dictionary<STEAMSTATTYPE, int>();

    public bool GetSteamStatInt(STEAMSTATTYPE type, ref int value)
    {
        if (!_stats.TryGetValue(type, out var stat))
        {
            return false;
        }
        value = stat;
        return true;
    }

    public void SetSteamStat(STEAMSTATTYPE type, int value)
    {
        _stats[type] = value;
    }
}

public class PassportManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class CharacterCustomization : MonoBehaviour
{
    private static readonly System.Random _random = new System.Random();

    private static readonly (STEAMSTATTYPE Type, Action<int> Set)[] _setters =
    {
        (STEAMSTATTYPE.CHARACTER_SKIN, SetCharacterSkinColor),
        (STEAMSTATTYPE.EYES, SetCharacterEyes),
        (STEAMSTATTYPE.MOUTH, SetCharacterMouth),
        (STEAMSTATTYPE.ACCESSORY, SetCharacterAccessory),
        (STEAMSTATTYPE.OUTFIT, SetCharacterOutfit),
        (STEAMSTATTYPE.HAT, SetCharacterHat),
        (STEAMSTATTYPE.SASH, SetCharacterSash)
    };

    // Every index applied to the character, in order: what the player would see.
    public static readonly List<(STEAMSTATTYPE Type, int Index)> Applied = new List<(STEAMSTATTYPE Type, int Index)>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterSkinColor(int index) => Apply(STEAMSTATTYPE.CHARACTER_SKIN, index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterEyes(int index) => Apply(STEAMSTATTYPE.EYES, index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterMouth(int index) => Apply(STEAMSTATTYPE.MOUTH, index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterAccessory(int index) => Apply(STEAMSTATTYPE.ACCESSORY, index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterOutfit(int index) => Apply(STEAMSTATTYPE.OUTFIT, index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterHat(int index) => Apply(STEAMSTATTYPE.HAT, index);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacterSash(int index) => Apply(STEAMSTATTYPE.SASH, index);

    public void SetRandomSkinColor() => SetCharacterSkinColor(RandomIndex(Singleton<Customization>.Instance.skins));

    public void SetRandomEyes() => SetCharacterEyes(RandomIndex(Singleton<Customization>.Instance.eyes));

    public void SetRandomMouth() => SetCharacterMouth(RandomIndex(Singleton<Customization>.Instance.mouths));

    public void SetRandomAccessory() => SetCharacterAccessory(RandomIndex(Singleton<Customization>.Instance.accessories));

    public void SetRandomOutfit() => SetCharacterOutfit(RandomIndex(Singleton<Customization>.Instance.fits));

    public void SetRandomHat() => SetCharacterHat(RandomIndex(Singleton<Customization>.Instance.hats));

    // The game's own load: each stored Steam stat applied as a raw index.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryGetCosmeticsFromSteam()
    {
        var value = 0;
        foreach (var (type, set) in _setters)
        {
            if (Singleton<AchievementManager>.Instance.GetSteamStatInt(type, ref value))
            {
                set(value);
            }
        }
    }

    private static int RandomIndex(CustomizationOption[] options) => _random.Next(options.Length);

    private static void Apply(STEAMSTATTYPE type, int index)
    {
        Applied.Add((type, index));
        Singleton<AchievementManager>.Instance?.SetSteamStat(type, index);
    }
}
