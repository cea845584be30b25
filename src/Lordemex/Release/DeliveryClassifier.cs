/*
 * Maps a slash-separated relative path to a kind string. The path is validated first, then looked
 * up in an exact-match optional set, then tested against the policy regexes in file order, and it
 * falls back to "unclassified" if nothing matches. The constructor loads both sources once.
 * ClassifyForShipping turns that fallback into an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lordemex.Release;

/// <summary>交付分类器：路径层 fail-closed，且禁止用绝对路径或隐式父目录绕过规则。</summary>
public sealed class DeliveryClassifier
{
    /// <summary>
    /// Kept in policy array order, and Classify returns the first match, so an earlier rule wins
    /// over any later rule that also matches.
    /// </summary>
    private readonly List<(Regex Pattern, string Kind)> _rules = new();
    /// <summary>
    /// Each entry is optionalPrefix plus one trimmed list line, compared as a whole string ignoring
    /// case.
    /// </summary>
    private readonly HashSet<string> _optional = new(StringComparer.OrdinalIgnoreCase);

    public DeliveryClassifier(string policyPath, string optionalListPath)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(policyPath));
        // Only version 1 is accepted. A missing property makes GetProperty throw before any rule
        // is loaded.
        if (doc.RootElement.GetProperty("classificationVersion").GetInt32() != 1)
        {
            throw new InvalidDataException("Unsupported classification version");
        }
        foreach (var item in doc.RootElement.GetProperty("rules").EnumerateArray())
        {
            _rules.Add((new Regex(item.GetProperty("pattern").GetString()!, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), item.GetProperty("kind").GetString()!));
        }
        var prefix = doc.RootElement.GetProperty("optionalPrefix").GetString()!;
        foreach (var raw in File.ReadLines(optionalListPath))
        {
            var rel = raw.Trim();
            // Because the line is trimmed first, an indented "#" line is skipped as a comment too.
            if (rel.Length == 0 || rel.StartsWith('#')) continue;
            _optional.Add(prefix + rel);
        }
    }

    public string Classify(string path)
    {
        ValidatePath(path);
        // Checked before the rules, so a listed path returns "optional_art" even when a rule would
        // also match it.
        if (_optional.Contains(path)) return "optional_art";
        foreach (var (pattern, kind) in _rules)
        {
            if (pattern.IsMatch(path)) return kind;
        }
        return "unclassified";
    }

    public string ClassifyForShipping(string path)
    {
        var classification = Classify(path);
        if (classification == "unclassified") throw new InvalidDataException("Unreviewed shipping path: " + path);
        return classification;
    }

    public static void ValidatePath(string path)
    {
        // Rejects backslashes, drive colons, wildcards and control characters, so "a\b" and "C:/x"
        // throw before any lookup.
        if (string.IsNullOrEmpty(path) || path.Any(c => c < 32) || path.IndexOfAny("\\:*?\"<>|".ToCharArray()) >= 0)
            throw new InvalidDataException("Invalid or non-canonical Windows path: " + path);
        foreach (var part in path.Split('/'))
        {
            // Splitting on '/' gives an empty part for a leading slash, a trailing slash or "//",
            // so these throw. The device-name test uses the text before the first dot: "con.txt"
            // and "lpt1.log" are rejected, while "console" passes because the pattern is anchored.
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(' ') || part.EndsWith('.') ||
                Regex.IsMatch(part.Split('.')[0], "^(con|prn|aux|nul|com[1-9]|lpt[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                throw new InvalidDataException("Path traversal or Windows alias: " + path);
        }
    }
}
