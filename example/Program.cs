// Plays the host's part over the stand-ins in stubs/: BepInEx loading the plug-ins, then the game
// calling the methods that CosmeticResync has patched.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

var game = new GameObject { name = "Game" };
var customization = game.AddComponent<Customization>();
customization.skins = Options("Pale", "Tan", "Brown");
customization.eyes = Options("Round", "Sleepy", "Wide");
customization.mouths = Options("Smile", "Frown", "Grin");
customization.accessories = Options("None", "Glasses", "Scarf", "Monocle");
customization.fits = Options("Jacket", "Hoodie", "Overalls");
customization.hats = Options("None", "Cap", "Beanie", "Crown");
customization.sashes = Options("Plain", "Striped");
game.AddComponent<AchievementManager>();

// BepInEx loads the soft dependency first, then CosmeticResync, whose Awake patches the game.
var bepInEx = new GameObject { name = "BepInEx_Manager" };
var companion = bepInEx.AddComponent<Multi_Cosmetic.Plugin>();
Chainloader.PluginInfos["com.github.Spider-XD-Gaming.Multi-Cosmetic"] = new PluginInfo { Instance = companion };
bepInEx.AddComponent<CosmeticResync.CosmeticResync>();

Console.WriteLine("-- The player picks Tan, Wide, Smile, Monocle, Hoodie, Crown, Striped");
CharacterCustomization.SetCharacterSkinColor(1);
CharacterCustomization.SetCharacterEyes(2);
CharacterCustomization.SetCharacterMouth(0);
CharacterCustomization.SetCharacterAccessory(3);
CharacterCustomization.SetCharacterOutfit(1);
CharacterCustomization.SetCharacterHat(3);
CharacterCustomization.SetCharacterSash(1);
Console.WriteLine("-- Multi-Cosmetic parses and publishes Glasses, Scarf | Cap, Crown");
companion.dataFromString("1,2|1,3");
companion.UpdateCustomPropertiesValue();

Console.WriteLine("-- Another add-on inserts its options in front of every list");
var lists = new[] { "skins", "eyes", "mouths", "accessories", "fits", "hats", "sashes" };
foreach (var field in lists.Select(typeof(Customization).GetField))
{
    field.SetValue(customization, Options("Neon", "Gold").Concat((CustomizationOption[])field.GetValue(customization)).ToArray());
}
CharacterCustomization.Applied.Clear();
game.AddComponent<CharacterCustomization>().TryGetCosmeticsFromSteam();
foreach (var (type, index) in CharacterCustomization.Applied)
{
    var options = (CustomizationOption[])typeof(Customization).GetField(lists[(int)type]).GetValue(customization);
    Console.WriteLine($"Applied {type}: #{index} {options[index].name}");
}

Console.WriteLine("-- The passport opens; the add-on that lists Crown registers it two seconds later");
var passport = new GameObject { name = "Passport" };
var passportCustomization = passport.AddComponent<Customization>();
passportCustomization.accessories = customization.accessories;
passportCustomization.hats = customization.hats.Where(option => option.name != "Crown").ToArray();
passport.AddComponent<PassportManager>();
for (var seconds = 0.5f; MonoBehaviour.CoroutinesRunning; seconds += 0.5f)
{
    if (seconds == 2f)
    {
        Console.WriteLine($"-- {seconds} s: Crown is registered");
        passportCustomization.hats = customization.hats;
    }
    MonoBehaviour.RunFrame(0.5f);
}
companion.UpdateCustomPropertiesValue();
Console.WriteLine($"Multi-Cosmetic selection: {companion.PublishedData}, saved as {PlayerPrefs.GetString("CosmeticResync_MultiCosmetic")}");
PlayerPrefs.Save();

static CustomizationOption[] Options(params string[] names)
{
    return names.Select(name => new CustomizationOption { name = name }).ToArray();
}
