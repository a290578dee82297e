// Stand-in for Unity Localization (UnityEngine.Localization, .Settings): locales, localized strings and assets read
// from the tables the host registers per locale (StandIn.Localization); StringChanged follows the selected locale.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Localization.Settings;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] string m_Code;

        public LocaleIdentifier(string code) { m_Code = code ?? ""; }
        public LocaleIdentifier(CultureInfo culture) : this(culture?.Name) { }
        public LocaleIdentifier(SystemLanguage systemLanguage) : this(CodeOf(systemLanguage)) { }

        public string Code => m_Code ?? "";
        public CultureInfo CultureInfo { get { try { return Code == "" ? null : CultureInfo.GetCultureInfo(Code); } catch (CultureNotFoundException) { return null; } } }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public static implicit operator LocaleIdentifier(SystemLanguage language) => new LocaleIdentifier(language);
        public bool Equals(LocaleIdentifier other) => string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => Code.ToLowerInvariant().GetHashCode();
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);
        public override string ToString()
        {
            int i = Array.IndexOf(Codes, Code);
            return $"{(i >= 0 ? ((SystemLanguage)i).ToString() : CultureInfo?.EnglishName ?? "Custom")}({Code})";
        }

        static readonly string[] Codes =
        {
            "af", "ar", "eu", "be", "bg", "ca", "zh", "cs", "da", "nl", "en", "et", "fo", "fi", "fr", "de", "el", "he", "hu",
            "is", "id", "it", "ja", "ko", "lv", "lt", "no", "pl", "pt", "ro", "ru", "sh", "sk", "sl", "es", "sv", "th", "tr",
            "uk", "vi", "zh-Hans", "zh-Hant", "",
        };

        static string CodeOf(SystemLanguage language) => (int)language < Codes.Length ? Codes[(int)language] : "";
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));
        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = identifier;
            locale.name = identifier.ToString();
            return locale;
        }

        public override string ToString() => name;
    }

    namespace Tables
    {
        [Serializable]
        public struct TableReference
        {
            public string TableCollectionName;
            public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
            public override string ToString() => TableCollectionName ?? "";
        }

        [Serializable]
        public struct TableEntryReference
        {
            public string Key;
            public long KeyId;
            public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
            public static implicit operator TableEntryReference(long keyId) => new TableEntryReference { KeyId = keyId };
            public override string ToString() => string.IsNullOrEmpty(Key) ? (KeyId == 0 ? "" : KeyId.ToString()) : Key;
        }
    }

    [Serializable]
    public abstract class LocalizedReference
    {
        [SerializeField] Tables.TableReference m_TableReference;
        [SerializeField] Tables.TableEntryReference m_TableEntryReference;

        public Tables.TableReference TableReference { get => m_TableReference; set { m_TableReference = value; ForceUpdate(); } }
        public Tables.TableEntryReference TableEntryReference { get => m_TableEntryReference; set { m_TableEntryReference = value; ForceUpdate(); } }
        public bool IsEmpty => string.IsNullOrEmpty(m_TableReference.ToString()) || string.IsNullOrEmpty(m_TableEntryReference.ToString());

        public void SetReference(Tables.TableReference table, Tables.TableEntryReference entry)
        {
            m_TableReference = table;
            m_TableEntryReference = entry;
            ForceUpdate();
        }

        protected virtual void ForceUpdate() { }

        internal bool TryGet(out object value)
        {
            value = null;
            var locale = LocalizationSettings.SelectedLocale;
            return !IsEmpty && locale != null &&
                   StandIn.Localization.Entries.TryGetValue((locale.Identifier.Code.ToLowerInvariant(), m_TableReference.ToString(), m_TableEntryReference.ToString()), out value);
        }

        public override string ToString() => $"{m_TableReference}/{m_TableEntryReference}";
    }

    [Serializable]
    public class LocalizedString : LocalizedReference
    {
        public delegate void ChangeHandler(string value);

        ChangeHandler _changed;

        public LocalizedString() { }
        public LocalizedString(Tables.TableReference tableReference, Tables.TableEntryReference entryReference) => SetReference(tableReference, entryReference);

        /// <summary>Called with the string when a handler is added and whenever the selected locale or the reference
        /// changes (not while the reference is empty: nothing is loaded).</summary>
        public event ChangeHandler StringChanged
        {
            add
            {
                if (_changed == null) LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
                _changed += value;
                // The handler is called at once with the string, whereas Unity Localization loads
                // the table asynchronously and may call it only in a later frame.
                if (!IsEmpty) value(GetLocalizedString());
            }
            remove
            {
                _changed -= value;
                if (_changed == null) LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
            }
        }

        /// <summary>The entry in the selected locale, formatted with the arguments ({0}, {1}...).</summary>
        public string GetLocalizedString(params object[] arguments)
        {
            if (IsEmpty) return "";
            if (!TryGet(out var value))
                return $"No translation found for '{TableEntryReference}' in {TableReference}";
            var text = value as string ?? "";
            if (arguments == null || arguments.Length == 0) return text;
            // Arguments are formatted with the invariant culture, whereas Unity Localization
            // formats with the selected locale's culture.
            try { return string.Format(CultureInfo.InvariantCulture, text, arguments); }
            catch (FormatException) { return text; }
        }

        public void RefreshString() { if (!IsEmpty) _changed?.Invoke(GetLocalizedString()); }
        protected override void ForceUpdate() => RefreshString();
        void OnLocaleChanged(Locale locale) => RefreshString();
    }

    [Serializable]
    public class LocalizedAsset<TObject> : LocalizedReference where TObject : Object
    {
        public TObject LoadAsset() => TryGet(out var value) ? value as TObject : null;
    }

    namespace Settings
    {
        public interface ILocalesProvider
        {
            List<Locale> Locales { get; }
            Locale GetLocale(LocaleIdentifier id);
            void AddLocale(Locale locale);
            bool RemoveLocale(Locale locale);
        }

        public class LocalesProvider : ILocalesProvider
        {
            public List<Locale> Locales { get; } = new();
            public Locale GetLocale(LocaleIdentifier id) => Locales.FirstOrDefault(l => l != null && l.Identifier == id);
            public Locale GetLocale(string code) => GetLocale(new LocaleIdentifier(code));
            public void AddLocale(Locale locale) { if (GetLocale(locale.Identifier) == null) Locales.Add(locale); }
            public bool RemoveLocale(Locale locale) => Locales.Remove(locale);
        }

        public class LocalizationSettings : ScriptableObject
        {
            static LocalesProvider _provider;
            static Locale _selected;

            internal static LocalesProvider Provider => _provider ??= NewProvider();

            /// <summary>Play mode starts with English available (selected unless the host selects another).</summary>
            static LocalesProvider NewProvider()
            {
                var provider = new LocalesProvider();
                provider.AddLocale(Locale.CreateLocale("en"));
                return provider;
            }

            public static ILocalesProvider AvailableLocales => Provider;
            public static event Action<Locale> SelectedLocaleChanged;

            public static Locale SelectedLocale
            {
                get => _selected ??= Provider.Locales.FirstOrDefault();
                set
                {
                    if (value == _selected) return;
                    _selected = value;
                    SelectedLocaleChanged?.Invoke(value);
                }
            }

            internal static void Reset()
            {
                _provider = null;
                _selected = null;
                SelectedLocaleChanged = null;
            }
        }
    }
}

namespace UnityEngine
{
    internal static partial class Modules
    {
        static partial void ResetLocalization() => StandIn.Localization.Reset();
    }
}
