/*
 * Coordinates signing operations through an exclusive lock on a file and an operation.id record in
 * a per-user state directory. A process owns an operation while it holds the lock stream in the
 * lease field. The record file outlives the process, so a crash or an exit without a release
 * leaves an operation reported as pending until Recover clears it. Acquire writes the record and
 * keeps the lock. Release and Recover delete the record and then drop the lock. MarkUncertain
 * blocks Release, so only Recover can end an uncertain operation.
 */
namespace CalnoDex.SigningHost;

/// <summary>Lease backed by an exclusive operating-system file lock.</summary>
public sealed class SigningLease : IDisposable
{
    private readonly string directory;
    private readonly string lockPath;
    private readonly string recordPath;
    /// <summary>
    /// Non-null only while this instance holds the exclusive lock. Disposing it releases the lock.
    /// </summary>
    private FileStream? lease;
    private Guid? ownedOperation;
    /// <summary>
    /// Set by MarkUncertain, or by a failed Release. While set, Release refuses and Recover with
    /// user confirmation is required.
    /// </summary>
    private bool uncertain;

    public SigningLease(string stateDirectory)
    {
        directory = Path.GetFullPath(stateDirectory);
        lockPath = Path.Combine(directory, "lease.lock");
        recordPath = Path.Combine(directory, "operation.id");
    }

    public LeaseResult Status()
    {
        try
        {
            // When the lock is held here, the record on disk must still match the owned id.
            // Otherwise the state cannot be vouched for.
            if (lease is not null)
            {
                Guid? current = ReadRecord();
                return current == ownedOperation
                    ? new LeaseResult(true, uncertain ? "pending" : "active", ownedOperation)
                    : Failure("state_unavailable");
            }
            using FileStream? lockStream = TryLock();
            if (lockStream is null) return new LeaseResult(true, "busy");
            Guid? recorded = ReadRecord();
            return new LeaseResult(true, recorded is null ? "idle" : "pending", recorded);
        }
        catch { return Failure("state_unavailable"); }
    }

    public LeaseResult Acquire(Guid operationId)
    {
        if (operationId == Guid.Empty) return Failure("invalid_request");
        // A second Acquire on the same instance fails even when it uses the same operation id.
        if (lease is not null) return Failure(uncertain ? "pending" : "busy");
        FileStream? lockStream = null;
        try
        {
            lockStream = TryLock();
            if (lockStream is null) return Failure("busy");
            Guid? recorded = ReadRecord();
            // A leftover record blocks new operations. The locally held lock is released by the
            // finally block.
            if (recorded is not null) return new LeaseResult(false, "pending", recorded, "pending");
            Persist(operationId);
            // Ownership of the stream moves to the field, and the local is nulled so that the
            // finally block does not close the lock just taken.
            lease = lockStream; lockStream = null;
            ownedOperation = operationId; uncertain = false;
            return new LeaseResult(true, "active", operationId);
        }
        catch { return Failure("state_unavailable"); }
        finally { lockStream?.Dispose(); }
    }

    public LeaseResult Release(Guid operationId)
    {
        if (lease is null || ownedOperation != operationId) return Failure("not_owner");
        if (uncertain) return new LeaseResult(false, "pending", ownedOperation, "pending");
        try
        {
            if (ReadRecord() != operationId) return Failure("state_unavailable");
            // The record is deleted while the lock is still held, so no other process can find the
            // lock free with a stale record still present.
            File.Delete(recordPath);
            DropLock();
            return new LeaseResult(true, "idle");
        }
        catch { uncertain = true; return Failure("state_unavailable"); }
    }

    public LeaseResult MarkUncertain(Guid operationId)
    {
        if (lease is null || ownedOperation != operationId) return Failure("not_owner");
        uncertain = true;
        return new LeaseResult(true, "pending", operationId);
    }

