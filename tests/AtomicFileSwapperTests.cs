/*
 * Tests the journaled file commit on a temporary game root with one target, bin/game.dll. It
 * covers replace, install (a replace with no prior file) and delete. A crashPoint callback throws
 * at named steps to simulate dying mid-commit, and RecoverPendingTransaction must then settle the
 * file and remove the journal. Further tests cover refusing bad stages, stale sessions and broken
 * journals, and the exclusive root lock.
 */
using System.Text;
using Lordemex.UpdateSecurity;

namespace Tests;

public sealed class AtomicFileSwapperTests : IDisposable
{
    /// <summary>
    /// "new content" is 11 UTF-8 bytes, which is why Commit defaults size to 11.
    /// </summary>
    private static readonly byte[] New = Encoding.UTF8.GetBytes("new content");
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// A private exception type lets the test tell the injected crash apart from any real failure.
    /// </summary>
    private sealed class Crash : Exception;

    private string Stage()
    {
        File.WriteAllBytes(_dir.File("bin/game.dll.1.mxy_stage"), New);
        return _dir.File("bin/game.dll.1.mxy_stage");
    }

    /// <summary>
    /// Lists every file under the root except the target, as paths relative to the root, so any
    /// journal, backup or stage shows up here.
    /// </summary>
    private string[] Leftovers() => Directory.GetFiles(_dir.Path, "*", SearchOption.AllDirectories)
        .Select(p => Path.GetRelativePath(_dir.Path, p)).Where(p => p != Path.Combine("bin", "game.dll")).ToArray();

    private void Commit(string op, Action<string>? crashPoint = null, long size = 11, string? sha = null)
    {
        // Install and Replace both call CommitFileReplace; they differ only in whether
        // bin/game.dll exists beforehand.
        if (op == "Delete") AtomicFileSwapper.CommitFileDelete(_dir.Path, "bin/game.dll", crashPoint: crashPoint);
        else AtomicFileSwapper.CommitFileReplace(_dir.Path, "bin/game.dll", Stage(), size, sha ?? ManifestSecurity.ComputeSha256Hex(New), crashPoint: crashPoint);
    }

    private string? Target() => File.Exists(_dir.File("bin/game.dll")) ? File.ReadAllText(_dir.File("bin/game.dll")) : null;

    private void WithOriginal()
    {
        Directory.CreateDirectory(_dir.File("bin"));
        File.WriteAllText(_dir.File("bin/game.dll"), "old");
    }

    [Fact]
    public void Replace_install_and_delete_leave_no_journal_backup_or_stage()
    {
        Directory.CreateDirectory(_dir.File("bin"));
        Commit("Install");
        Assert.Equal("new content", Target());
        File.WriteAllText(_dir.File("bin/game.dll"), "old");
        Commit("Replace");
        Assert.Equal("new content", Target());
        Assert.Empty(Leftovers());
        Commit("Delete");
        Assert.Null(Target());
        Assert.Empty(Leftovers());

        AtomicFileSwapper.WriteMetadataAtomically(_dir.Path, ".wdfcache/x.json", [1]);
        AtomicFileSwapper.WriteMetadataAtomically(_dir.Path, ".wdfcache/x.json", [2, 3]);
        Assert.Equal([2, 3], File.ReadAllBytes(_dir.File(".wdfcache/x.json")));
        // Only .wdfcache/x.json remains, so neither metadata write left a temporary file behind,
        // and the second write replaced the first.
        Assert.Single(Leftovers());
    }

