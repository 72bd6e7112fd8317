using System;
using BepInEx;
using Xunit;

namespace CosmeticResync.Tests
{
    public class LoadTests : PluginTest
    {
        private static readonly string[] GamePatches =
        {
            "CharacterCustomization.TryGetCosmeticsFromSteam", "CharacterCustomization.SetCharacterSkinColor",
            "CharacterCustomization.SetCharacterEyes", "CharacterCustomization.SetCharacterMouth",
            "CharacterCustomization.SetCharacterAccessory", "CharacterCustomization.SetCharacterOutfit",
            "CharacterCustomization.SetCharacterHat", "CharacterCustomization.SetCharacterSash", "PassportManager.Awake"
        };

        [Fact]
        public void AwakeAloneLogsNinePatches()
        {
            Load();

            foreach (var patch in GamePatches)
            {
                Assert.Contains($"Patched {patch}\n", Log.ToString());
            }
            Assert.Contains("] 9 patches applied", Log.ToString());
        }

        [Fact]
        public void AwakeWithTheCompanionPatchesItsTwoMethods()
        {
            Load(new UnityEngine.GameObject().AddComponent<Multi_Cosmetic.Plugin>());

            Assert.Contains("Patched Multi_Cosmetic.Plugin.dataFromString\n", Log.ToString());
            Assert.Contains("Patched Multi_Cosmetic.Plugin.UpdateCustomPropertiesValue\n", Log.ToString());
            Assert.Contains("] 11 patches applied", Log.ToString());
        }

        [Theory]
        [InlineData(typeof(NoCurrentData), "[Error:CosmeticResync_Fixed] MultiCosmetic missing currentData field", 9)]
        [InlineData(typeof(FlatCurrentData), "[Error:CosmeticResync_Fixed] MultiCosmetic.currentData is no longer an int[][]", 9)]
        [InlineData(typeof(NoPublish), "[Error:CosmeticResync_Fixed] Failed to find Multi_Cosmetic.Plugin.UpdateCustomPropertiesValue()", 10)]
        public void AnUnusableCompanionLogsAnErrorAndLosesItsPatches(Type companion, string error, int patches)
        {
            Load((BaseUnityPlugin)Activator.CreateInstance(companion));

            Assert.Contains(error, Log.ToString());
            Assert.Contains($"] {patches} patches applied", Log.ToString());
        }

        private class NoCurrentData : BaseUnityPlugin
        {
            public void dataFromString(string data) { }
            public void UpdateCustomPropertiesValue() { }
        }

        private class FlatCurrentData : BaseUnityPlugin
        {
            private int[] currentData = new int[0];
            public void dataFromString(string data) { }
            public void UpdateCustomPropertiesValue() { }
        }

        private class NoPublish : BaseUnityPlugin
        {
            private int[][] currentData = new int[0][];
            public void dataFromString(string data) { }
        }
    }
}
