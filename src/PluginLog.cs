/*
 * Holds fixed identifiers: a release number, several name strings (some ending in .100) and a
 * date, each read-only.
 */
using System;


namespace MelveVo.Plugin.Marketplace.BestBuy
{
    public static class PluginLog
    {
        public const int ReleaseVersion = 100;

        public static string SystemName => $"Marketplace.BestBuy.100";

        public static string SystemName2 => $"Marketplace.BestBuy";

        public static string SystemName3 => $"Plugin.Marketplace.BestBuy.100";

        /// <summary>
        /// Matches SystemName2 plus a trailing dot.
        /// </summary>
        public static string SystemName2All => $"Marketplace.BestBuy.";

        public static string Folder => $"Marketplace.BestBuy";

        /// <summary>
        /// A new DateTime is built on every read.
        /// </summary>
        public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
    }
}
