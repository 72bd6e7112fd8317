using System.Linq;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace CosmeticResync.Tests
{
    public class CosmeticTests : PluginTest
    {
        private static readonly string[] Keys = { "Skin", "Eyes", "Mouth", "Accessory", "Outfit", "Hat", "Sash" };

        private static void PickEach(int index)
        {
            CharacterCustomization.SetCharacterSkinColor(index);
            CharacterCustomization.SetCharacterEyes(index);
            CharacterCustomization.SetCharacterMouth(index);
            CharacterCustomization.SetCharacterAccessory(index);
            CharacterCustomization.SetCharacterOutfit(index);
            CharacterCustomization.SetCharacterHat(index);
            CharacterCustomization.SetCharacterSash(index);
        }

        [Fact]
        public void EachSetterSavesTheOptionName()
        {
            Load();

            PickEach(1);

            for (var i = 0; i < Keys.Length; i++)
            {
                Assert.Equal(Lists[i] + "1", PlayerPrefs.GetString("CosmeticResync_" + Keys[i]));
            }
        }

        [Fact]
        public void AnInvalidIndexOrNoCustomizationKeepsTheLastName()
        {
            Load();
            CharacterCustomization.SetCharacterHat(2);

            CharacterCustomization.SetCharacterHat(3);
            Singleton<Customization>._instance = null;
            CharacterCustomization.SetCharacterHat(0);

            Assert.Contains("[Error:CosmeticResync_Fixed] Customization index #3 invalid? Cannot save customization for CosmeticResync_Hat", Log.ToString());
            Assert.Contains("[Error:CosmeticResync_Fixed] Customization not initialized? Cannot save hat name", Log.ToString());
            Assert.Equal("hats2", PlayerPrefs.GetString("CosmeticResync_Hat"));
        }

        [Fact]
        public void LoadingAppliesEachSavedNameAtItsCurrentIndex()
        {
            Load();
            PickEach(2);
            foreach (var list in Lists)
            {
                SetList(Customization, list, list + "2", "Inserted", list + "0", list + "1");
            }
            CharacterCustomization.Applied.Clear();

            Character.TryGetCosmeticsFromSteam();

            // Seven applications: the game's own method, which would apply the stats again, is skipped.
            Assert.Equal(Enumerable.Range(0, 7).Select(type => ((STEAMSTATTYPE)type, 0)), CharacterCustomization.Applied);
        }

        [Fact]
        public void AMissingNameOrKeyFallsBackToTheSteamStatOrAPick()
        {
            Load();
            PlayerPrefs.SetString("CosmeticResync_Hat", "Gone");
            PlayerPrefs.SetString("CosmeticResync_Sash", "Gone");
            var stats = Singleton<AchievementManager>.Instance;
            stats.SetSteamStat(STEAMSTATTYPE.EYES, 1);
            stats.SetSteamStat(STEAMSTATTYPE.MOUTH, 7);

            Character.TryGetCosmeticsFromSteam();

            var applied = CharacterCustomization.Applied.ToDictionary(entry => entry.Type, entry => entry.Index);
            Assert.Contains("[Warning:CosmeticResync_Fixed] HAT Gone is no longer available, picking a random option", Log.ToString());
            Assert.Equal(1, applied[STEAMSTATTYPE.EYES]);
            Assert.InRange(applied[STEAMSTATTYPE.MOUTH], 0, 2);
            Assert.InRange(applied[STEAMSTATTYPE.HAT], 0, 2);
            Assert.Equal(0, applied[STEAMSTATTYPE.SASH]);
            Assert.Equal("sashes0", PlayerPrefs.GetString("CosmeticResync_Sash"));
        }

        [Fact]
        public void WithoutCustomizationTheGameLoadsItsOwnStats()
        {
            Load();
            Singleton<AchievementManager>.Instance.SetSteamStat(STEAMSTATTYPE.HAT, 2);
            Singleton<Customization>._instance = null;

            Character.TryGetCosmeticsFromSteam();

            Assert.Contains("[Error:CosmeticResync_Fixed] Customization not initialized? Cannot Resync cosmetics", Log.ToString());
            Assert.Equal(new[] { (STEAMSTATTYPE.HAT, 2) }, CharacterCustomization.Applied);
        }
    }
}