    [Theory]
    [InlineData("Replace", "AfterPrepared", TransactionRecoveryOutcome.OriginalIntact, "old")]
    [InlineData("Replace", "AfterFileOpBeforeCommitted", TransactionRecoveryOutcome.CompletedPrepared, "new content")]
    [InlineData("Replace", "AfterCommittedBeforeCleanup", TransactionRecoveryOutcome.CleanedCommitted, "new content")]
    [InlineData("Replace", "lost target", TransactionRecoveryOutcome.RolledBackToBackup, "old")]
    [InlineData("Install", "AfterPrepared", TransactionRecoveryOutcome.CompletedPrepared, "new content")]
    [InlineData("Delete", "AfterPrepared", TransactionRecoveryOutcome.OriginalIntact, "old")]
    [InlineData("Delete", "AfterFileOpBeforeCommitted", TransactionRecoveryOutcome.RolledBackToBackup, "old")]
    [InlineData("Delete", "AfterCommittedBeforeCleanup", TransactionRecoveryOutcome.CleanedCommitted, null)]
    public void Crash_then_recovery_settles_the_file(string op, string point, TransactionRecoveryOutcome outcome, string? content)
    {
        if (op == "Install") Directory.CreateDirectory(_dir.File("bin"));
        else WithOriginal();
        // "lost target" crashes at the same point as the file-op rows and then deletes the target,
        // so recovery must restore "old" from the backup.
        string at = point == "lost target" ? "AfterFileOpBeforeCommitted" : point;
        Assert.Throws<Crash>(() => Commit(op, p => { if (p == at) throw new Crash(); }));
        if (point == "lost target") File.Delete(_dir.File("bin/game.dll"));
        // After a crash, anything left besides the target must be an updater-reserved path, which
        // manifest validation refuses as a file path.
        Assert.All(Leftovers(), p => Assert.True(ManifestSecurity.IsReservedUpdaterPath(p), p));

        // For example, an Install that crashed after Prepared completes to "new content", while a
        // Delete that crashed after the file operation rolls back to "old".
        Assert.Equal(outcome, AtomicFileSwapper.RecoverPendingTransaction(_dir.Path));
        Assert.Equal(content, Target());
        Assert.False(File.Exists(_dir.File(ManifestSecurity.UpdateTxFileName)));
        // A second recovery finds no journal and must report None, so running recovery again is
        // harmless.
        Assert.Equal(TransactionRecoveryOutcome.None, AtomicFileSwapper.RecoverPendingTransaction(_dir.Path));
    }

    [Theory]
    [InlineData(12, null)]
    [InlineData(11, "0000000000000000000000000000000000000000000000000000000000000000")]
    public void Stage_of_the_wrong_size_or_hash_is_refused(long size, string? sha)
    {
        WithOriginal();
        // The rows pass a size of 12 against the 11-byte stage, or a well-formed hash that doesn't
        // match the stage. Either way the original stays and no journal is left.
        Assert.Throws<UpdateSecurityException>(() => Commit("Replace", null, size, sha));
        Assert.Equal("old", Target());
        Assert.False(File.Exists(_dir.File(ManifestSecurity.UpdateTxFileName)));
    }

    [Fact]
    public void Stale_session_may_not_write()
    {
        WithOriginal();
        // Records an accepted manifest hash for channel "game". A writer that passes a different
        // hash for the same channel is a stale session, so both its file write and its metadata
        // write are refused.
        ManifestSecurity.RecordAccepted(_dir.Path, "game", 2, "1.0", new string('a', 64));

        Assert.Throws<UpdateSecurityException>(() => AtomicFileSwapper.CommitFileReplace(_dir.Path, "bin/game.dll", Stage(), 11, ManifestSecurity.ComputeSha256Hex(New), "game", new string('b', 64)));
        Assert.Throws<UpdateSecurityException>(() => AtomicFileSwapper.WriteMetadataAtomically(_dir.Path, "x.json", [1], "game", new string('b', 64)));
        Assert.Equal("old", Target());
    }

    [Theory]
    [InlineData("{broken")]
    [InlineData("{}")]
    [InlineData("""{"state":"Unknown","operation":"Replace","targetRelPath":"bin/game.dll"}""")]
    [InlineData("""{"state":"Prepared","operation":"Replace","targetRelPath":"bin/game.dll","hadOriginal":true,"originalSize":9}""")]
    public void Broken_journal_blocks_recovery_and_launch(string journal)
    {
        WithOriginal();
        // The rows range from unparseable text to records that recovery must not act on. Recovery
        // throws, launch is refused, and the journal stays on disk.
        File.WriteAllText(_dir.File(ManifestSecurity.UpdateTxFileName), journal);

        Assert.Throws<UpdateRecoveryException>(() => AtomicFileSwapper.RecoverPendingTransaction(_dir.Path));
        Assert.False(ManifestSecurity.CanLaunchExistingInstall(_dir.Path, "bin/game.dll"));
        Assert.True(File.Exists(_dir.File(ManifestSecurity.UpdateTxFileName)));
    }

    [Fact]
    public void Root_lock_is_exclusive()
    {
        Exception? other = null;
        void TryOtherThread(TimeSpan wait)
        {
            // Runs on its own thread and stores any exception in other; Join makes that result
            // visible before the asserts.
            var thread = new Thread(() => other = Record.Exception(() => AtomicFileSwapper.AcquireRootLock(_dir.Path, wait).Dispose()));
            thread.Start();
            thread.Join();
        }
        using (AtomicFileSwapper.AcquireRootLock(_dir.Path))
        {
            TryOtherThread(TimeSpan.FromMilliseconds(50));
            // While the lock is held, a 50 ms wait for the same root fails with
            // UpdateFileTransactionException.
            Assert.IsType<UpdateFileTransactionException>(other);
        }
        TryOtherThread(TimeSpan.FromSeconds(5));
        // Once the lock is released, the same attempt succeeds.
        Assert.Null(other);
    }
}
