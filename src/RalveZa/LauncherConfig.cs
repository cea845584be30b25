/*
 * Holds launcher settings with built-in defaults and overwrites them from a key=value text file.
 * It also derives the report URL and turns AllowInsecureHttp into an update URL policy, treating
 * the entry as production unless told otherwise.
 */
using System;
using System.IO;

namespace RalveZa;

/// <summary>启动器配置：字段来自配置文件，未配置时使用默认值。</summary>
public sealed class LauncherConfig
{
    /// <summary>更新入口 URL（默认面向公开发布的 HTTPS）。</summary>
    public string VersionUrl { get; set; } = "https://update.game-launcher.example/manifest.json";

    public string GameDir { get; set; } = "game";
    public string GameExe { get; set; } = "ABENXYQ.exe";
    public string BootstrapExe { get; set; } = "__幻境之旅.exe";
    public int MaxAutoArtMb { get; set; } = 1024;
    public string ReportUrl { get; set; } = "";
    public string ForumUrl { get; set; } = "http://203.0.113.10:5700/";

    /// <summary>
    /// 是否允许非正式入口使用 HTTP；默认 false。只有明确指定 allow_insecure_http=true 时
    /// 该值才为 true，并与是否正式入口一起交给 URL 策略。
    /// </summary>
    public bool AllowInsecureHttp { get; set; }

    /// <summary>根据当前入口生成 URL 策略。</summary>
    public Lordemex.UpdateSecurity.UpdateUrlPolicy BuildUrlPolicy(bool? isProductionOverride = null)
    {
        // 默认按生产处理，防止调用者意外放宽正式入口。
        var isProduction = isProductionOverride ?? true;
        return Lordemex.UpdateSecurity.UpdateUrlPolicy.FromConfig(AllowInsecureHttp, isProduction, null);
    }

    /// <summary>
    /// 错误报告 URL：优先使用配置中的 report_url；未配置时回退到 version_url 同目录。
    /// </summary>
    public string ResolveReportUrl()
    {
        // Without a configured value, everything up to the last '/' of VersionUrl is kept:
        // "a/b/manifest.json" becomes "a/b/report". A URL with no slash gives just "report".
        if (!string.IsNullOrWhiteSpace(ReportUrl))
        {
            return ReportUrl;
        }

        var index = VersionUrl.LastIndexOf('/');
        if (index >= 0)
        {
            return VersionUrl[..(index + 1)] + "report";
        }

        return "report";
    }

    /// <summary>
    /// A missing file yields all defaults. Blank, "#" and "[" lines, lines without '=' and lines
    /// starting with '=' are skipped. Keys match case-sensitively, unknown keys are ignored, and a
    /// repeated key keeps its last value. Values are split at the first '=', so they may contain
    /// '='.
    /// </summary>
    public static LauncherConfig Load(string path)
    {
        var config = new LauncherConfig();
        if (!File.Exists(path))
        {
            return config;
        }

        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('['))
            {
                continue;
            }
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            switch (key)
            {
                case "version_url": config.VersionUrl = value; break;
                case "game_dir": config.GameDir = value; break;
                case "game_exe": config.GameExe = value; break;
                case "bootstrap_exe": config.BootstrapExe = value; break;
                // A non-numeric value leaves the default of 1024 unchanged.
                case "max_auto_art_mb": if (int.TryParse(value, out var m)) config.MaxAutoArtMb = m; break;
                case "report_url": config.ReportUrl = value; break;
                case "forum_url": config.ForumUrl = value; break;
                case "allow_insecure_http": config.AllowInsecureHttp = ParseBool(value); break;
            }
        }
        return config;
    }

    /// <summary>
    /// Only "true" or "yes" in any case, or "1", count as true. Anything else, including typos,
    /// gives false.
    /// </summary>
    private static bool ParseBool(string value)
    {
        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("1", StringComparison.Ordinal)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }
}