    public LeaseResult Recover(Guid operationId, Func<bool> confirmNativeClosed)
    {
        if (operationId == Guid.Empty) return Failure("invalid_request");
        // There are two paths. If this instance owns an uncertain operation, that operation is
        // cleared. Otherwise the lock is taken and a record left by another process is cleared,
        // provided its id matches.
        if (lease is not null)
        {
            if (ownedOperation != operationId) return Failure("not_owner");
            if (!uncertain) return Failure("busy");
            try
            {
                if (ReadRecord() != operationId) return Failure("state_unavailable");
                // The user is asked while the lock is still held, so no other operation can start
                // during the prompt.
                if (!confirmNativeClosed()) return new LeaseResult(false, "pending", operationId, "recovery_cancelled");
                File.Delete(recordPath);
                DropLock();
                return new LeaseResult(true, "idle");
            }
            catch { return Failure("state_unavailable"); }
        }
        try
        {
            using FileStream? lockStream = TryLock();
            if (lockStream is null) return Failure("busy");
            if (ReadRecord() != operationId) return Failure("not_owner");
            if (!confirmNativeClosed()) return new LeaseResult(false, "pending", operationId, "recovery_cancelled");
            File.Delete(recordPath);
            return new LeaseResult(true, "idle");
        }
        catch { return Failure("state_unavailable"); }
    }

    private FileStream? TryLock()
    {
        Directory.CreateDirectory(directory);
        RejectReparse(directory);
        RejectReparse(lockPath);
        RejectReparse(recordPath);
        // Opening with FileShare.None is the lock. The lock file itself is never deleted.
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) when (File.Exists(lockPath)) { return null; }
    }

    private Guid? ReadRecord()
    {
        RejectReparse(recordPath);
        if (!File.Exists(recordPath)) return null;
        using FileStream stream = new(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Anything other than exactly 36 bytes throws. Callers report that as state_unavailable.
        if (stream.Length != 36) throw new InvalidDataException();
        byte[] bytes = new byte[36];
        stream.ReadExactly(bytes);
        string raw = new System.Text.UTF8Encoding(false, true).GetString(bytes);
        // The round-trip comparison accepts only the canonical lowercase form. For example, an
        // uppercase GUID parses, but it differs from ToString("D") and is rejected.
        if (!Guid.TryParseExact(raw, "D", out Guid id) || id == Guid.Empty || raw != id.ToString("D"))
            throw new InvalidDataException();
        return id;
    }

    private void Persist(Guid operationId)
    {
        // The record is written to a uniquely named temporary file first, so a reader never sees a
        // partially written record.
        string temporary = Path.Combine(directory, ".pending-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(operationId.ToString("D"));
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // If a record already exists the move fails and nothing is overwritten. The finally
            // block then removes the temporary file.
            File.Move(temporary, recordPath, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void RejectReparse(string path)
    {
        // Any existing path in the state directory that is a reparse point aborts the operation
        // with an IOException.
        if ((File.Exists(path) || Directory.Exists(path)) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException();
    }

    /// <summary>
    /// Derives the reported state from ownership. Without a lease, a "busy" error reports busy and
    /// every other error reports pending. With a lease, the state is pending if uncertain and
    /// active otherwise.
    /// </summary>
    private LeaseResult Failure(string error) => new(false,
        lease is null ? error == "busy" ? "busy" : "pending" : uncertain ? "pending" : "active",
        lease is null ? null : ownedOperation, error);

    private void DropLock()
    {
        // Only the lock and the in-memory ownership are cleared. The record file is left alone.
        lease?.Dispose();
        lease = null;
        ownedOperation = null;
        uncertain = false;
    }

    public void Dispose() => DropLock();
}

/// <summary>
/// Ok tells whether the request succeeded. State is one of idle, busy, active or pending. Error
/// carries a code when Ok is false.
/// </summary>
public sealed record LeaseResult(bool Ok, string State, Guid? OperationId = null, string? Error = null);
