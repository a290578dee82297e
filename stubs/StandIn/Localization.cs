// Host-only hooks of the Localization stand-in: the locales, the tables' entries per locale, the selected locale.
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace StandIn
{
    public static partial class Localization
    {
        internal static readonly Dictionary<(string locale, string table, string key), object> Entries = new();

        /// <summary>Adds a locale by code ("en", "cs") to the available ones; the first added is selected by default.</summary>
        public static Locale AddLocale(string code)
        {
            var locale = LocalizationSettings.Provider.GetLocale(code);
            if (locale == null) LocalizationSettings.Provider.AddLocale(locale = Locale.CreateLocale(code));
            return locale;
        }

        /// <summary>A string table entry in one locale (the locale is added if new).</summary>
        public static void AddString(string locale, string table, string key, string value)
        {
            AddLocale(locale);
            Entries[(locale.ToLowerInvariant(), table, key)] = value;
        }

        /// <summary>An asset table entry in one locale (the locale is added if new).</summary>
        public static void AddAsset(string locale, string table, string key, UnityEngine.Object asset)
        {
            AddLocale(locale);
            Entries[(locale.ToLowerInvariant(), table, key)] = asset;
        }

        /// <summary>Selects a locale by code (adding it if new), as a language menu would.</summary>
        public static void SelectLocale(string code) => LocalizationSettings.SelectedLocale = AddLocale(code);

        internal static void Reset()
        {
            Entries.Clear();
            LocalizationSettings.Reset();
        }
    }
}
