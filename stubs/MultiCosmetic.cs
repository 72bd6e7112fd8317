// Stand-in for the companion add-on Multi-Cosmetic, written from CosmeticResync's callers: a
// plug-in whose private currentData holds the selected accessory indices and hat indices. Its
// saved text is "accessories|hats", each a comma-separated list, such as "0,2|1".
// PublishedData stands in for the player's custom properties in the network room.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;

namespace Multi_Cosmetic
{
    [BepInPlugin("com.github.Spider-XD-Gaming.Multi-Cosmetic", "Multi-Cosmetic", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private int[][] currentData = { new int[0], new int[0] };

        public string PublishedData { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void dataFromString(string data)
        {
            currentData = data.Split('|')
                .Select(part => part.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray())
                .ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCustomPropertiesValue()
        {
            PublishedData = string.Join("|", currentData.Select(indices => string.Join(",", indices)));
        }
    }
}
