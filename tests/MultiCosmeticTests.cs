using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace CosmeticResync.Tests
{
    public class MultiCosmeticTests : PluginTest
    {
        private const string Key = "CosmeticResync_MultiCosmetic";
        private const string Skipped = "Skipping MultiCosmetic save while saved cosmetic names are awaiting restoration";
        private readonly Multi_Cosmetic.Plugin _companion = new GameObject().AddComponent<Multi_Cosmetic.Plugin>();

        // Loads the plug-in with the companion, after saving these names as an earlier session would.
        private void LoadWithSavedNames(string savedNames)
        {
            if (savedNames != null)
            {
                PlayerPrefs.SetString(Key, savedNames);
            }
            Load(_companion);
        }

        private string Published()
        {
            _companion.UpdateCustomPropertiesValue();
            return _companion.PublishedData;
        }

        private Customization OpenPassport(string[] accessories, string[] hats)
        {
            var passport = new GameObject();
            var customization = passport.AddComponent<Customization>();
            SetList(customization, "accessories", accessories);
            SetList(customization, "hats", hats);
            passport.AddComponent<PassportManager>();
            return customization;
        }

        [Fact]
        public void PublishingSavesAndFlushesTheSelectedNames()
        {
            LoadWithSavedNames(null);
            _companion.dataFromString("0,2|1");

            _companion.UpdateCustomPropertiesValue();

            Assert.Equal("[[\"accessories0\",\"accessories2\"],[\"hats1\"]]", PlayerPrefs.GetString(Key));
            Assert.Contains(Key, File.ReadAllText("PlayerPrefs.json"));
        }

        [Fact]
        public void AnIndexThatNoLongerResolvesKeepsTheEarlierNames()
        {
            LoadWithSavedNames(null);
            _companion.dataFromString("0|2");
            _companion.UpdateCustomPropertiesValue();
            SetList(Customization, "hats", "hats0");

            _companion.UpdateCustomPropertiesValue();

            Assert.Contains("[Error:CosmeticResync_Fixed] Hat index #2 cannot be resolved; preserving previously saved MultiCosmetic names", Log.ToString());
            Assert.Equal("[[\"accessories0\"],[\"hats2\"]]", PlayerPrefs.GetString(Key));
        }

        [Fact]
        public void ParsingRestoresSavedNamesAtTheirCurrentIndices()
        {
            LoadWithSavedNames("[[\"accessories2\"],[\"hats0\"]]");
            SetList(Customization, "accessories", "New", "accessories0", "accessories1", "accessories2");
            SetList(Customization, "hats", "New", "hats0");

            _companion.dataFromString("0|1");

            Assert.Equal("3|1", Published());
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("[[\"accessories0\"],[\"Late\"]]", null)]
        [InlineData("not json", "Failed to deserialize CosmeticResync_MultiCosmetic")]
        [InlineData("[[\"accessories0\"]]", "CosmeticResync_MultiCosmetic is malformed; expected two name arrays")]
        public void WithoutUsableSavedNamesTheCompanionParses(string savedNames, string warning)
        {
            LoadWithSavedNames(savedNames);

            _companion.dataFromString("2|1");

            Assert.Equal("2|1", Published());
            if (warning != null)
            {
                Assert.Contains("[Warning:CosmeticResync_Fixed] " + warning, Log.ToString());
            }
        }

        [Fact]
        public void ThePassportRestoresOnceALateNameIsListed()
        {
            LoadWithSavedNames("[[\"accessories1\"],[\"Late\"]]");
            var passport = OpenPassport(new[] { "New", "accessories1" }, new[] { "hats0" });
            passport.gameObject.AddComponent<PassportManager>();
            MonoBehaviour.RunFrame(1f);
            MonoBehaviour.RunFrame(1f);
            _companion.UpdateCustomPropertiesValue();
            _companion.UpdateCustomPropertiesValue();

            SetList(passport, "hats", "hats0", "Late");
            MonoBehaviour.RunFrame(1f);

            Assert.Single(Regex.Matches(Log.ToString(), "Queued MultiCosmetic restore"));
            Assert.Single(Regex.Matches(Log.ToString(), Skipped));
            Assert.Equal("1|1", Published());
            Assert.Contains("Saved 1 accessories and 1 hats", Log.ToString());
        }

        [Fact]
        public void ThePassportGivesUpAfterThirtyTriesAndSavesStayBlocked()
        {
            LoadWithSavedNames("[[\"Gone\"],[]]");
            OpenPassport(new[] { "accessories0" }, new string[0]);
            for (var second = 1; second < 30; second++)
            {
                MonoBehaviour.RunFrame(1f);
            }
            Assert.DoesNotContain("Gone is still unavailable", Log.ToString());

            MonoBehaviour.RunFrame(1f);
            _companion.UpdateCustomPropertiesValue();

            Assert.Contains("[Warning:CosmeticResync_Fixed] Accessory Gone is still unavailable after waiting for cosmetic registration", Log.ToString());
            Assert.Contains(Skipped, Log.ToString());
            Assert.Equal("[[\"Gone\"],[]]", PlayerPrefs.GetString(Key));
        }

        [Fact]
        public void APassportWithoutCustomizationLogsAnError()
        {
            LoadWithSavedNames(null);

            new GameObject().AddComponent<PassportManager>();

            Assert.Contains("[Error:CosmeticResync_Fixed] PassportManager not with Customization? Cannot resync MultiCosmetic", Log.ToString());
            Assert.False(MonoBehaviour.CoroutinesRunning);
        }
    }
}
