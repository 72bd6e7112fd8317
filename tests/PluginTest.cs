using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in's patches and state are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CosmeticResync.Tests
{
    /// <summary>
    /// Plays BepInEx and the game for each test: a new scene whose lists hold "skins0".."skins2",
    /// "eyes0".."eyes2" and so on, cleared prefs, and the console captured. Load adds the plug-in
    /// anew, as BepInEx does at a start.
    /// </summary>
    public abstract class PluginTest
    {
        protected static readonly string[] Lists = { "skins", "eyes", "mouths", "accessories", "fits", "hats", "sashes" };
        protected readonly StringWriter Log = new StringWriter();
        protected readonly Customization Customization;
        protected readonly CharacterCustomization Character;

        protected PluginTest()
        {
            while (MonoBehaviour.CoroutinesRunning)
            {
                MonoBehaviour.RunFrame(1f);
            }
            // As in a new process: no patches, and the plug-in's static state at its defaults.
            new Harmony("tests").UnpatchAll("talnelix.CosmeticResync_Fixed");
            var statics = typeof(CosmeticResync).Assembly.GetTypes()
                .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
            foreach (var field in statics.Where(field => !field.IsLiteral && !field.IsInitOnly))
            {
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
            Chainloader.PluginInfos.Clear();
            PlayerPrefs.DeleteAll();
            CharacterCustomization.Applied.Clear();
            var game = new GameObject();
            Customization = game.AddComponent<Customization>();
            foreach (var list in Lists)
            {
                SetList(Customization, list, list + "0", list + "1", list + "2");
            }
            game.AddComponent<AchievementManager>();
            Character = game.AddComponent<CharacterCustomization>();
            Console.SetOut(Log);
        }

        protected void Load(BaseUnityPlugin companion = null)
        {
            if (companion != null)
            {
                Chainloader.PluginInfos["com.github.Spider-XD-Gaming.Multi-Cosmetic"] = new PluginInfo { Instance = companion };
            }
            new GameObject().AddComponent<CosmeticResync>();
        }

        protected static void SetList(Customization customization, string list, params string[] names)
        {
            var options = names.Select(name => new CustomizationOption { name = name }).ToArray();
            typeof(Customization).GetField(list).SetValue(customization, options);
        }
    }
}
