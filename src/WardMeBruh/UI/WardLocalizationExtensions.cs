namespace WardMeBruh.UI;


/// <summary>
/// Методы-расширения для локализации строк через игровой Localization.
/// </summary>
public static class WardLocalizationExtensions
{
    /// <summary>
    /// Локализует статический текст без подстановки параметров.
    /// </summary>
    public static string Localize(this string text)
    {
        // Null and empty both return an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        if (Localization.instance != null)
        {
            return Localization.instance.Localize(text);
        }

        // Before the game's localization exists, the text is returned untranslated, tokens and
        // all.
        return text;
    }

    /// <summary>
    /// Локализует текст с динамическими параметрами/словами.
    /// </summary>
    public static string Localize(this string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        if (Localization.instance != null)
        {
            return Localization.instance.Localize(text, words);
        }

        // Without localization the words are dropped and the untranslated text is returned.
        return text;
    }
}
