/*
 * Looks up English UI texts by key in a "key = text" table embedded in the assembly. The table is
 * read once, on the first Get. Get formats the found text with any arguments; a missing text falls
 * back to the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JaldaRel.Localization;

/// <summary>
/// English UI texts, read once from the embedded table "key = text" (one per line).
/// An unknown key, or a missing table, gives the key itself.
/// </summary>
public static class L
{
    private const string ResourceName = "JaldaRel.asset.Resources.localization_en.txt";

    private static readonly Lazy<Dictionary<string, string>> Texts = new Lazy<Dictionary<string, string>>(Load);

    public static string Get(string key, params object[] args)
    {
        if (key == null || !Texts.Value.TryGetValue(key, out string text)) return key;
        if (args == null || args.Length == 0) return text;
        try
        {
            // Invariant culture makes numbers format the same on every machine. A placeholder with
            // no matching argument throws FormatException, and the catch below then returns the
            // unformatted text.
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    private static Dictionary<string, string> Load()
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        using Stream stream = typeof(L).Assembly.GetManifestResourceStream(ResourceName);
        if (stream == null)
        {
            Plugin.Log?.LogWarning("[L] 임베디드 리소스 " + ResourceName + " 없음 - 키를 그대로 표시");
            return texts;
        }
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
            int split = line.IndexOf(" = ", StringComparison.Ordinal);
            if (split <= 0) continue;
            // The line is split at the first " = " only, so the text may itself contain " = ". The
            // key is trimmed but the text is not. A literal backslash-n becomes a line break. A
            // repeated key keeps its last line.
            texts[line.Substring(0, split).Trim()] = line.Substring(split + 3).Replace("\\n", "\n");
        }
        return texts;
    }
}
