/*
 * Loads the plugin and installs its Harmony patches. It stores itself and its logger in static
 * fields that the patch classes use. It then applies the attribute-declared patches in this
 * assembly. Only when the optional multi-cosmetic plugin is loaded, and its currentData field
 * passes the check, does it patch two of that plugin's methods by name at runtime. It ends by
 * logging each method this Harmony instance has patched, along with the total.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection;

namespace CosmeticResync
{
    [BepInPlugin(ID, Name, Version)]
    [BepInDependency("MoreCustomizations", DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.Spider-XD-Gaming.Multi-Cosmetic", DependencyFlags.SoftDependency)]
    public class CosmeticResync : BaseUnityPlugin
    {
        internal const string Name = "CosmeticResync_Fixed";
        internal const string Author = "talnelix";
        /// <summary>
        /// Built from the two constants above, and also used below as the Harmony instance id, so
        /// the patches are owned under the same string as the plugin GUID.
        /// </summary>
        internal const string ID = Author + "." + Name;
        internal const string Version = "1.1.0";

        // Unity Style
        internal static CosmeticResync Instance;
        // Bepinex Style
        internal static BepInEx.Logging.ManualLogSource Logger;

        public void Awake()
        {
            // Assigned before PatchAll so any patch that runs afterwards finds both statics set.
            // The PassportManager postfix starts its coroutine through Instance.
            Instance = this;
            Logger = base.Logger;
            var harmony = new Harmony(ID);
            Logger.LogInfo("Applying Harmony patches");

            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // The plugin is only a soft dependency, so its methods are looked up by reflection
            // here rather than referenced, and both patches are skipped when it is absent.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.github.Spider-XD-Gaming.Multi-Cosmetic", out var multiCosmeticInfo))
            {
                Patches.MultiCosmeticPatch.MultiCosmetic = multiCosmeticInfo.Instance;
                // Besides checking the field, this caches it and records whether saved names await
                // restoring; when it returns false, neither method is patched.
                if (Patches.MultiCosmeticPatch.GetCurrentDataField())
                {
                    var multiCosmeticType = multiCosmeticInfo.Instance.GetType();
                    var method = AccessTools.Method(multiCosmeticType, "dataFromString");
                    if (method != null)
                    {
                        // Installed as a prefix so that, when the prefix returns false, the
                        // plugin's own dataFromString body does not run over the restored data.
                        harmony.Patch(method,
                            new HarmonyMethod(AccessTools.Method(typeof(Patches.MultiCosmeticPatch), nameof(Patches.MultiCosmeticPatch.PrefixMCDataFromString))));
                    }
                    else
                    {
                        Logger.LogError("Failed to find Multi_Cosmetic.Plugin.dataFromString()");
                    }
                    method = AccessTools.Method(multiCosmeticType, "UpdateCustomPropertiesValue");
                    if (method != null)
                    {
                        harmony.Patch(method,
                            postfix: new HarmonyMethod(AccessTools.Method(typeof(Patches.MultiCosmeticPatch), nameof(Patches.MultiCosmeticPatch.PostfixUpdateCustomPropertiesValue))));
                    }
                    else
                    {
                        Logger.LogError("Failed to find Multi_Cosmetic.Plugin.UpdateCustomPropertiesValue()");
                    }
                }
            }

            int patchedMethodCount = 0;
            // Lists methods, not patch methods, so a method carrying both a prefix and a postfix
            // is counted once.
            foreach (var method in harmony.GetPatchedMethods())
            {
                Logger.LogInfo($"Patched {method.DeclaringType.FullName}.{method.Name}");
                patchedMethodCount++;
            }
            Logger.LogInfo($"{patchedMethodCount} patches applied");
        }
    }
}
