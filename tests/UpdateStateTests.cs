/*
 * Exercises the update state stored in an install directory and the launch gate built on it. A
 * manifest is recorded as accepted, the install is marked pending while files change, and then it
 * is recorded as applied; launch permission is checked at each step. Other tests check that
 * RecordAccepted refuses a lower sequence, a replay with a different hash, a version rollback and
 * a channel switch, and that version comparison follows per-channel rules.
 */
using Lordemex.UpdateSecurity;

namespace Tests;

public sealed class UpdateStateTests : IDisposable
{
    /// <summary>
    /// These are two different 64-character hex strings, the length of a SHA-256 hex digest, so two
    /// records can differ only by hash.
    /// </summary>
    private static readonly string ShaA = new('a', 64), ShaB = new('b', 64);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets an empty directory, and
    /// Dispose removes it.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void State_moves_from_accepted_to_pending_to_applied_and_gates_launch()
    {
        File.WriteAllText(_dir.File("game.exe"), "exe");
        // Before any state file exists, a plain launch is allowed because the executable is
        // present, but a launch that requires applied state is refused.
        Assert.True(ManifestSecurity.CanLaunchExistingInstall(_dir.Path, "game.exe"));
        Assert.False(ManifestSecurity.CanLaunchExistingInstall(_dir.Path, "game.exe", requireAppliedState: true));

        ManifestSecurity.RecordAccepted(_dir.Path, "game", 5, "1.5.0", ShaA);
        ManifestSecurity.MarkPendingUpdate(_dir.Path, "game", "files changing");
        // The pending mark blocks launch even though a manifest was accepted and the executable is
        // still there.
        Assert.False(ManifestSecurity.CanLaunchExistingInstall(_dir.Path, "game.exe"));

        // Recording the applied manifest clears the pending flag, as the next asserts show.
        ManifestSecurity.RecordApplied(_dir.Path, "game", 5, "1.5.0", ShaA);
        var state = ManifestSecurity.ReadUpdateState(_dir.Path)!;
        Assert.False(state.PendingUpdate);
        Assert.Equal(5, state.Applied!.ManifestSeq);
        Assert.True(ManifestSecurity.CanLaunchExistingInstall(_dir.Path, "game.exe", requireAppliedState: true));
        Assert.False(ManifestSecurity.CanLaunchExistingInstall(_dir.Path, "missing.exe"));
    }

    [Fact]
    public void State_file_that_reads_as_null_blocks_launch()
    {
        File.WriteAllText(_dir.File("game.exe"), "exe");
        // The literal JSON null parses to no object, so the file is treated as damaged: reading
        // throws, while the launch gate returns false instead of throwing.
        File.WriteAllText(_dir.File(ManifestSecurity.UpdateStateFileName), "null");

        Assert.Throws<UpdateRecoveryException>(() => ManifestSecurity.ReadUpdateState(_dir.Path));
        Assert.False(ManifestSecurity.CanLaunchExistingInstall(_dir.Path, "game.exe"));
    }

    /// <summary>
    /// Each row starts from the accepted record game/5/1.5.0/ShaA and then offers a second one. An
    /// identical replay and seq 6 at 1.5.1 pass. Seq 4, a different hash at seq 5, a lower version
    /// at seq 6 and a switch to the launcher channel are all refused.
    /// </summary>
    [Theory]
    [InlineData("game", 5, "1.5.0", "a", true)]
    [InlineData("game", 6, "1.5.1", "b", true)]
    [InlineData("game", 4, "1.6.0", "b", false)]
    [InlineData("game", 5, "1.5.0", "b", false)]
    [InlineData("game", 6, "1.4.9", "b", false)]
    [InlineData("launcher", 6, "1.6.0", "b", false)]
    public void Accepting_a_manifest_refuses_downgrades_and_replays(string channel, long seq, string version, string sha, bool accepted)
    {
        ManifestSecurity.RecordAccepted(_dir.Path, "game", 5, "1.5.0", ShaA);
        var ex = Record.Exception(() => ManifestSecurity.RecordAccepted(_dir.Path, channel, seq, version, sha == "a" ? ShaA : ShaB));

        Assert.Equal(accepted, ex is null);
        if (!accepted) Assert.IsType<UpdateSecurityException>(ex);
    }

    /// <summary>
    /// The prerelease rows follow semantic-version precedence: a release outranks its rc, numeric
    /// identifiers compare as numbers (rc.2 &lt; rc.10) and rank below alphanumeric ones, and build
    /// metadata is ignored. For the launcher channel, "v2.0.0" equals "2".
    /// </summary>
    [Theory]
    [InlineData("launcher", "1.10", "1.9", 1)]
    [InlineData("launcher", "v2.0.0", "2", 0)]
    [InlineData("game", "1.10.0", "1.9.0", 1)]
    [InlineData("game", "1.0.0", "1.0.0-rc.1", 1)]
    [InlineData("game", "1.0.0-rc.2", "1.0.0-rc.10", -1)]
    [InlineData("game", "1.0.0-1", "1.0.0-alpha", -1)]
    [InlineData("game", "1.0.0-rc.1", "1.0.0-rc", 1)]
    [InlineData("game", "1.0.0+build.9", "1.0.0+build.1", 0)]
    [InlineData("game", "2", "10", 1)]
    public void Versions_compare_by_channel_rules(string channel, string newer, string older, int sign)
        => Assert.Equal(sign, Math.Sign(ManifestSecurity.CompareVersions(channel, newer, older)));
}
