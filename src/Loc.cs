using System.Globalization;
using System.Windows;

namespace GarviRia.Operator.UI;

/// <summary>The application's texts, read from the string dictionary merged in App.xaml (Strings.xaml).</summary>
public static class Loc
{
    public static string Get(string key) => Get(key, key)!;

    public static string Get(string key, string? fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback ?? key;

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
