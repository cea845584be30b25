/*
 * Tests resolving manifest paths under the root. The result must stay inside the root, must not
 * pass through a symbolic link or other reparse point, and may name a reserved updater file only
 * when asked to.
 */
using Lordemex.UpdateSecurity;

namespace Tests;

public sealed class SafePathTests : IDisposable
{
    private readonly TempDir _dir = new(), _outside = new();

    public void Dispose() { _dir.Dispose(); _outside.Dispose(); }

    [Fact]
    public void Paths_resolve_inside_the_root_and_not_through_links()
    {
        Assert.Equal(Path.Combine(_dir.Path, "data", "a.wdf"), ManifestSecurity.ResolveSafePath(_dir.Path, "data/a.wdf"));
        Assert.False(ManifestSecurity.IsPathInsideReparsePoint(_dir.Path, "data/a.wdf"));

        // Once data is a link to a folder outside the root, the same path is refused.
        Directory.CreateSymbolicLink(_dir.File("data"), _outside.Path);
        Assert.Throws<UpdateSecurityException>(() => ManifestSecurity.ResolveSafePath(_dir.Path, "data/a.wdf"));
        Assert.Throws<UpdateSecurityException>(() => ManifestSecurity.EnsureNotReparsePoint(_dir.File("data")));
        Assert.True(ManifestSecurity.IsPathInsideReparsePoint(_dir.Path, "data/a.wdf"));
        // A path that doesn't exist is not a reparse point, so it passes.
        ManifestSecurity.EnsureNotReparsePoint(_dir.File("not/there"));
    }

    [Fact]
    public void Reserved_paths_need_the_flag_and_escapes_are_refused()
    {
        Assert.Throws<UpdateSecurityException>(() => ManifestSecurity.ResolveSafePath(_dir.Path, ManifestSecurity.UpdateTxFileName));
        // The third argument allows the reserved journal name.
        Assert.EndsWith(ManifestSecurity.UpdateTxFileName, ManifestSecurity.ResolveSafePath(_dir.Path, ManifestSecurity.UpdateTxFileName, true));
        // Climbs out of the root into the sibling temporary folder.
        Assert.Throws<UpdateSecurityException>(() => ManifestSecurity.ResolveSafePath(_dir.Path, "../" + Path.GetFileName(_outside.Path) + "/x"));
        Assert.Throws<UpdateSecurityException>(() => ManifestSecurity.ResolveSafePath(" ", "a"));
    }
}
