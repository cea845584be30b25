/*
 * Serialises changes to an install root through a named mutex and commits a single-file replace,
 * install or delete as a journaled transaction. Evidence of the original file is captured, a
 * Prepared record is written to the root's transaction file, the file operation runs, the record
 * is rewritten as Committed, and then the backup, the stage and the record are removed.
 * CommitFileReplace and CommitFileDelete first run recovery on any leftover record, which
 * completes it, rolls it back or throws with the files left as found. Records and other metadata
 * are written through a temp file followed by Replace or Move. The optional crashPoint callback
 * fires between these steps.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Lordemex.UpdateSecurity;

/// <summary>
/// 原子替换工具：暂存文件（须位于同一安装根目录下）经长度/哈希校验后，用 File.Replace 或 File.Move 原子交换；
/// 被替换或删除的目标会移到同目录的 .mxy_bak 备份位置（用于崩溃恢复）。
/// </summary>
public static class AtomicFileSwapper
{
    /// <summary>
    /// 文件体积 ≤ 64 MiB 时记录整文件 SHA-256；更大文件记录 size + 起止 64 KiB SHA-256。
    /// 保持 marginal cost 便宜、正确性严格。
    /// </summary>
    private const long FullHashOriginalThresholdBytes = 64L * 1024 * 1024;

    /// <summary>大文件指纹的单侧读取窗口（64 KiB）。</summary>
    private const int FingerprintChunkBytes = 64 * 1024;

    public static IDisposable AcquireRootLock(string rootDir, TimeSpan? timeout = null)
    {
        // Normalising, upper-casing and hashing the root means that spellings differing only in
        // case or a trailing separator map to the same mutex. The first 32 hex characters become
        // the name suffix.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDir));
        var keyBytes = Encoding.UTF8.GetBytes(normalized.ToUpperInvariant());
        var keyHash = ManifestSecurity.ComputeSha256Hex(keyBytes)[..32];
        var mutexName = "Local\\BrinobexUpdateRootLock_" + keyHash;
        var mutex = new Mutex(initiallyOwned: false, name: mutexName);
        var acquired = false;
        try
        {
            try
            {
                // Waits up to the given timeout, or 30 seconds when none is passed.
                acquired = mutex.WaitOne(timeout ?? DefaultLockTimeout);
            }
            catch (AbandonedMutexException)
            {
                acquired = true; // 锁已被前一个退出的进程弃置：当前进程成为所有者，需走事务恢复。
            }

            if (!acquired)
            {
                throw new UpdateFileTransactionException(
                    "安装目录正被另一个更新器实例占用（获取写锁超时）: " + normalized);
            }

            return new MutexLease(mutex);
        }
        catch
        {
            // Runs on a timeout or any other failure. It releases only a mutex this call actually
            // owns, then disposes it so no handle is left open, and rethrows.
            if (acquired)
            {
                try { mutex.ReleaseMutex(); } catch { }
            }
            mutex.Dispose();
            throw;
        }
    }

    private static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Lease returned to callers. Interlocked.Exchange makes a second Dispose a no-op, and
    /// ReleaseMutex errors are swallowed so Dispose itself does not throw.
    /// </summary>
    private sealed class MutexLease : IDisposable
    {
        private Mutex? _mutex;
        public MutexLease(Mutex mutex) { _mutex = mutex; }

        public void Dispose()
        {
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null)
            {
                return;
            }
            try { mutex.ReleaseMutex(); } catch { }
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Takes the root lock and, only when a manifest hash is supplied, checks the session (a null
    /// channel becomes empty). Unlike the commit methods, it does not run pending-transaction
    /// recovery.
    /// </summary>
    public static void WriteMetadataAtomically(
        string rootDir,
        string relFileName,
        byte[] utf8Bytes,
        string? expectedSessionChannel = null,
        string? expectedSessionManifestSha256 = null)
    {
        using var rootLock = AcquireRootLock(rootDir);
        if (!string.IsNullOrEmpty(expectedSessionManifestSha256))
        {
            ManifestSecurity.AssertSessionMatchesAcceptedUnlocked(
                rootDir, expectedSessionChannel ?? string.Empty, expectedSessionManifestSha256);
        }
        WriteMetadataAtomicallyUnlocked(rootDir, relFileName, utf8Bytes);
    }

    /// <summary>
    /// The caller must already hold the root lock. Bytes go to a fresh temp sibling, are flushed to
    /// disk, and then replace the existing file or are moved into place. On failure the temp file
    /// is deleted and the exception rethrown.
    /// </summary>
    internal static void WriteMetadataAtomicallyUnlocked(string rootDir, string relFileName, byte[] utf8Bytes)
    {
        Directory.CreateDirectory(rootDir);
        var full = ManifestSecurity.ResolveSafePath(rootDir, relFileName, true);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // A GUID-named sibling in the same directory keeps the final rename on one volume, and
        // together with CreateNew it cannot collide with another temp file.
        var tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp_meta";
        ManifestSecurity.EnsureNotReparsePoint(tmp);
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(utf8Bytes, 0, utf8Bytes.Length);
                // Flush(true) pushes the bytes to disk before the rename makes the new content
                // visible under the real name.
                fs.Flush(true);
            }
            if (File.Exists(full))
            {
                File.Replace(tmp, full, null, ignoreMetadataErrors: true);
            }
            else
            {
                // Without overwrite, a file that appears after the Exists check makes Move throw,
                // and the catch then removes the temp file.
                File.Move(tmp, full, overwrite: false);
            }
        }
        catch
        {
            if (File.Exists(tmp))
            {
                try { File.Delete(tmp); } catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// 原子替换（或新增）目标文件，并把被替换的旧文件写入 <c>.mxy_bak</c> 备份路径以便崩溃恢复。
    /// </summary>
    /// <param name="rootDir">应用安装目录（绝对）。</param>
    /// <param name="targetRelPath">相对 <paramref name="rootDir"/> 的目标路径。</param>
    /// <param name="stageFullPath">已通过清单哈希/长度校验的暂存文件绝对路径。</param>
    /// <param name="expectedSize">暂存文件长度。</param>
    /// <param name="expectedSha256">暂存文件小写 SHA-256。</param>
    public static void CommitFileReplace(
        string rootDir,
        string targetRelPath,
        string stageFullPath,
        long expectedSize,
        string expectedSha256,
        string channel = "",
        string manifestSha256 = "",
        Action<string>? crashPoint = null)
    {
        using var rootLock = AcquireRootLock(rootDir);
        // Recovery runs under the same lock before anything else. There is one transaction file
        // per root, so an interrupted earlier transaction must be resolved before a new record
        // overwrites it.
        RecoverPendingTransactionUnlocked(rootDir);
        ManifestSecurity.AssertSessionMatchesAcceptedUnlocked(rootDir, channel, manifestSha256);

        Directory.CreateDirectory(rootDir);
        var rootNormFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDir));
        var rootPrefix = ManifestSecurity.EnsureTrailingSeparator(rootNormFull);
        var target = ManifestSecurity.ResolveSafePath(rootDir, targetRelPath, false);
        var targetDir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        var stage = Path.GetFullPath(stageFullPath);
        ManifestSecurity.EnsureNotReparsePoint(stage);
        if (!File.Exists(stage))
        {
            throw new UpdateFileTransactionException("暂存文件不存在: " + stage);
        }
        // rootPrefix ends in a separator, so a sibling such as "game2" does not pass as being
        // under root "game".
        if (!stage.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("暂存文件必须与目标位于同一安装根目录下: " + stage);
        }

        // Size and hash are re-checked here, under the lock and just before the swap, against the
        // caller's expected values.
        var actualSize = new FileInfo(stage).Length;
        if (actualSize != expectedSize)
        {
            throw new UpdateSecurityException($"暂存文件长度不符: expected={expectedSize}, actual={actualSize} ({targetRelPath})");
        }
        if (!string.Equals(ManifestSecurity.ComputeFileSha256Hex(stage), expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("暂存文件 SHA-256 校验失败: " + targetRelPath);
        }

        // 16 hex characters of a GUID give a per-transaction suffix, e.g.
        // "game.dll.1a2b3c4d5e6f7a8b.mxy_bak".
        var txId = Guid.NewGuid().ToString("N")[..16];
        // Stored relative with forward slashes so recovery can resolve them against the root
        // again.
        var stageRel = Path.GetRelativePath(rootNormFull, stage).Replace('\\', '/');
        var backup = target + "." + txId + ".mxy_bak";
        var backupRel = Path.GetRelativePath(rootNormFull, backup).Replace('\\', '/');
        ManifestSecurity.EnsureNotReparsePoint(backup);

        // Decides between Replace and Install. Evidence is taken before the swap, while the target
        // still holds the original content.
        var hadOriginal = File.Exists(target);
        long? originalSize = null;
        string? originalSha256 = null;
        string? originalFingerprint = null;
        if (hadOriginal)
        {
            CaptureOriginalEvidence(target, out originalSize, out originalSha256, out originalFingerprint);
        }

        // BackupRelPath is null for Install, and the expected hash is lower-cased so later
        // comparisons see one form.
        var tx = new UpdateTransactionRecord
        {
            SchemaVersion = 1,
            TxId = txId,
            Channel = channel,
            ManifestSha256 = manifestSha256,
            State = "Prepared",
            Operation = hadOriginal ? "Replace" : "Install",
            TargetRelPath = targetRelPath,
            StageRelPath = stageRel,
            BackupRelPath = hadOriginal ? backupRel : null,
            HadOriginal = hadOriginal,
            OriginalSize = originalSize,
            OriginalSha256 = originalSha256,
            OriginalFingerprint = originalFingerprint,
            ExpectedNewSize = expectedSize,
            ExpectedNewSha256 = expectedSha256.ToLowerInvariant(),
            CreatedAtUtc = DateTimeOffset.UtcNow.ToString("O")
        };
        // The Prepared record is on disk before any file moves, so recovery after a crash at any
        // later step has something to decide from.
        WriteTxUnlocked(rootDir, tx);
        crashPoint?.Invoke("AfterPrepared");

        try
        {
            if (hadOriginal)
            {
                // File.Replace renames the old target to the backup path and the stage into the
                // target, which consumes the stage file.
                File.Replace(stage, target, backup, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(stage, target, overwrite: false);
            }
        }
        catch (Exception ex)
        {
            // The record stays Prepared. The next commit or an explicit recovery compares the
            // files against it and finishes or rolls back.
            throw new UpdateFileTransactionException("原子替换目标文件失败 (" + targetRelPath + "): " + ex.Message, ex);
        }

        crashPoint?.Invoke("AfterFileOpBeforeCommitted");
        tx.State = "Committed";
        // Committed is persisted before cleanup, so a crash during cleanup leaves only leftover
        // files that recovery removes.
        WriteTxUnlocked(rootDir, tx);
        crashPoint?.Invoke("AfterCommittedBeforeCleanup");
        CleanupCommittedTxUnlocked(rootDir, tx);
    }

    /// <summary>删除安装目录中的目标文件（如果不存在则忽略），使用相同的备份机制。</summary>
    public static void CommitFileDelete(
        string rootDir,
        string targetRelPath,
        string channel = "",
        string manifestSha256 = "",
        Action<string>? crashPoint = null)
    {
        using var rootLock = AcquireRootLock(rootDir);
        RecoverPendingTransactionUnlocked(rootDir);
        ManifestSecurity.AssertSessionMatchesAcceptedUnlocked(rootDir, channel, manifestSha256);

        var rootNormFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDir));
        var target = ManifestSecurity.ResolveSafePath(rootDir, targetRelPath, false);
        // A missing target returns without writing a record, but only after recovery and the
        // session check have run.
        if (!File.Exists(target))
        {
            return;
        }

        var txId = Guid.NewGuid().ToString("N")[..16];
        var backup = target + "." + txId + ".mxy_bak";
        var backupRel = Path.GetRelativePath(rootNormFull, backup).Replace('\\', '/');
        ManifestSecurity.EnsureNotReparsePoint(backup);

        CaptureOriginalEvidence(target, out var origSize, out var origSha, out var origFp);

        var tx = new UpdateTransactionRecord
        {
            SchemaVersion = 1,
            TxId = txId,
            Channel = channel,
            ManifestSha256 = manifestSha256,
            State = "Prepared",
            Operation = "Delete",
            TargetRelPath = targetRelPath,
            StageRelPath = null,
            BackupRelPath = backupRel,
            HadOriginal = true,
            OriginalSize = origSize,
            OriginalSha256 = origSha,
            OriginalFingerprint = origFp,
            CreatedAtUtc = DateTimeOffset.UtcNow.ToString("O")
        };
        WriteTxUnlocked(rootDir, tx);
        crashPoint?.Invoke("AfterPrepared");

        try
        {
            // Deletion is a move to the backup path. The file actually disappears when cleanup
            // deletes that backup after the Committed record is written.
            File.Move(target, backup, overwrite: true);
        }
        catch (Exception ex)
        {
            throw new UpdateFileTransactionException("原子删除目标文件失败 (" + targetRelPath + "): " + ex.Message, ex);
        }

        crashPoint?.Invoke("AfterFileOpBeforeCommitted");
        tx.State = "Committed";
        WriteTxUnlocked(rootDir, tx);
        crashPoint?.Invoke("AfterCommittedBeforeCleanup");
        CleanupCommittedTxUnlocked(rootDir, tx);
    }

    /// <summary>
    /// 加载根下 <c>.update_tx.json</c> 并推进回滚/完成状态；内部先获取安装目录写锁。
    /// </summary>
    public static TransactionRecoveryOutcome RecoverPendingTransaction(string rootDir)
    {
        // A missing root returns None without creating a mutex.
        if (!Directory.Exists(rootDir))
        {
            return TransactionRecoveryOutcome.None;
        }
        using var rootLock = AcquireRootLock(rootDir);
        return RecoverPendingTransactionUnlocked(rootDir);
    }

    private static TransactionRecoveryOutcome RecoverPendingTransactionUnlocked(string rootDir)
    {
        var txPath = ManifestSecurity.ResolveSafePath(rootDir, ManifestSecurity.UpdateTxFileName, true);
        if (!File.Exists(txPath))
        {
            return TransactionRecoveryOutcome.None;
        }

        UpdateTransactionRecord tx;
        try
        {
            var txBytes = File.ReadAllBytes(txPath);
            // A JSON literal null deserialises to null and is reported with its own message. It is
            // rethrown below rather than wrapped twice.
            tx = JsonSerializer.Deserialize(txBytes, UpdateSecurityJsonContext.Default.UpdateTransactionRecord)
                 ?? throw new UpdateRecoveryException("事务日志 .update_tx.json 解析为空。");
        }
        catch (UpdateRecoveryException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any read or parse failure becomes a recovery exception. The transaction file is left
            // on disk, so every later commit keeps failing here until it is dealt with.
            throw new UpdateRecoveryException("事务日志 .update_tx.json 已损坏，已保留现场并阻止启动: " + ex.Message, ex);
        }

        if (string.IsNullOrWhiteSpace(tx.TargetRelPath)
            || string.IsNullOrWhiteSpace(tx.Operation)
            || string.IsNullOrWhiteSpace(tx.State))
        {
            throw new UpdateRecoveryException("事务日志 .update_tx.json 缺少关键字段，已保留现场并阻止启动。");
        }

        var target = ManifestSecurity.ResolveSafePath(rootDir, tx.TargetRelPath, false);
        var stage = string.IsNullOrWhiteSpace(tx.StageRelPath) ? null : ManifestSecurity.ResolveSafePath(rootDir, tx.StageRelPath, true);
        var backup = string.IsNullOrWhiteSpace(tx.BackupRelPath) ? null : ManifestSecurity.ResolveSafePath(rootDir, tx.BackupRelPath, true);

        // A Committed record needs no file decisions: only the backup, the stage and the record
        // remain to be removed.
        if (string.Equals(tx.State, "Committed", StringComparison.Ordinal))
        {
            CleanupCommittedTxUnlocked(rootDir, tx);
            return TransactionRecoveryOutcome.CleanedCommitted;
        }

        if (!string.Equals(tx.State, "Prepared", StringComparison.Ordinal))
        {
            throw new UpdateRecoveryException("未知事务状态(" + tx.State + ")，已保留现场并阻止启动。");
        }

        if (string.Equals(tx.Operation, "Delete", StringComparison.Ordinal))
        {
            var targetExists = File.Exists(target);
            var backupExists = backup is not null && File.Exists(backup);

            // Delete recovery: if the target still matches the original, the move never happened
            // and only the record is dropped. If the target is gone and the backup matches, the
            // file is moved back. Any other combination throws.
            if (targetExists && MatchesOriginalEvidence(target, tx))
            {
                DeleteTxFileOnly(txPath);
                return TransactionRecoveryOutcome.OriginalIntact;
            }

            if (!targetExists && backupExists && MatchesOriginalEvidence(backup!, tx))
            {
                File.Move(backup!, target, overwrite: false);
                DeleteTxFileOnly(txPath);
                return TransactionRecoveryOutcome.RolledBackToBackup;
            }

            throw new UpdateRecoveryException(
                "删除事务恢复发现目标与备份状态不一致 (" + tx.TargetRelPath + ")，已保留证据并阻止启动。");
        }

        if (string.Equals(tx.Operation, "Replace", StringComparison.Ordinal)
            || string.Equals(tx.Operation, "Install", StringComparison.Ordinal))
        {
            var targetExists = File.Exists(target);
            var stageExists = stage is not null && File.Exists(stage);
            var backupExists = backup is not null && File.Exists(backup);

            // Checked first: a target that already has the new size and hash means the swap
            // finished, so the record is promoted to Committed and cleaned up.
            if (targetExists && MatchesExpectedNew(target, tx))
            {
                tx.State = "Committed";
                WriteTxUnlocked(rootDir, tx);
                CleanupCommittedTxUnlocked(rootDir, tx);
                return TransactionRecoveryOutcome.CompletedPrepared;
            }

            // A missing target with a matching backup is restored from the backup, so the original
            // file returns.
            if (!targetExists && tx.HadOriginal && backupExists && MatchesOriginalEvidence(backup!, tx))
            {
                var targetDir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                File.Move(backup!, target, overwrite: false);
                DeleteTxFileOnly(txPath);
                return TransactionRecoveryOutcome.RolledBackToBackup;
            }

            // The target still holds the original, so the swap never happened. Only the record is
            // removed, and the stage file is left where it is.
            if (targetExists && tx.HadOriginal && MatchesOriginalEvidence(target, tx))
            {
                DeleteTxFileOnly(txPath);
                return TransactionRecoveryOutcome.OriginalIntact;
            }

            // Install with no target: a stage that verifies as the new content is moved in and
            // committed. Otherwise the record is simply dropped.
            if (!targetExists && !tx.HadOriginal)
            {
                if (stageExists && MatchesExpectedNew(stage!, tx))
                {
                    var targetDir = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }
                    File.Move(stage!, target, overwrite: false);
                    tx.State = "Committed";
                    WriteTxUnlocked(rootDir, tx);
                    CleanupCommittedTxUnlocked(rootDir, tx);
                    return TransactionRecoveryOutcome.CompletedPrepared;
                }
                DeleteTxFileOnly(txPath);
                return TransactionRecoveryOutcome.OriginalIntact;
            }

            // Reached, for example, when the target exists but matches neither the new content nor
            // the original evidence.
            throw new UpdateRecoveryException(
                "替换事务恢复发现目标文件与备份状态无法判定 (" + tx.TargetRelPath + ")，已保留现场并阻止启动。");
        }

        throw new UpdateRecoveryException("未知事务操作类型(" + tx.Operation + ")，已保留现场并阻止启动。");
    }

    /// <summary>
    /// Uses the source-generated JSON context and the same temp-file-and-swap write as other
    /// metadata.
    /// </summary>
    private static void WriteTxUnlocked(string rootDir, UpdateTransactionRecord tx)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(tx, UpdateSecurityJsonContext.Default.UpdateTransactionRecord);
        WriteMetadataAtomicallyUnlocked(rootDir, ManifestSecurity.UpdateTxFileName, bytes);
    }

    /// <summary>
    /// Failures to delete the backup and the stage are swallowed, but the record is deleted last
    /// and may throw. A record that survives stays Committed, and the next recovery repeats this
    /// cleanup.
    /// </summary>
    private static void CleanupCommittedTxUnlocked(string rootDir, UpdateTransactionRecord tx)
    {
        if (!string.IsNullOrWhiteSpace(tx.BackupRelPath))
        {
            var backup = ManifestSecurity.ResolveSafePath(rootDir, tx.BackupRelPath, true);
            if (File.Exists(backup))
            {
                try { File.Delete(backup); } catch { }
            }
        }

        if (!string.IsNullOrWhiteSpace(tx.StageRelPath))
        {
            var stage = ManifestSecurity.ResolveSafePath(rootDir, tx.StageRelPath, true);
            if (File.Exists(stage))
            {
                try { File.Delete(stage); } catch { }
            }
        }

        var txPath = ManifestSecurity.ResolveSafePath(rootDir, ManifestSecurity.UpdateTxFileName, true);
        DeleteTxFileOnly(txPath);
    }

    private static void DeleteTxFileOnly(string txFull)
    {
        if (File.Exists(txFull))
        {
            File.Delete(txFull);
        }
    }

    /// <summary>
    /// At 64 MiB or less, the whole-file hash is stored; above that, the boundary fingerprint is
    /// stored. For example, 10 MiB gets a full SHA-256, 100 MiB gets a fingerprint, and exactly 64
    /// MiB still gets a full hash.
    /// </summary>
    private static void CaptureOriginalEvidence(string path, out long? size, out string? sha256, out string? fingerprint)
    {
        var len = new FileInfo(path).Length;
        size = len;
        if (len <= FullHashOriginalThresholdBytes)
        {
            sha256 = ManifestSecurity.ComputeFileSha256Hex(path);
            fingerprint = null;
            return;
        }
        sha256 = null;
        fingerprint = ComputeBoundaryFingerprint(path, len);
    }

    /// <summary>
    /// Size must match first. The full hash is preferred over the fingerprint, and a record with
    /// neither never matches.
    /// </summary>
    private static bool MatchesOriginalEvidence(string path, UpdateTransactionRecord tx)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        var info = new FileInfo(path);
        if (tx.OriginalSize.HasValue && info.Length != tx.OriginalSize.Value)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(tx.OriginalSha256))
        {
            return string.Equals(
                ManifestSecurity.ComputeFileSha256Hex(path),
                tx.OriginalSha256,
                StringComparison.OrdinalIgnoreCase);
        }
        if (!string.IsNullOrEmpty(tx.OriginalFingerprint))
        {
            var fp = ComputeBoundaryFingerprint(path, info.Length);
            return string.Equals(fp, tx.OriginalFingerprint, StringComparison.OrdinalIgnoreCase);
        }
        // Records without evidence: be conservative and do not treat as a match.
        return false;
    }

    private static bool MatchesExpectedNew(string path, UpdateTransactionRecord tx)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        // Delete records never set these fields, so this always returns false for them.
        if (!tx.ExpectedNewSize.HasValue || string.IsNullOrEmpty(tx.ExpectedNewSha256))
        {
            return false;
        }
        var len = new FileInfo(path).Length;
        if (len != tx.ExpectedNewSize.Value)
        {
            return false;
        }
        return string.Equals(
            ManifestSecurity.ComputeFileSha256Hex(path),
            tx.ExpectedNewSha256,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SHA-256 over the 8-byte length (machine byte order), the first 64 KiB and the last 64 KiB.
    /// With a 100 KiB file, the tail read starts at 36 KiB and overlaps the head. With a file of 64
    /// KiB or less, only the head is hashed.
    /// </summary>
    private static string ComputeBoundaryFingerprint(string path, long len)
    {
        using var inc = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var lengthBytes = BitConverter.GetBytes(len);
        inc.AppendData(lengthBytes);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var buffer = new byte[FingerprintChunkBytes];
        var headRead = ReadUpTo(stream, buffer);
        inc.AppendData(buffer, 0, headRead);
        if (len > FingerprintChunkBytes)
        {
            stream.Seek(Math.Max(0L, len - FingerprintChunkBytes), SeekOrigin.Begin);
            var tailRead = ReadUpTo(stream, buffer);
            inc.AppendData(buffer, 0, tailRead);
        }
        return Convert.ToHexString(inc.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked. It stops at end of stream, so a short
    /// file yields a partial count.
    /// </summary>
    private static int ReadUpTo(Stream s, byte[] buf)
    {
        var total = 0;
        while (total < buf.Length)
        {
            var n = s.Read(buf, total, buf.Length - total);
            if (n <= 0)
            {
                break;
            }
            total += n;
        }
        return total;
    }
}
