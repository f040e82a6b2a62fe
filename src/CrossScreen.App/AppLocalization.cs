/*
 * Switches the app's WPF resource dictionaries between a dark and a light theme and between
 * Vietnamese and English string tables, and looks up localized text by resource key. Theme and
 * language each swap one merged dictionary, found by its Source path, so Get and Format see
 * whichever table was applied last.
 */
using System;
using System.Linq;
using System.Windows;

namespace CrossScreen.App;

/// <summary>Localization and theming helper for the application.</summary>
public static class AppLocalization
{
    public static string CurrentLanguage { get; private set; } = "vi";
    public static bool IsEnglish => string.Equals(CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any UI culture other than Vietnamese maps to English, so a German system yields "en".
    /// </summary>
    public static string DetectDefaultLanguage()
    {
        var cultureName = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return cultureName.Equals("vi", StringComparison.OrdinalIgnoreCase) ? "vi" : "en";
    }

    public static void ApplyTheme(bool dark)
    {
        var app = Application.Current;
        if (app is null) return;

        var uri = new Uri(dark ? "Resources/Theme.Dark.xaml" : "Resources/Theme.Light.xaml", UriKind.Relative);
        var newDict = new ResourceDictionary { Source = uri };

        var merged = app.Resources.MergedDictionaries;
        // Walks backward so RemoveAt does not shift entries not yet visited; the new dictionary is
        // appended last, where WPF looks first.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var source = merged[i].Source?.OriginalString;
            if (source is not null && source.Contains("Resources/Theme.", StringComparison.OrdinalIgnoreCase))
                merged.RemoveAt(i);
        }
        merged.Add(newDict);
    }

    public static void ApplyLanguage(string langCode)
    {
        // Every code other than "en", null included, becomes "vi", and CurrentLanguage is updated
        // even when no Application exists.
        var normalized = string.Equals(langCode, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "vi";
        CurrentLanguage = normalized;

        var app = Application.Current;
        if (app is null) return;

        var uri = new Uri($"Resources/Strings.{normalized}.xaml", UriKind.Relative);
        var newDict = new ResourceDictionary { Source = uri };

        var merged = app.Resources.MergedDictionaries;
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var source = merged[i].Source?.OriginalString;
            if (source is not null && source.Contains("Resources/Strings.", StringComparison.OrdinalIgnoreCase))
                merged.RemoveAt(i);
        }
        merged.Add(newDict);
    }

    public static string Get(string key)
    {
        var app = Application.Current;
        if (app is not null)
        {
            // A missing key or a resource that is not a string falls back to returning the key
            // itself.
            var value = app.TryFindResource(key) as string;
            if (value is not null) return value;
        }
        return key;
    }

    public static string Format(string key, params object[] args)
    {
        var template = Get(key);
        try
        {
            // A template like "{0} of {1}" given one argument throws, and the unformatted template
            // is returned instead.
            return string.Format(template, args);
        }
        catch
        {
            return template;
        }
    }
}
