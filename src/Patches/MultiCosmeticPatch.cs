/*
 * Keeps the optional multi-cosmetic plugin's selected accessories and hats by storing option names
 * instead of indices. Its currentData field holds accessory indices in [0] and hat indices in [1],
 * and is read and written by reflection. After each UpdateCustomPropertiesValue, the indices are
 * turned into names and saved as JSON under one PlayerPrefs key. Restoring is tried in the
 * dataFromString prefix and in a coroutine, started from PassportManager.Awake, that retries once
 * a second for up to 30 tries until every name resolves. The flag _restorePending blocks saves
 * until a restore succeeds or the saved data turns out to be absent or unusable.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zorro.Core;

namespace CosmeticResync.Patches
{
    [HarmonyPatch]
    static class MultiCosmeticPatch
    {
        /// <summary>
        /// Set in the plugin's Awake before GetCurrentDataField runs; it stays null when the
        /// multi-cosmetic plugin is not loaded.
        /// </summary>
        internal static BaseUnityPlugin MultiCosmetic;

        /// <summary>
        /// Assigned only after the int[][] type check passes; every entry point returns early while
        /// it is null.
        /// </summary>
        private static FieldInfo _currentData;
        private static bool _restoreQueued = false;
        /// <summary>
        /// True while saved names exist but have not been applied. Cleared on a successful restore,
        /// on missing data or on invalid data. It stays true after the 30 retries run out, so saves
        /// remain blocked for the session.
        /// </summary>
        private static bool _restorePending = false;
        /// <summary>
        /// Limits the skipping-save message to one log per pending period; reset after a save or
        /// when a restore finishes.
        /// </summary>
        private static bool _pendingSaveLogged = false;

        /// <summary>
        /// Retry means Customization is not yet available or some saved name does not resolve;
        /// InvalidData covers an unready plugin and empty, malformed or unparsable saved data.
        /// </summary>
        private enum RestoreResult
        {
            Restored,
            Retry,
            NoSavedData,
            InvalidData
        }

        internal static bool GetCurrentDataField()
        {
            if (MultiCosmetic == null)
            {
                CosmeticResync.Logger.LogError("Missing MultiCosmetic instance");
                return false;
            }
            var multiCosmeticType = MultiCosmetic.GetType();
            var currentDataField = AccessTools.Field(multiCosmeticType, "currentData");
            if (currentDataField == null)
            {
                CosmeticResync.Logger.LogError("MultiCosmetic missing currentData field");
                return false;
            }
            // The exact type is required because the field is later cast to int[][] and replaced
            // with a new int[][].
            if (currentDataField.FieldType != typeof(int[][]))
            {
                CosmeticResync.Logger.LogError("MultiCosmetic.currentData is no longer an int[][]");
                return false;
            }
            _currentData = currentDataField;
            // Seeding the flag from the key means saves are blocked from the start, before any
            // restore has run.
            _restorePending = PlayerPrefs.HasKey("CosmeticResync_MultiCosmetic");
            return true;
        }

        /// <summary>
        /// Returns false, which skips the plugin's dataFromString, only when the restore has just
        /// applied the saved indices. Any other result lets the original run. This prefix tries
        /// once and never waits; retrying is left to the coroutine.
        /// </summary>
        internal static bool PrefixMCDataFromString()
        {
            if (MultiCosmetic == null)
            {
                CosmeticResync.Logger.LogError("Missing MultiCosmetic instance, cannot resync MultiCosmetic");
                return true;
            }
            if (_currentData == null)
            {
                CosmeticResync.Logger.LogError("MultiCosmetic.currentData field not found, cannot Resync Multicosmetic");
                return true;
            }

            return TryRestoreSavedCosmetics(out _, out _) != RestoreResult.Restored;
        }

        internal static void PostfixUpdateCustomPropertiesValue()
        {
            if (MultiCosmetic == null)
            {
                CosmeticResync.Logger.LogError("Missing MultiCosmetic instance? Cannot save MultiCosmetic names");
                return;
            }
            if (_currentData == null)
            {
                CosmeticResync.Logger.LogError("MultiCosmetic.currentData field not found, cannot save MultiCosmetic names");
                return;
            }
            // Saving now could overwrite names that are not yet restored with whatever currentData
            // holds at the moment.
            if (_restorePending)
            {
                if (!_pendingSaveLogged)
                {
                    CosmeticResync.Logger.LogInfo("Skipping MultiCosmetic save while saved cosmetic names are awaiting restoration");
                    _pendingSaveLogged = true;
                }
                return;
            }

            var customisation = Singleton<Customization>.Instance;
            if (!customisation)
            {
                CosmeticResync.Logger.LogError("Customization not initialized? Cannot save MultiCosmetic names");
                return;
            }

            // The cast matches the field type verified in GetCurrentDataField.
            var multiArray = (int[][])_currentData.GetValue(MultiCosmetic);
            if (multiArray == null)
            {
                CosmeticResync.Logger.LogError("MultiCosmetic.currentData is null");
                return;
            }
            if (multiArray.Length != 2)
            {
                CosmeticResync.Logger.LogError($"Expected MultiCosmetic.Plugin.currentData to contain 2 int[], not {multiArray.Length}");
                return;
            }
            if (multiArray[0] == null || multiArray[1] == null)
            {
                CosmeticResync.Logger.LogError("MultiCosmetic.currentData contains a null array");
                return;
            }

            // Short-circuits: if any accessory index fails, hats are not converted and the
            // previously saved JSON is left untouched.
            if (!TryGetCosmeticNames(customisation.accessories, multiArray[0], "Accessory", out var accessories) ||
                !TryGetCosmeticNames(customisation.hats, multiArray[1], "Hat", out var hats))
            {
                return;
            }

            // For example, currentData {{2,0},{1}} becomes [[accessories[2].name,
            // accessories[0].name],[hats[1].name]].
            string namesJson = JsonConvert.SerializeObject(new string[][]
            {
                accessories,
                hats
            });
            PlayerPrefs.SetString("CosmeticResync_MultiCosmetic", namesJson);
            // Flushed at once, unlike the single-slot postfixes in CosmeticPatch.
            PlayerPrefs.Save();
            _pendingSaveLogged = false;
            CosmeticResync.Logger.LogInfo($"Saved {accessories.Length} accessories and {hats.Length} hats");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PassportManager), "Awake")]
        internal static void PostfixPassportManagerAwake(PassportManager __instance)
        {
            var customisation = __instance.GetComponent<Customization>();
            if (customisation)
            {
                // So we can get the current customisation options
                Singleton<Customization>._instance = customisation;
                // Logged on every PassportManager Awake; the guard below ensures only one restore
                // coroutine runs at a time.
                CosmeticResync.Logger.LogInfo("Manually updating MultiCosmetic");
                if (!_restoreQueued)
                {
                    _restoreQueued = true;
                    CosmeticResync.Logger.LogInfo("Queued MultiCosmetic restore; waiting for cosmetic options to become available");
                    // Run on the plugin's own component, so the coroutine does not depend on this
                    // PassportManager staying alive.
                    CosmeticResync.Instance.StartCoroutine(RestoreWhenReady());
                }
            }
            else
            {
                CosmeticResync.Logger.LogError("PassportManager not with Customization? Cannot resync MultiCosmetic");
            }
        }

        /// <summary>
        /// Makes up to 30 attempts, waiting one second of real time (unaffected by timeScale) after
        /// each Retry, or about 30 seconds in all. It stops as soon as a result other than Retry
        /// comes back.
        /// </summary>
        private static IEnumerator RestoreWhenReady()
        {
            string[] missingAccessories = new string[0];
            string[] missingHats = new string[0];

            for (int attempt = 0; attempt < 30; ++attempt)
            {
                var result = TryRestoreSavedCosmetics(out missingAccessories, out missingHats);
                if (result == RestoreResult.NoSavedData)
                {
                    CosmeticResync.Logger.LogInfo("No saved MultiCosmetic names found; keeping MultiCosmetic's current data");
                    _restoreQueued = false;
                    yield break;
                }
                // Restored or InvalidData: either way, nothing is left to retry.
                if (result != RestoreResult.Retry)
                {
                    _restoreQueued = false;
                    _pendingSaveLogged = false;
                    yield break;
                }

                yield return new WaitForSecondsRealtime(1.0f);
            }

            // These lists come from the last attempt only.
            foreach (string missingName in missingAccessories)
            {
                CosmeticResync.Logger.LogWarning($"Accessory {missingName} is still unavailable after waiting for cosmetic registration");
            }
            foreach (string missingName in missingHats)
            {
                CosmeticResync.Logger.LogWarning($"Hat {missingName} is still unavailable after waiting for cosmetic registration");
            }
            // Both lists are empty only when every attempt stopped before name matching, meaning
            // Customization never became available.
            if (missingAccessories.Length == 0 && missingHats.Length == 0)
            {
                CosmeticResync.Logger.LogError("Customization was not ready in time; could not resync MultiCosmetic");
            }
            else
            {
                CosmeticResync.Logger.LogError("Could not resync every saved cosmetic after 30 seconds; preserving saved names and skipping MultiCosmetic saves");
            }
            _restoreQueued = false;
        }

        /// <summary>
        /// Checks that the plugin is ready, then reads the key, parses two name arrays, resolves
        /// them against the current accessories and hats, and only when every name resolves writes
        /// the indices into currentData. _restorePending is cleared for every final result, but not
        /// for Retry.
        /// </summary>
        private static RestoreResult TryRestoreSavedCosmetics(out string[] missingAccessories, out string[] missingHats)
        {
            missingAccessories = new string[0];
            missingHats = new string[0];

            if (MultiCosmetic == null || _currentData == null)
            {
                CosmeticResync.Logger.LogError("MultiCosmetic is not ready; cannot restore saved cosmetics");
                return RestoreResult.InvalidData;
            }

            if (!PlayerPrefs.HasKey("CosmeticResync_MultiCosmetic"))
            {
                _restorePending = false;
                return RestoreResult.NoSavedData;
            }

            string namesData = PlayerPrefs.GetString("CosmeticResync_MultiCosmetic");
            if (string.IsNullOrWhiteSpace(namesData))
            {
                CosmeticResync.Logger.LogWarning("CosmeticResync_MultiCosmetic has no data, nothing to resync");
                _restorePending = false;
                return RestoreResult.InvalidData;
            }

            try
            {
                string[][] names = JsonConvert.DeserializeObject<string[][]>(namesData);
                if (names == null || names.Length != 2 || names[0] == null || names[1] == null)
                {
                    CosmeticResync.Logger.LogWarning("CosmeticResync_MultiCosmetic is malformed; expected two name arrays");
                    _restorePending = false;
                    return RestoreResult.InvalidData;
                }

                // This singleton may not be assigned until the PassportManager postfix sets it;
                // Retry keeps _restorePending set.
                var customisation = Singleton<Customization>.Instance;
                if (!customisation)
                {
                    return RestoreResult.Retry;
                }

                // Both lists are resolved before the check so both missing lists are filled for
                // the warnings in RestoreWhenReady.
                bool accessoriesReady = TryGetCosmeticIndices(customisation.accessories, names[0], out int[] accessoryIndices, out missingAccessories);
                bool hatsReady = TryGetCosmeticIndices(customisation.hats, names[1], out int[] hatIndices, out missingHats);
                if (!accessoriesReady || !hatsReady)
                {
                    return RestoreResult.Retry;
                }

                // Replaces the whole array rather than editing the plugin's existing arrays.
                _currentData.SetValue(MultiCosmetic, new int[][]
                {
                    accessoryIndices,
                    hatIndices
                });
                _restorePending = false;
                CosmeticResync.Logger.LogInfo($"Loaded {accessoryIndices.Length} accessories and {hatIndices.Length} hats");
                return RestoreResult.Restored;
            }
            catch (JsonException)
            {
                CosmeticResync.Logger.LogWarning("Failed to deserialize CosmeticResync_MultiCosmetic");
                _restorePending = false;
                return RestoreResult.InvalidData;
            }
        }

        /// <summary>
        /// Maps option names to their indices, skipping null or unnamed options; with duplicate
        /// names, the last index wins. A null options array leaves every name missing. For example,
        /// names ["a","z"] against options named [a,b] give indices [0], missing ["z"], and false.
        /// </summary>
        private static bool TryGetCosmeticIndices(CustomizationOption[] options, string[] names, out int[] indices, out string[] missingNames)
        {
            var optionIndices = new Dictionary<string, int>();
            if (options != null)
            {
                for (int i = 0; i < options.Length; ++i)
                {
                    var option = options[i];
                    if (option != null && !string.IsNullOrEmpty(option.name))
                    {
                        optionIndices[option.name] = i;
                    }
                }
            }

            var resolvedIndices = new List<int>();
            var missing = new List<string>();
            foreach (string name in names)
            {
                if (!string.IsNullOrEmpty(name) && optionIndices.TryGetValue(name, out int optionIndex))
                {
                    resolvedIndices.Add(optionIndex);
                }
                else
                {
                    // Null names are recorded as a placeholder so they can still be listed in the
                    // warning.
                    missing.Add(name ?? "<null>");
                }
            }

            indices = resolvedIndices.ToArray();
            missingNames = missing.ToArray();
            return missing.Count == 0;
        }

        /// <summary>
        /// Reverses TryGetCosmeticIndices, but is all-or-nothing: one index that is out of range,
        /// or points to a null or unnamed option, fails the whole call and leaves names empty. For
        /// example, indices [0,5] with three options fail at 5.
        /// </summary>
        private static bool TryGetCosmeticNames(CustomizationOption[] options, int[] indices, string cosmeticType, out string[] names)
        {
            var cosmeticNames = new List<string>();
            names = new string[0];

            if (options == null || indices == null)
            {
                CosmeticResync.Logger.LogError($"{cosmeticType} options or indices are null; cannot save MultiCosmetic names");
                return false;
            }

            int optionCount = options.Length;
            foreach (int index in indices)
            {
                if (index >= 0 && index < optionCount && options[index] != null && !string.IsNullOrEmpty(options[index].name))
                {
                    cosmeticNames.Add(options[index].name);
                }
                else
                {
                    CosmeticResync.Logger.LogError($"{cosmeticType} index #{index} cannot be resolved; preserving previously saved MultiCosmetic names");
                    return false;
                }
            }

            names = cosmeticNames.ToArray();
            return true;
        }
    }
}
