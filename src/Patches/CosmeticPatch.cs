/*
 * Replaces the game's Steam-based cosmetic loading with a version that prefers option names kept
 * in PlayerPrefs. Each SetCharacter* postfix saves the chosen option's name under a per-slot key.
 * On load, the prefix maps each saved name back to an index in the current option list. If no pref
 * key exists, it falls back to the Steam stat index, and otherwise to a random pick (or sash 0).
 * Because names are matched, a saved choice follows its option even if the list is reordered.
 */
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace CosmeticResync.Patches
{
    [HarmonyPatch(typeof(CharacterCustomization))]
    static class CosmeticPatch
    {
        /// <summary>
        /// Returning false skips the game's TryGetCosmeticsFromSteam entirely; the early return of
        /// true hands loading back to the game when Customization is missing.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(CharacterCustomization.TryGetCosmeticsFromSteam))]
        private static bool PrefixTryGetCosmeticsFromSteam(ref CharacterCustomization __instance)
        {
            // Customization is a Unity object, so the negation below is true both for null and for
            // a destroyed instance.
            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot Resync cosmetics");
                return true;
            }

            int skinIndex = GetCosmeticFromPrefsOrSteam("CosmeticResync_Skin", STEAMSTATTYPE.CHARACTER_SKIN, customisation.skins);
            // -1 means "nothing found"; index 0 is a real option and is restored.
            if (skinIndex >= 0)
            {
                // SetCharacterSkinColor is itself postfixed below, so applying a restored index
                // also writes its name back; a choice found only through the Steam stat is stored
                // under the pref key from then on.
                CharacterCustomization.SetCharacterSkinColor(skinIndex);
            }
            else
            {
                __instance.SetRandomSkinColor();
            }

            int eyeIndex = GetCosmeticFromPrefsOrSteam("CosmeticResync_Eyes", STEAMSTATTYPE.EYES, customisation.eyes);
            if (eyeIndex >= 0)
            {
                CharacterCustomization.SetCharacterEyes(eyeIndex);
            }
            else
            {
                __instance.SetRandomEyes();
            }

            int mouthIndex = GetCosmeticFromPrefsOrSteam("CosmeticResync_Mouth", STEAMSTATTYPE.MOUTH, customisation.mouths);
            if (mouthIndex >= 0)
            {
                CharacterCustomization.SetCharacterMouth(mouthIndex);
            }
            else
            {
                __instance.SetRandomMouth();
            }

            int accessoryIndex = GetCosmeticFromPrefsOrSteam("CosmeticResync_Accessory", STEAMSTATTYPE.ACCESSORY, customisation.accessories);
            if (accessoryIndex >= 0)
            {
                CharacterCustomization.SetCharacterAccessory(accessoryIndex);
            }
            else
            {
                __instance.SetRandomAccessory();
            }

            int outfitIndex = GetCosmeticFromPrefsOrSteam("CosmeticResync_Outfit", STEAMSTATTYPE.OUTFIT, customisation.fits);
            if (outfitIndex >= 0)
            {
                CharacterCustomization.SetCharacterOutfit(outfitIndex);
            }
            else
            {
                __instance.SetRandomOutfit();
            }

            int hatIndex = GetCosmeticFromPrefsOrSteam("CosmeticResync_Hat", STEAMSTATTYPE.HAT, customisation.hats);
            if (hatIndex >= 0)
            {
                CharacterCustomization.SetCharacterHat(hatIndex);
            }
            else
            {
                __instance.SetRandomHat();
            }

            int sashIndex = GetCosmeticFromPrefsOrSteam("CosmeticResync_Sash", STEAMSTATTYPE.SASH, customisation.sashes);
            if (sashIndex >= 0)
            {
                CharacterCustomization.SetCharacterSash(sashIndex);
            }
            else
            {
                // The sash slot has no random fallback: when nothing is found it resets to option
                // 0, and the postfix then saves option 0's name.
                CharacterCustomization.SetCharacterSash(0);
            }

            return false;
        }

        /// <summary>
        /// Runs after every call that sets a slot, whatever the caller, including the restore
        /// prefix above.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(nameof(CharacterCustomization.SetCharacterSkinColor))]
        private static void PostfixSetCharacterSkinColor(int index)
        {
            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot save skin color");
                return;
            }
            ValidateAndSaveCosmetic(index, "CosmeticResync_Skin", customisation.skins);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(CharacterCustomization.SetCharacterEyes))]
        private static void PostfixSetCharacterEyes(int index)
        {
            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot save eyes");
                return;
            }
            ValidateAndSaveCosmetic(index, "CosmeticResync_Eyes", customisation.eyes);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(CharacterCustomization.SetCharacterMouth))]
        private static void PostfixSetCharacterMouth(int index)
        {
            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot save mouth");
                return;
            }
            ValidateAndSaveCosmetic(index, "CosmeticResync_Mouth", customisation.mouths);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(CharacterCustomization.SetCharacterAccessory))]
        private static void PostfixSetCharacterAccessory(int index)
        {
            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot save accessory name");
                return;
            }
            ValidateAndSaveCosmetic(index, "CosmeticResync_Accessory", customisation.accessories);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(CharacterCustomization.SetCharacterOutfit))]
        private static void PostfixSetCharacterOutfit(int index)
        {
            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot save outfit name");
                return;
            }
            ValidateAndSaveCosmetic(index, "CosmeticResync_Outfit", customisation.fits);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(CharacterCustomization.SetCharacterHat))]
        private static void PostfixSetCharacterHat(int index)
        {
            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot save hat name");
                return;
            }
            ValidateAndSaveCosmetic(index, "CosmeticResync_Hat", customisation.hats);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(CharacterCustomization.SetCharacterSash))]
        private static void PostfixSetCharacterSash(int index)
        {
            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot save sash name");
                return;
            }
            ValidateAndSaveCosmetic(index, "CosmeticResync_Sash", customisation.sashes);
        }

        /// <summary>
        /// Returns an index into options, or -1. When the pref key exists, only the stored name is
        /// used: a blank or unmatched name gives -1 and the Steam stat is not consulted. Only when
        /// the key is absent is the Steam stat read. For example, a stored name equal to
        /// options[3].name gives 3.
        /// </summary>
        private static int GetCosmeticFromPrefsOrSteam(string prefKey, STEAMSTATTYPE steamStatType, CustomizationOption[] options)
        {
            int cosmeticIndex = -1;
            if (PlayerPrefs.HasKey(prefKey))
            {
                var optionName = PlayerPrefs.GetString(prefKey);
                if (!string.IsNullOrWhiteSpace(optionName))
                {
                    for (int i = 0; i < options.Length; ++i)
                    {
                        // The first option with a matching name wins if several share it.
                        if (options[i].name == optionName)
                        {
                            cosmeticIndex = i;
                            break;
                        }
                    }
                    if (cosmeticIndex != -1)
                    {
                        Debug.Log($"[CosmeticResync] Detected {steamStatType} {optionName} as #{cosmeticIndex}");
                    }
                    else
                    {
                        // Returning -1 here leaves the fallback choice to the caller.
                        CosmeticResync.Logger.LogWarning($"{steamStatType} {optionName} is no longer available, picking a random option");
                    }
                }
            }
            else if (Singleton<AchievementManager>.Instance.GetSteamStatInt(steamStatType, ref cosmeticIndex))
            {
                // Steam stats hold raw indices, so an index past the current list (e.g. 12 with 10
                // options) is discarded. Negative values are passed through and treated as "not
                // found" by the caller's >= 0 test.
                if (cosmeticIndex >= options.Length)
                {
                    cosmeticIndex = -1;
                }
            }
            else
            {
                // Set again so that a failed stat read returns -1 whatever value the ref argument
                // holds after the call.
                cosmeticIndex = -1;
            }

            return cosmeticIndex;
        }

        /// <summary>
        /// Saves the option's name rather than its index. An out-of-range index, such as 10 with 10
        /// options, is logged and nothing is written.
        /// </summary>
        private static void ValidateAndSaveCosmetic(int index, string prefKey, CustomizationOption[] options)
        {
            if (index < 0 || index >= options.Length)
            {
                CosmeticResync.Logger.LogError($"Customization index #{index} invalid? Cannot save customization for {prefKey}");
                return;
            }
            // Overwrites any earlier name for this slot; PlayerPrefs.Save is not called here.
            PlayerPrefs.SetString(prefKey, options[index].name);
        }
    }
}
