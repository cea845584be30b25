/*
 * Tests loading the launcher's INI-style settings: the parsing rules, the defaults, the derived
 * report URL and the URL policy built from the settings.
 */
using Lordemex.UpdateSecurity;
using RalveZa;

namespace Tests;

public sealed class LauncherConfigTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private LauncherConfig Load(params string[] lines)
    {
        File.WriteAllLines(_dir.File("launcher.ini"), lines);
        return LauncherConfig.Load(_dir.File("launcher.ini"));
    }

    [Fact]
    public void Settings_file_is_loaded_and_gives_report_url_and_policy()
    {
        // The file mixes a section header, a commented line, a line with no '=', an empty key, a
        // repeated key and an unparseable number. The later game_dir wins, and max_auto_art_mb
        // falls back to 1024.
        var config = Load(
            "[update]",
            "# game_dir = commented",
            "version_url = https://cdn.example.test/r/manifest.json?a=b",
            "no equals sign here",
            "= empty key",
            "game_dir = first",
            "game_dir = D:/Games/Realm",
            "max_auto_art_mb = lots",
            "allow_insecure_http = YES");

        Assert.Equal("https://cdn.example.test/r/manifest.json?a=b", config.VersionUrl);
        Assert.Equal("D:/Games/Realm", config.GameDir);
        Assert.Equal(1024, config.MaxAutoArtMb);
        Assert.True(config.AllowInsecureHttp);
        // With no report_url, the report URL replaces the manifest's last segment and drops the
        // query, so .../r/manifest.json?a=b gives .../r/report.
        Assert.Equal("https://cdn.example.test/r/report", config.ResolveReportUrl());
        Assert.Equal("https://other.example.test/bug", Load("report_url = https://other.example.test/bug").ResolveReportUrl());

        // The default policy stays production, whatever the file says.
        var policy = config.BuildUrlPolicy();
        Assert.False(policy.EffectiveAllowInsecureHttp);
        Assert.Throws<UpdateSecurityException>(() => policy.ValidateUri(new Uri("http://127.0.0.1/manifest.json")));
        // Only an explicit non-production override lets plain http to the loopback address pass
        // validation.
        config.BuildUrlPolicy(isProductionOverride: false).ValidateUri(new Uri("http://127.0.0.1/manifest.json"));
    }

    /// <summary>
    /// Matching ignores case, as "Yes" shows, but "on" is not accepted.
    /// </summary>
    [Theory]
    [InlineData("true", true)]
    [InlineData("1", true)]
    [InlineData("Yes", true)]
    [InlineData("on", false)]
    [InlineData("0", false)]
    public void Insecure_http_flag_takes_true_1_or_yes(string value, bool expected)
        => Assert.Equal(expected, Load("allow_insecure_http = " + value).AllowInsecureHttp);

    [Fact]
    public void Missing_file_gives_the_defaults()
    {
        // A missing file is not an error.
        var config = LauncherConfig.Load(_dir.File("none.ini"));
        Assert.Equal("game", config.GameDir);
        Assert.False(config.AllowInsecureHttp);
        Assert.Equal("https://update.game-launcher.example/report", config.ResolveReportUrl());
    }
}
