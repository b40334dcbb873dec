/*
 * Maintains a per-mailbox, per-connection SQLite index that maps uppercased words of document
 * fields to documents by trigrams. A search gets either a bounded list of candidate keys or null,
 * which tells the caller to scan. Open checks the file family, holds an exclusive lock file in the
 * mailbox folder and, in Private mode, derives HMAC labelling and AES-GCM reference keys from a
 * protected random master key. Apply writes through one long-lived writer connection under a write
 * gate and ends by storing a proof-bound watermark; Candidates and Watermark read through
 * short-lived connections. A reader-writer lock makes Dispose wait for all of them.
 */
namespace SelveNex.LocalStore;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>Bounded logical search over the protected per-connection cache.</summary>
internal sealed class MailboxSearchIndex : IDisposable
{
    /// <summary>
    /// Stored in the metadata row and mixed into the protection context and the metadata proof, so
    /// an index written with another value fails validation on open.
    /// </summary>
    const int Format = 3;
    const long MiB = 1048576;
    /// <summary>
    /// The empty suffix is the database itself, followed by the SQLite sidecar files and the key
    /// envelope with its temporary; every path check and DeleteFiles walk this whole list.
    /// </summary>
    static readonly string[] FileSuffixes = ["", "-wal", "-shm", "-journal", ".key", ".key.new"];
    /// <summary>
    /// Guards the two static counters below and each instance's _cacheGrant; releasing a
    /// reservation pulses it to wake ReserveSlice waiters.
    /// </summary>
    static readonly object BufferGate = new();
    /// <summary>
    /// Process-wide sum of bytes held by live preparation slices across every index instance.
    /// </summary>
    static long _reservedPreparationBytes;
    /// <summary>
    /// Process-wide sum of every instance's _cacheGrant, kept under one eighth of the memory budget
    /// by ConfigureWriterCache.
    /// </summary>
    static long _grantedCacheBytes;
    readonly string _path;
    readonly string _connectionString;
    readonly FileStream _lease;
    /// <summary>
    /// HMAC key for labels and proofs; null in Unencrypted mode, where labels are raw UTF-8 bytes
    /// and proofs are plain SHA-256.
    /// </summary>
    readonly byte[]? _lookupKey;
    readonly byte[]? _referenceKey;
    /// <summary>
    /// Opened by Initialize and kept for the instance's lifetime; Apply and TrimIdleCache use it
    /// only while holding _writeGate.
    /// </summary>
    SqliteConnection? _writer;
    /// <summary>
    /// SQLite schema_version captured at open; it is part of the metadata proof and CheckHealth
    /// compares against it, so any DDL made after opening is rejected.
    /// </summary>
    long _schemaVersion;
    bool _disposed;
    /// <summary>
    /// This instance's share of _grantedCacheBytes, in bytes; read and changed under BufferGate.
    /// </summary>
    long _cacheGrant;
    /// <summary>
    /// Random id chosen when the database is created and stored in metadata; both proofs include
    /// it, which ties them to this file.
    /// </summary>
    internal Guid Generation { get; private set; }
    internal LocalSearchIndexMode Mode { get; }
    /// <summary>
    /// Watermark, Candidates, Apply and TrimIdleCache take the read side, so they can overlap;
    /// Dispose takes the write side and therefore runs only when none of them is active.
    /// </summary>
    readonly ReaderWriterLockSlim _lifetime = new();
    readonly object _writeGate = new();

    /// <summary>
    /// Derives two independent 32-byte keys from the master key using separate HMAC domain strings,
    /// so the master key is not kept; Open zeroes it afterwards.
    /// </summary>
    MailboxSearchIndex(string path, FileStream lease, byte[]? master, LocalSearchIndexMode mode)
    {
        _path = path;
        _lease = lease;
        Mode = mode;
        if (master != null)
        {
            _lookupKey = HMACSHA256.HashData(master, "SelveNex.LocalIndex.Labels.v1"u8);
            _referenceKey = HMACSHA256.HashData(master, "SelveNex.LocalIndex.References.v1"u8);
        }
        // Pooling is off, so disposing a connection really closes its file handles. Foreign keys
        // are on because postings and grams depend on cascading deletes. A busy database is
        // retried for up to 5 seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false, Cache = SqliteCacheMode.Private,
            DefaultTimeout = 5, ForeignKeys = true
        }.ToString();
    }

    /// <summary>
    /// The mode is validated before any file work, and the path family is checked again after
    /// CreateDirectory because creating the folder changes what exists on disk.
    /// </summary>
    internal static MailboxSearchIndex Open(string directory, Guid mailboxId, Guid connectionId,
        LocalSearchIndexMode mode, ILocalMailProtection protection)
    {
        switch (mode)
        {
            case LocalSearchIndexMode.Unencrypted:
            case LocalSearchIndexMode.Private:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
        }
        ArgumentNullException.ThrowIfNull(protection);
        var folder = MailboxDirectory(directory, mailboxId);
        var path = IndexPath(folder, connectionId);
        RequireSafeIndexFamily(path);
        Directory.CreateDirectory(folder);
        RequireSafeIndexFamily(path);
        // The lease is owned by the new index on success and is released by its Dispose; on
        // failure the catch block below releases it.
        var lease = AcquireLease(folder);
        MailboxSearchIndex? index = null;
        byte[]? key = null;
        try
        {
            if (mode == LocalSearchIndexMode.Private)
            {
                // Protect and Unprotect receive the format, mailbox and connection as context for
                // the envelope.
                var protectionContext = $"SelveNex.SearchIndex.v{Format}/{mailboxId:N}/{connectionId:N}";
                if (File.Exists(path + ".key")) key = protection.Unprotect(ReadEnvelope(path + ".key"), protectionContext);
                else
                {
                    // A database with no key envelope cannot be reopened in Private mode: its
                    // labels and proofs were made with a key that is gone, so a fresh key could
                    // never match them.
                    if (File.Exists(path)) throw new InvalidDataException("Search index key is unavailable.");
                    key = RandomNumberGenerator.GetBytes(32);
                    var envelope = protection.Protect(key, protectionContext);
                    RequireSafeIndexFamily(path);
                    // The envelope goes to .key.new, is flushed to disk, and only then is moved to
                    // .key, so a half-written envelope never sits under the final name.
                    using (var f = new FileStream(path + ".key.new", FileMode.Create,
                        FileAccess.Write, FileShare.None))
                    {
                        f.Write(envelope);
                        f.Flush(true);
                    }
                    RequireSafeIndexFamily(path);
                    File.Move(path + ".key.new", path + ".key");
                }
                // Also rejects an unprotected key of the wrong length, since AES-GCM and HMAC
                // derivation expect 32 bytes.
                if (key.Length != 32) throw new InvalidDataException("Invalid search index key.");
            }
            else if (File.Exists(path + ".key"))
                throw new InvalidDataException("Search index protection has changed.");
            index = new MailboxSearchIndex(path, lease, key, mode);
            // File.Exists is evaluated after any key file has been written, and its result decides
            // between creating the schema and validating it.
            index.Initialize(mailboxId, connectionId, File.Exists(path));
            return index;
        }
        catch
        {
            // Once the instance exists it owns the lease, so disposing it also releases the lock;
            // before that point the lease is disposed directly.
            if (index != null) index.Dispose();
            else lease.Dispose();
            throw;
        }
        finally
        {
            // The master key is zeroed on every path, success or failure; only the derived keys
            // stay in memory until Dispose.
            if (key != null) CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Envelopes must be between 1 and 65536 bytes, which also makes the cast to int safe.
    /// </summary>
    static byte[] ReadEnvelope(string path)
    {
        RequireDirectPath(path);
        using var stream = File.OpenRead(path);
        if (stream.Length is <= 0 or > 65536) throw new InvalidDataException("Invalid search index envelope.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// The folder name is the mailbox id as 32 hex digits without hyphens; an empty id is rejected
    /// so it cannot map to a shared folder.
    /// </summary>
    static string MailboxDirectory(string directory, Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("A mailbox identity is required.", nameof(id));
        return Path.Combine(Path.GetFullPath(directory), id.ToString("N"));
    }

    static string IndexPath(string folder, Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("A connection identity is required.", nameof(id));
        return Path.Combine(folder, id.ToString("N") + ".sqlite");
    }

    /// <summary>
    /// FileShare.None makes any second open of index.lock fail while it is held, whether from this
    /// process or another. DeleteOnClose removes the file when the lease is disposed.
    /// </summary>
    static FileStream AcquireLease(string folder)
    {
        RequireDirectDirectory(folder);
        var path = Path.Combine(folder, "index.lock");
        RequireDirectPath(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
            bufferSize: 1, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Does not take the lease, so the answer can change immediately after it returns.
    /// </summary>
    internal static bool Exists(string directory, Guid mailboxId, Guid connectionId)
    {
        var path = IndexPath(MailboxDirectory(directory, mailboxId), connectionId);
        RequireSafeIndexFamily(path);
        return File.Exists(path);
    }

    /// <summary>
    /// Taking the lease makes this fail with an IOException while any index in the same mailbox
    /// folder is open, because the lock is per folder. File.Delete does not throw for suffixes that
    /// are missing.
    /// </summary>
    internal static void DeleteFiles(string directory, Guid mailboxId, Guid connectionId)
    {
        var folder = MailboxDirectory(directory, mailboxId);
        var path = IndexPath(folder, connectionId);
        RequireSafeIndexFamily(path);
        if (!Directory.Exists(folder)) return;
        using var _ = AcquireLease(folder);
        RequireSafeIndexFamily(path);
        foreach (var suffix in FileSuffixes)
        {
            RequireDirectPath(path + suffix);
            File.Delete(path + suffix);
        }
    }

    /// <summary>
    /// Only names made of a 32-hex-digit id, ".sqlite" and a known suffix are collected; 39 is 32
    /// plus the 7 characters of ".sqlite". The comparison ignores case because ToString("N")
    /// produces lowercase, and the lock file and other files are left in place.
    /// </summary>
    internal static void DeleteMailboxFiles(string directory, Guid mailboxId)
    {
        var folder = MailboxDirectory(directory, mailboxId);
        RequireDirectDirectory(folder);
        if (!Directory.Exists(folder)) return;
        using var _ = AcquireLease(folder);
        var owned = new List<string>();
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder, "*.sqlite*"))
        {
            var name = Path.GetFileName(entry);
            if (name.Length >= 39 && Guid.TryParseExact(name.AsSpan(0, 32), "N", out var identity)
                && FileSuffixes.Any(suffix =>
                    string.Equals(name, identity.ToString("N") + ".sqlite" + suffix,
                        StringComparison.OrdinalIgnoreCase)))
            {
                RequireDirectPath(entry);
                owned.Add(entry);
            }
        }
        // Paths are collected first and deleted afterwards, with the folder and each entry checked
        // again just before its delete.
        foreach (var entry in owned)
        {
            RequireDirectDirectory(folder);
            RequireDirectPath(entry);
            File.Delete(entry);
        }
    }

    SqliteConnection Connect()
    {
        RequireSafeIndexFamily(_path);
        var db = new SqliteConnection(_connectionString);
        try
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "PRAGMA temp_store=MEMORY; PRAGMA trusted_schema=OFF;";
            command.ExecuteNonQuery();
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates or validates the per-connection index in one transaction.
    /// Its key mode and generation live in a keyed metadata proof.
    /// </summary>
    void Initialize(Guid mailbox, Guid connectionId, bool existing)
    {
        // WAL mode lets the separate read connections see the last committed snapshot while a
        // writer transaction is open; journal_mode returns a row, which is why ExecuteScalar is
        // used.
        var db = _writer = Connect();
        using (var pragma = db.CreateCommand())
        {
            pragma.CommandText = "PRAGMA journal_mode=WAL;";
            pragma.ExecuteScalar();
            pragma.CommandText = "PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
        }
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        // For a new file the generation and schema version must be set before MetadataProof runs,
        // because the proof includes both; the version is read after CreateSchema and therefore
        // counts the tables and triggers just created.
        if (!existing)
        {
            CreateSchema(db, tx);
            Generation = Guid.NewGuid();
            _schemaVersion = SchemaVersion(db, tx);
            command.CommandText = "INSERT INTO metadata VALUES(1,$v,$mode,$g,$b)";
            command.Parameters.AddWithValue("$v", Format);
            command.Parameters.AddWithValue("$mode", (int)Mode);
            command.Parameters.AddWithValue("$g", Generation.ToByteArray());
            command.Parameters.AddWithValue("$b", MetadataProof(mailbox, connectionId));
            command.ExecuteNonQuery();
        }
        else
        {
            // Reading schema_version before the proof means any DDL made since creation produces a
            // different proof and the open fails.
            _schemaVersion = SchemaVersion(db, tx);
            command.CommandText = "SELECT version,mode,generation,binding FROM metadata WHERE id=1";
            try
            {
                using var reader = command.ExecuteReader();
                if (!reader.Read() || reader.GetInt32(0) != Format || reader.GetInt32(1) != (int)Mode
                    || reader[2] is not byte[] generation || generation.Length != 16
                    || reader[3] is not byte[] proof)
                    throw new InvalidDataException("Invalid search index metadata.");
                Generation = new Guid(generation);
                // The proof is recomputed from the caller's mailbox, connection and mode; a
                // different owner, mode, schema or, in Private mode, a different key makes it
                // mismatch.
                if (Generation == Guid.Empty || !CryptographicOperations.FixedTimeEquals(proof,
                        MetadataProof(mailbox, connectionId)))
                    throw new InvalidDataException("Search index owner, protection or schema changed.");
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == 1)
            {
                throw new InvalidDataException("Search index schema is unavailable.", exception);
            }
            // Rejects a file whose health row was marked dirty by a write made outside Apply.
            CheckHealth(db, tx);
        }
        tx.Commit();
    }

    /// <summary>
    /// Document rows are unique per (stream, identity). The partial_docs index serves lookups of
    /// partial documents, grams cascade from vocabulary, and postings cascade from documents.
    /// Vocabulary rows are only removed by Batch pruning once no postings refer to them.
    /// </summary>
    static void CreateSchema(SqliteConnection db, SqliteTransaction tx)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            CREATE TABLE metadata(id INTEGER PRIMARY KEY CHECK(id=1), version INTEGER NOT NULL, mode INTEGER NOT NULL, generation BLOB NOT NULL, binding BLOB NOT NULL);
            CREATE TABLE checkpoints(stream BLOB PRIMARY KEY, watermark INTEGER NOT NULL, proof BLOB NOT NULL) WITHOUT ROWID;
            CREATE TABLE health(id INTEGER PRIMARY KEY CHECK(id=1), active INTEGER NOT NULL, dirty INTEGER NOT NULL);
            INSERT INTO health VALUES(1,0,0);
            CREATE TABLE documents(id INTEGER PRIMARY KEY, stream BLOB NOT NULL, identity BLOB NOT NULL,
                reference BLOB NOT NULL, partial INTEGER NOT NULL, UNIQUE(stream,identity));
            CREATE INDEX partial_docs ON documents(stream,id) WHERE partial=1;
            CREATE TABLE vocabulary(id INTEGER PRIMARY KEY, term BLOB NOT NULL UNIQUE);
            CREATE TABLE grams(gram BLOB NOT NULL, word INTEGER NOT NULL REFERENCES vocabulary(id) ON DELETE CASCADE,
                PRIMARY KEY(gram,word)) WITHOUT ROWID;
            CREATE INDEX vocabulary_grams ON grams(word);
            CREATE TABLE fields(id INTEGER PRIMARY KEY, name BLOB NOT NULL UNIQUE);
            CREATE TABLE postings(word INTEGER NOT NULL REFERENCES vocabulary(id), field INTEGER NOT NULL REFERENCES fields(id),
                doc INTEGER NOT NULL REFERENCES documents(id) ON DELETE CASCADE, PRIMARY KEY(word,field,doc)) WITHOUT ROWID;
            CREATE INDEX document_terms ON postings(doc);
            """;
        command.ExecuteNonQuery();
        // Creates 18 triggers, one for each action on each of the six tables. While health.active
        // is 0, any change sets dirty to 1. Apply sets active to 1 for its own transaction, so
        // only writes made outside Apply mark the file, and CheckHealth then rejects it
        // permanently.
        foreach (var table in new[] { "checkpoints", "fields", "documents", "vocabulary", "grams", "postings" })
        {
            foreach (var action in new[] { "INSERT", "UPDATE", "DELETE" })
            {
                command.CommandText = $"CREATE TRIGGER guard_{table}_{action} AFTER {action} ON {table} " +
                    "WHEN (SELECT active FROM health WHERE id=1)=0 BEGIN UPDATE health SET dirty=1 WHERE id=1; END;";
                command.ExecuteNonQuery();
            }
        }
    }

    static long SchemaVersion(SqliteConnection db, SqliteTransaction tx)
    {
        using var command = Statement(db, tx, "PRAGMA main.schema_version");
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// A single query requires active=0, dirty=0 and a matching stored generation, and
    /// schema_version must still equal the value captured at open.
    /// </summary>
    void CheckHealth(SqliteConnection db, SqliteTransaction tx)
    {
        using var command = Statement(db, tx,
            """
            SELECT 1 FROM health,metadata WHERE health.id=1 AND active=0 AND dirty=0
            AND metadata.id=1 AND generation=$g
            """,
            ("$g", SqliteType.Blob));
        command.Parameters[0].Value = Generation.ToByteArray();
        if (SchemaVersion(db, tx) != _schemaVersion || command.ExecuteScalar() == null)
            throw new InvalidDataException("Search index changed outside the indexer.");
    }

    /// <summary>
    /// For example
    /// "meta/3/&lt;mode&gt;/&lt;mailbox&gt;/&lt;connection&gt;/&lt;generation&gt;/&lt;schemaVersion&gt;",
    /// using invariant culture and 32-hex-digit ids.
    /// </summary>
    byte[] MetadataProof(Guid mailbox, Guid connection) =>
        Proof(FormattableString.Invariant(
            $"meta/{Format}/{(int)Mode}/{mailbox:N}/{connection:N}/{Generation:N}/{_schemaVersion}"));

    /// <summary>
    /// Binds a watermark to this file's generation and to the hex of the stream label, so a
    /// checkpoint row moved to another stream or another file no longer verifies.
    /// </summary>
    byte[] WatermarkProof(byte[] stream, long mark) =>
        Proof(FormattableString.Invariant($"watermark/{Generation:N}/{Convert.ToHexString(stream)}/{mark}"));

    byte[] Proof(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // With no lookup key the proof is an unkeyed SHA-256 of the same string.
        return _lookupKey == null ? SHA256.HashData(bytes) : HMACSHA256.HashData(_lookupKey, bytes);
    }

    /// <summary>
    /// Runs CheckHealth first, so every watermark read also validates the file. Returns -1 when the
    /// stream has no checkpoint row.
    /// </summary>
    long ReadWatermark(SqliteConnection db, SqliteTransaction tx, byte[] stream)
    {
        CheckHealth(db, tx);
        using var command = Statement(db, tx,
            "SELECT watermark,proof FROM checkpoints WHERE stream=$s", ("$s", SqliteType.Blob));
        command.Parameters[0].Value = stream;
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return -1;
        var protectedMark = reader.GetInt64(0);
        if (reader[1] is not byte[] proof || !CryptographicOperations.FixedTimeEquals(proof,
                WatermarkProof(stream, protectedMark)))
            throw new InvalidDataException("Invalid search index coverage checkpoint.");
        return protectedMark;
    }

    /// <summary>
    /// The NUL separator keeps domains apart, so the same text gets different labels under "word",
    /// "field" and "stream". In Unencrypted mode the stored bytes are the readable text itself.
    /// </summary>
    byte[] Label(string domain, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(domain + "\0" + value);
        return _lookupKey == null ? bytes : HMACSHA256.HashData(_lookupKey, bytes);
    }

    /// <summary>
    /// The layout is a 12-byte random nonce, a 16-byte tag, then the ciphertext; a 10-byte key
    /// therefore becomes 38 bytes. The identity is used as associated data, which ties each
    /// reference to its document's identity.
    /// </summary>
    byte[] EncodeReference(string key, byte[] identity)
    {
        var bytes = Encoding.UTF8.GetBytes(key);
        if (_referenceKey == null) return bytes;
        var wrapped = new byte[28 + bytes.Length];
        RandomNumberGenerator.Fill(wrapped.AsSpan(0, 12));
        using var aes = new AesGcm(_referenceKey, 16);
        aes.Encrypt(wrapped.AsSpan(0, 12), bytes, wrapped.AsSpan(28), wrapped.AsSpan(12, 16), identity);
        return wrapped;
    }

    /// <summary>
    /// Decrypt throws if the blob, its tag or the identity does not match what was encrypted.
    /// </summary>
    string DecodeReference(byte[] reference, byte[] identity)
    {
        if (_referenceKey == null) return Encoding.UTF8.GetString(reference);
        if (reference.Length < 28) throw new InvalidDataException("Invalid search index reference.");
        var bytes = new byte[reference.Length - 28];
        using var aes = new AesGcm(_referenceKey, 16);
        aes.Decrypt(reference.AsSpan(0, 12), reference.AsSpan(28), reference.AsSpan(12, 16), bytes, identity);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Coverage watermark recorded for the stream in this index generation, or -1.</summary>
    internal long Watermark(string stream)
    {
        _lifetime.EnterReadLock();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using var db = Connect();
            using var tx = db.BeginTransaction(deferred: true);
            return ReadWatermark(db, tx, Label("stream", stream));
        }
        finally { _lifetime.ExitReadLock(); }
    }

    /// <summary>
    /// Safe to call repeatedly. The keys are zeroed while holding the write lock, and the cache
    /// grant and lease are released even if disposing the writer throws.
    /// </summary>
    public void Dispose()
    {
        _lifetime.EnterWriteLock();
        try
        {
            if (_disposed) return;
            _disposed = true;
            if (_lookupKey != null) CryptographicOperations.ZeroMemory(_lookupKey);
            if (_referenceKey != null) CryptographicOperations.ZeroMemory(_referenceKey);
            try { _writer?.Dispose(); }
            finally
            {
                ReleaseCacheGrant();
                _lease.Dispose();
            }
        }
        finally { _lifetime.ExitWriteLock(); }
    }

    /// <summary>High-water SQLite cache allocation observed on the writer connection.</summary>
    internal long PeakNativeCacheBytes { get; private set; }

    /// <summary>Largest preparation slice estimate reserved by this index.</summary>
    internal long PeakPreparationEstimateBytes { get; private set; }

    /// <summary>
    /// Returns its bytes to the process-wide counter and wakes threads waiting in ReserveSlice.
    /// </summary>
    sealed class PreparationReservation(long bytes) : IDisposable
    {
        public void Dispose()
        {
            lock (BufferGate)
            {
                _reservedPreparationBytes -= bytes;
                Monitor.PulseAll(BufferGate);
            }
        }
    }

    /// <summary>Waits until an entire bounded slice fits the one process-wide raw-row envelope.</summary>
    PreparationReservation ReserveSlice(long bytes, long processLimit, CancellationToken token)
    {
        lock (BufferGate)
        {
            while (_reservedPreparationBytes + bytes > processLimit)
            {
                token.ThrowIfCancellationRequested();
                Monitor.Wait(BufferGate, 50);
            }
            _reservedPreparationBytes += bytes;
            PeakPreparationEstimateBytes = Math.Max(PeakPreparationEstimateBytes, bytes);
            return new PreparationReservation(bytes);
        }
    }

    /// <summary>
    /// Desired cache is budget/16 capped at 256 MiB, or zero under memory pressure. The grant is
    /// the smaller of that and budget/8 minus other instances' grants, rounded down to whole KiB.
    /// For a 1 GiB budget with no other grants the grant is 64 MiB, giving cache_size=-67584 (2048
    /// KiB base plus 65536 KiB).
    /// </summary>
    void ConfigureWriterCache(SqliteConnection db, LocalIndexResources resources)
    {
        var desired = resources.MemoryPressure
            ? 0 : Math.Clamp(resources.MemoryBudgetBytes / 16, 0L, 256 * MiB);
        long page;
        lock (BufferGate)
        {
            page = Math.Min(Math.Max(0, resources.MemoryBudgetBytes / 8 - (_grantedCacheBytes - _cacheGrant)),
                desired) / 1024 * 1024;
            if (page == _cacheGrant) return;
            _grantedCacheBytes += page - _cacheGrant;
            _cacheGrant = page;
        }
        using var command = db.CreateCommand();
        command.CommandText = FormattableString.Invariant($"PRAGMA cache_size=-{2048 + page / 1024};");
        command.ExecuteNonQuery();
    }

    void ReleaseCacheGrant()
    {
        lock (BufferGate)
        {
            _grantedCacheBytes -= _cacheGrant;
            _cacheGrant = 0;
        }
    }

    /// <summary>
    /// Holding _writeGate keeps this from running during Apply. It restores the 2 MiB base cache,
    /// asks SQLite to release memory, then returns the grant.
    /// </summary>
    internal void TrimIdleCache()
    {
        _lifetime.EnterReadLock();
        try
        {
            if (_disposed) return;
            lock (_writeGate)
            {
                if (_cacheGrant == 0) return;
                using var command = _writer!.CreateCommand();
                command.CommandText = "PRAGMA cache_size=-2048; PRAGMA shrink_memory;";
                command.ExecuteNonQuery();
                ReleaseCacheGrant();
            }
        }
        finally { _lifetime.ExitReadLock(); }
    }

    static void RequireDirectPath(string path)
    {
        if (LocalStoragePath.IsRedirected(path))
            throw new IOException("Local search storage contains a redirected path. Mail will search the saved cache.");
    }

    /// <summary>
    /// Checks the folder and every ancestor up to the root.
    /// </summary>
    static void RequireDirectDirectory(string folder)
    {
        for (var directory = new DirectoryInfo(Path.GetFullPath(folder)); directory != null; directory = directory.Parent)
            RequireDirectPath(directory.FullName);
    }

    /// <summary>
    /// Checks the directory chain, the lock file and every file of the family, whether or not each
    /// file exists yet.
    /// </summary>
    static void RequireSafeIndexFamily(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        RequireDirectDirectory(directory);
        RequireDirectPath(Path.Combine(directory, "index.lock"));
        foreach (var suffix in FileSuffixes) RequireDirectPath(path + suffix);
    }

    /// <summary>
    /// Counts field value and name characters plus 12 per field, stopping once maxChars is reached.
    /// A single 1000-character field named "Body" gives 1016 characters, so 8192 + 1016 × 192 =
    /// 203264 bytes.
    /// </summary>
    static long EstimatePreparationBytes(LocalIndexDocument doc, int maxChars)
    {
        long chars = 0;
        foreach (var field in doc.Fields)
        {
            chars += field.Value.Length + field.Name.Length + 12L;
            if (chars >= maxChars) break;
        }
        return 8192 + Math.Min(maxChars, chars) * 192;
    }

    /// <summary>
    /// The envelope is max(1 MiB, budget/3) and the slice limit is min(envelope, 768 MiB). maxChars
    /// is min(524288, (limit − 8192)/192); a 1 MiB limit gives 5418 characters, so no single
    /// document's estimate can exceed the limit. On return, start points past the documents taken.
    /// </summary>
    PreparedSlice Prepare(string domain, IReadOnlyList<LocalIndexDocument> documents, ref int start,
        CancellationToken token)
    {
        var resources = LocalIndexResources.Current;
        var envelope = Math.Max(MiB, resources.MemoryBudgetBytes / 3);
        var limit = Math.Min(envelope, 768 * MiB);
        var maxChars = (int)Math.Min(512 * MiB / 1024, (limit - 8192) / 192);
        var first = start;
        long slice = 0, largest = 0;
        while (start < documents.Count)
        {
            var bytes = EstimatePreparationBytes(documents[start], maxChars);
            // The first document is always taken, so each call consumes at least one document and
            // the loop in Apply keeps advancing.
            if (start != first && slice + bytes > limit) break;
            largest = Math.Max(largest, bytes);
            slice += bytes;
            start++;
        }
        var reservation = ReserveSlice(slice, envelope, token);
        try
        {
            // On success the reservation passes to the PreparedSlice, whose Dispose releases it;
            // on failure it is released here.
            return PrepareReserved(domain, documents, first, start - first, largest, maxChars,
                resources, reservation, token);
        }
        catch
        {
            reservation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds one PreparedDocument for each slot through resources.For, sized by the largest
    /// estimate. Words and field names go into concurrent dictionaries, so text that appears in
    /// several documents shares one PreparedWord or one label.
    /// </summary>
    PreparedSlice PrepareReserved(string domain, IReadOnlyList<LocalIndexDocument> documents,
        int first, int count, long largest, int maxChars, LocalIndexResources resources,
        PreparationReservation reservation, CancellationToken token)
    {
        var prepared = new PreparedDocument[count];
        var words = new ConcurrentDictionary<string, PreparedWord>(StringComparer.Ordinal);
        var names = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
        resources.For(prepared.Length, largest, token, i =>
        {
            var source = documents[first + i];
            // The domain is "reference/" plus the stream, so the same key in two streams gets
            // different identities; the reference is encrypted against this identity.
            var identity = Label(domain, source.Key);
            var reference = EncodeReference(source.Key, identity);
            var sets = new Dictionary<string, HashSet<PreparedWord>>(StringComparer.Ordinal);
            var remaining = maxChars;
            var postings = 16384;
            var partial = source.RequiresScan;
            foreach (var field in source.Fields)
            {
                token.ThrowIfCancellationRequested();
                // Once the character or posting budget is used up, the document is marked partial,
                // which keeps it in every candidate answer for its stream.
                if (remaining == 0 || postings == 0) { partial = true; break; }
                var length = Math.Min(remaining, field.Value.Length);
                if (length < field.Value.Length) partial = true;
                remaining -= length;
                if (!sets.TryGetValue(field.Name, out var terms)) sets.Add(field.Name, terms = []);
                foreach (var text in Words(length == field.Value.Length ? field.Value : field.Value[..length]))
                    if (terms.Add(words.GetOrAdd(text, value => new PreparedWord(value, Label("word", value)))))
                        if (--postings == 0) { partial = true; break; }
            }
            // Fields that produced no words are dropped; a document with no words is still stored,
            // so deleting it and its partial flag keep working.
            prepared[i] = new PreparedDocument(identity, reference, [.. sets
                .Where(kvp => kvp.Value.Count != 0)
                .Select(kvp => new PreparedField(kvp.Key, names.GetOrAdd(kvp.Key, text =>
                    Label("field", text)), [.. kvp.Value]))], partial);
        });
        return new PreparedSlice(prepared, [.. words.Values], reservation);
    }

    /// <summary>
    /// Interprets the terms as one conjunction: each term's longest printable anchor must match
    /// a word through its trigrams.  Partial documents are always candidates.  Null means no
    /// usable term or more candidates than <paramref name="maximum"/>, and the caller must scan.
    /// </summary>
    internal IReadOnlyList<string>? Candidates(string stream, IReadOnlyList<LocalIndexTerm> terms,
        int maximum, CancellationToken token) => Candidates(stream, terms, maximum, out _, token);

    /// <summary>Read one immutable snapshot and its exact coverage watermark.</summary>
    internal IReadOnlyList<string>? Candidates(string stream, IReadOnlyList<LocalIndexTerm> terms,
        int maximum, out long watermark, CancellationToken token)
    {
        // A maximum below one is rejected because the query asks for maximum + 1 rows to detect
        // overflow.
        if (maximum <= 0) throw new ArgumentOutOfRangeException(nameof(maximum));
        token.ThrowIfCancellationRequested();
        _lifetime.EnterReadLock();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using var db = Connect();
            using var tx = db.BeginTransaction(deferred: true);
            var streamLabel = Label("stream", stream);
            // The watermark is read in the same snapshot as the candidates, so the two describe
            // the same committed state.
            watermark = ReadWatermark(db, tx, streamLabel);
            using var command = db.CreateCommand();
            command.Transaction = tx;
            // Candidate identities are:
            //  - every document matching a non-empty term conjunction, and
            //  - every partial document, because its omitted text is unknown.
            // Keep those two semantics as one bounded stream instead of a
            // per-term "large OR scan" answer that discards valid rows.
            var sets = new List<string>();
            foreach (var term in terms)
            {
                var anchor = Anchor(term.Text);
                if (anchor is null) continue;
                // At most 8 usable terms are combined; skipping further terms can only widen the
                // intersection.
                if (sets.Count == 8) break;
                // Each distinct trigram becomes one parameter. HAVING COUNT(*) equal to the
                // trigram count keeps only words that contain all of them; the anchor "MAIL", for
                // example, needs a word with both MAI and AIL.
                var grams = Grams(anchor).Distinct(StringComparer.Ordinal)
                    .Select(value => Parameter(command, "gram", value)).ToArray();
                var fields = "";
                // Scoping is applied only for 1 to 24 field names; with none or more than that,
                // every field is searched.
                if (term.Fields is { Count: > 0 and <= 24 } scoped)
                {
                    var names = scoped.Distinct(StringComparer.Ordinal)
                        .Select(value => Parameter(command, "field", value)).ToArray();
                    fields = $" AND p.field IN (SELECT id FROM fields WHERE name IN ({string.Join(',', names)}))";
                }
                sets.Add($"""
                    SELECT p.doc FROM postings p WHERE p.word IN (
                        SELECT word FROM grams WHERE gram IN ({string.Join(',', grams)})
                        GROUP BY word HAVING COUNT(*)={grams.Length}
                    ){fields}
                    """);
            }
            // Null when no term had an anchor of at least three printable characters.
            if (sets.Count == 0) return null;
            // Postings are not per stream, so bounded restricts ids to this stream and keeps at
            // most maximum + 1 distinct ids. excess has a row only when more than maximum remain.
            // With maximum 100 and 101 ids, the query returns just one NULL row instead of the
            // documents.
            command.CommandText = "WITH matching(id) AS (" + string.Join(" INTERSECT ", sets) + """
                ),
                visible(id) AS (SELECT id FROM matching UNION ALL SELECT id FROM documents WHERE stream=$stream AND partial=1),
                bounded(id) AS MATERIALIZED (
                    SELECT DISTINCT v.id FROM visible v CROSS JOIN documents d NOT INDEXED ON d.id=v.id
                    WHERE d.stream=$stream LIMIT $limit
                ),
                excess(flag) AS MATERIALIZED (SELECT 1 FROM bounded LIMIT 1 OFFSET $maximum)
                SELECT d.identity,d.reference FROM bounded b CROSS JOIN documents d NOT INDEXED ON d.id=b.id
                WHERE NOT EXISTS(SELECT 1 FROM excess)
                UNION ALL SELECT NULL,NULL FROM excess;
                """;
            command.Parameters.AddWithValue("$stream", streamLabel);
            command.Parameters.AddWithValue("$limit", maximum + 1L);
            command.Parameters.AddWithValue("$maximum", maximum);
            var references = new List<string>();
            // Cancellation interrupts the running statement; the resulting SqliteException is
            // turned into an OperationCanceledException below.
            using var registration = token.Register(() => SQLitePCL.raw.sqlite3_interrupt(db.Handle));
            try
            {
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    if (reader.IsDBNull(0)) return null; // More rows than the caller may see.
                    // The identity column is passed as associated data, so a reference that is not
                    // paired with its own identity fails to decrypt.
                    references.Add(DecodeReference((byte[])reader[1], (byte[])reader[0]));
                }
                return references;
            }
            catch (SqliteException) when (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
        }
        finally { _lifetime.ExitReadLock(); }
    }

    /// <summary>
    /// Names are $p0, $p1 and so on from the current parameter count, so they stay unique across
    /// every term in one command; the named parameters are added after all of these.
    /// </summary>
    string Parameter(SqliteCommand command, string domain, string text)
    {
        var name = "$p" + command.Parameters.Count;
        command.Parameters.AddWithValue(name, Label(domain, text));
        return name;
    }

    /// <summary>
    /// Whitespace-delimited tokens of at least three characters, cut into overlapping pieces
    /// of at most <see cref="MaxToken"/> characters and uppercased.
    /// </summary>
    static IEnumerable<string> Words(string text)
    {
        for (var i = 0; i < text.Length;)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i == text.Length) yield break;
            var end = i;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            // Pieces start every 145 characters and are up to 160 long, so neighbouring pieces
            // overlap by 15. A 300-character token yields 0–160 and 145–300. Every later piece is
            // at least 16 characters, so only whole tokens shorter than 3 are dropped.
            for (var part = i; part < end; part += 145)
            {
                var length = Math.Min(MaxToken, end - part);
                if (length >= 3) yield return text[part..(part + length)].ToUpperInvariant();
                if (part + length == end) break;
            }
            i = end;
        }
    }

    /// <summary>
    /// Finds the longest run of printable ASCII characters other than space, keeping the first run
    /// on ties. The run is cut to 16 characters and uppercased; "ab foo-bar" gives "FOO-BAR".
    /// Returns null when the best run is under 3 characters.
    /// </summary>
    static string? Anchor(string text)
    {
        int bestStart = 0, bestLength = 0, start = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && IsAnchorCharacter(text[i])) continue;
            if (i - start > bestLength) { (bestStart, bestLength) = (start, i - start); }
            start = i + 1;
        }
        return bestLength < 3 ? null
            : text[bestStart..(bestStart + Math.Min(bestLength, MaxAnchor))].ToUpperInvariant();
    }

    static bool IsAnchorCharacter(char value) => value is >= '!' and <= '~';

    /// <summary>
    /// A word of n characters yields n − 2 overlapping trigrams; shorter words yield none.
    /// </summary>
    static IEnumerable<string> Grams(string word)
    {
        for (var i = 0; i <= word.Length - 3; i++) yield return word.Substring(i, 3);
    }

    /// <summary>Preparation and trigram labelling time of the most recent committed update.</summary>
    internal TimeSpan LastPreparationTime => TimeSpan.FromTicks(Volatile.Read(in _lastPreparationTicks));

    /// <summary>
    /// Parameters are added with a type and no value; callers set Value before each execution.
    /// </summary>
    static SqliteCommand Statement(SqliteConnection db, SqliteTransaction tx, string sql,
        params (string Name, SqliteType Type)[] parameters)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, type) in parameters) command.Parameters.Add(name, type);
        return command;
    }

    internal void Apply(string stream, IReadOnlyList<LocalIndexDocument> upserts, IReadOnlyList<string> deletes,
        long watermark, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        _lifetime.EnterReadLock();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_writeGate)
            {
                // Checked again after possibly waiting for the gate, before any work starts.
                token.ThrowIfCancellationRequested();
                RequireSafeIndexFamily(_path);
                var db = _writer!;
                ConfigureWriterCache(db, LocalIndexResources.Current);
                using var tx = db.BeginTransaction();
                // Runs CheckHealth and verifies the existing checkpoint inside the writer
                // transaction before anything is written; the returned value is not used.
                ReadWatermark(db, tx, Label("stream", stream));
                // Setting active to 1 silences the dirty triggers for this transaction's own
                // writes.
                using var health = Statement(db, tx, "UPDATE health SET active=1 WHERE id=1");
                health.ExecuteNonQuery();
                using var batch = new Batch(this, db, tx, stream);
                foreach (var key in deletes)
                {
                    token.ThrowIfCancellationRequested();
                    batch.Delete(key);
                }
                long preparation = 0;
                var next = 0;
                while (next < upserts.Count)
                {
                    var started = Stopwatch.GetTimestamp();
                    // Uses the same "reference/" domain as Batch, so Delete and Put find
                    // identities that were written by earlier applies.
                    using var slice = Prepare("reference/" + stream, upserts, ref next, token);
                    preparation += Stopwatch.GetElapsedTime(started).Ticks;
                    // Vocabulary is stored before the slice's documents, so every PreparedWord has
                    // an Id when Put queues its postings.
                    preparation += batch.PutVocabulary(slice.Words, token).Ticks;
                    foreach (var document in slice.Documents)
                    {
                        token.ThrowIfCancellationRequested();
                        batch.Put(document, token);
                    }
                }
                // Pending postings must be written before Finish prunes vocabulary; otherwise a
                // word whose old postings were removed and whose new postings were still queued
                // would be deleted, together with its grams.
                batch.FlushPostings(token);
                batch.Finish(watermark);
                // Resetting active before commit means the committed state has triggers watching
                // again.
                health.CommandText = "UPDATE health SET active=0 WHERE id=1";
                health.ExecuteNonQuery();
                // A cancellation at this point still aborts, because disposing the uncommitted
                // transaction rolls back every change, including the active flag.
                token.ThrowIfCancellationRequested();
                tx.Commit();
                Volatile.Write(ref _lastPreparationTicks, preparation);
                // Status operation 1 is SQLite's page cache memory in use; the peak is kept only
                // when the call succeeds.
                if (SQLitePCL.raw.sqlite3_db_status(db.Handle, 1, out var cacheUsed, out _, 0) == 0)
                    PeakNativeCacheBytes = Math.Max(PeakNativeCacheBytes, cacheUsed);
            }
        }
        finally { _lifetime.ExitReadLock(); }
    }

    const int MaxAnchor = 16, MaxToken = 160;
    const int MaxCharactersPerDocument = 512 * 1024;
    const int MaxPostingsPerDocument = 16384;
    long _lastPreparationTicks;

    /// <summary>
    /// Id is filled in by PutVocabulary; NewGrams holds a new word's trigram labels only until they
    /// are written.
    /// </summary>
    sealed class PreparedWord(string text, byte[] label)
    {
        internal string Text { get; } = text;
        internal byte[] Label { get; } = label;
        internal long Id;
        internal byte[][]? NewGrams;
    }

    sealed record PreparedField(string Name, byte[] Label, PreparedWord[] Terms);

    sealed record PreparedDocument(byte[] Identity, byte[] Reference, PreparedField[] Fields, bool Partial);

    /// <summary>
    /// Disposing the slice returns its estimated bytes to the process-wide preparation envelope.
    /// </summary>
    sealed record PreparedSlice(PreparedDocument[] Documents, PreparedWord[] Words, IDisposable Reservation)
        : IDisposable
    {
        public void Dispose() => Reservation.Dispose();
    }

    /// <summary>Single-writer transaction-scoped state: vocabulary, fields and small pending postings.</summary>
    sealed class Batch : IDisposable
    {
        readonly MailboxSearchIndex _index;
        readonly string _identityDomain;
        readonly byte[] _stream;
        readonly SqliteCommand _findDoc, _deleteDoc, _saveDoc, _flagDoc, _removePostings, _collectWords;
        readonly SqliteCommand _findField, _saveField, _findWord, _saveWord, _saveGram, _savePosting;
        readonly SqliteCommand _savePostings, _prune, _checkpoint;
        /// <summary>
        /// Maps word text to vocabulary id within this batch; it is cleared once it reaches 16384
        /// entries to bound its size.
        /// </summary>
        readonly Dictionary<string, long> _words = new(StringComparer.Ordinal);
        readonly Dictionary<string, long> _fieldIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Postings queued by (word, field) for bulk insertion; _pendingDocs records which document
        /// ids have queued postings.
        /// </summary>
        readonly Dictionary<(long Word, long Field), List<long>> _pending = new();
        readonly HashSet<long> _pendingDocs = [];
        /// <summary>
        /// Budget/32/96 clamped to 512..65536; a 64 MiB budget allows 21845 queued postings before
        /// a flush.
        /// </summary>
        readonly int _postingLimit = (int)Math.Clamp(LocalIndexResources.Current.MemoryBudgetBytes
            / 32 / 96, 512, 65536);
        int _pendingCount;

        internal Batch(MailboxSearchIndex index, SqliteConnection db, SqliteTransaction tx, string stream)
        {
            _index = index;
            _stream = index.Label("stream", stream);
            _identityDomain = "reference/" + stream;
            const SqliteType Blob = SqliteType.Blob, Integer = SqliteType.Integer;
            // The temp table lives on the writer connection and is emptied at the start of every
            // batch, so it holds only words touched by this transaction.
            using (var ignored = Statement(db, tx,
                "CREATE TEMP TABLE IF NOT EXISTS affected_words(word INTEGER PRIMARY KEY); DELETE FROM affected_words;"))
                ignored.ExecuteNonQuery();
            _findDoc = Statement(db, tx, "SELECT id FROM documents WHERE stream=$s AND identity=$id",
                ("$s", Blob), ("$id", Blob));
            _deleteDoc = Statement(db, tx, "DELETE FROM documents WHERE id=$d", ("$d", Integer));
            _saveDoc = Statement(db, tx, """
                INSERT INTO documents(stream,identity,reference,partial) VALUES($s,$id,$r,$partial)
                ON CONFLICT(stream,identity) DO NOTHING RETURNING id
                """, ("$s", Blob), ("$id", Blob), ("$r", Blob), ("$partial", Integer));
            _flagDoc = Statement(db, tx, "UPDATE documents SET partial=$partial WHERE id=$d",
                ("$d", Integer), ("$partial", Integer));
            _collectWords = Statement(db, tx,
                "INSERT OR IGNORE INTO affected_words SELECT word FROM postings WHERE doc=$d", ("$d", Integer));
            _removePostings = Statement(db, tx, "DELETE FROM postings WHERE doc=$d", ("$d", Integer));
            _findField = Statement(db, tx, "SELECT id FROM fields WHERE name=$f", ("$f", Blob));
            _saveField = Statement(db, tx, "INSERT INTO fields(name) VALUES($f) RETURNING id", ("$f", Blob));
            _findWord = Statement(db, tx, "SELECT id FROM vocabulary WHERE term=$t", ("$t", Blob));
            _saveWord = Statement(db, tx, "INSERT INTO vocabulary(term) VALUES($t) RETURNING id", ("$t", Blob));
            _saveGram = Statement(db, tx, "INSERT OR IGNORE INTO grams(gram,word) VALUES($g,$w)",
                ("$g", Blob), ("$w", Integer));
            _savePosting = Statement(db, tx,
                "INSERT OR IGNORE INTO postings(word,field,doc) VALUES($w,$f,$d)",
                ("$w", Integer), ("$f", Integer), ("$d", Integer));
            _savePostings = Statement(db, tx, """
                INSERT OR IGNORE INTO postings(word,field,doc) SELECT $w,$f,value FROM json_each($docs);
                """, ("$w", Integer), ("$f", Integer), ("$docs", SqliteType.Text));
            _prune = Statement(db, tx, """
                DELETE FROM vocabulary WHERE id IN (SELECT word FROM affected_words)
                AND NOT EXISTS(SELECT 1 FROM postings WHERE word=vocabulary.id)
                """);
            _checkpoint = Statement(db, tx, """
                INSERT INTO checkpoints VALUES($s,$m,$p) ON CONFLICT(stream) DO UPDATE SET
                watermark=excluded.watermark, proof=excluded.proof
                """, ("$s", Blob), ("$m", Integer), ("$p", Blob));
            // All three statements are scoped to this stream's label.
            _findDoc.Parameters[0].Value = _saveDoc.Parameters[0].Value = _checkpoint.Parameters[0].Value = _stream;
        }

        static void ForDoc(SqliteCommand command, long id)
        {
            command.Parameters[0].Value = id;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The document's words are collected before its row is deleted, because the cascade
        /// removes its postings; an unknown key does nothing.
        /// </summary>
        internal void Delete(string key)
        {
            _findDoc.Parameters[1].Value = _index.Label(_identityDomain, key);
            if (_findDoc.ExecuteScalar() is not long id) return;
            ForDoc(_collectWords, id);
            ForDoc(_deleteDoc, id);
        }

        /// <summary>Assigns word ids, storing the trigrams of new words; returns the time spent labelling those trigrams.</summary>
        internal TimeSpan PutVocabulary(PreparedWord[] words, CancellationToken token)
        {
            var inserted = new List<PreparedWord>();
            foreach (var word in words)
            {
                token.ThrowIfCancellationRequested();
                // A word already resolved in this batch reuses its id without querying the
                // database.
                if (_words.TryGetValue(word.Text, out var cached)) { word.Id = cached; continue; }
                _findWord.Parameters[0].Value = word.Label;
                if (_findWord.ExecuteScalar() is long existing) word.Id = existing;
                else
                {
                    _saveWord.Parameters[0].Value = word.Label;
                    word.Id = (long)_saveWord.ExecuteScalar()!;
                    inserted.Add(word);
                }
                if (_words.Count >= MaxPostingsPerDocument) _words.Clear();
                _words[word.Text] = word.Id;
            }
            var stopwatch = Stopwatch.GetTimestamp();
            var grams = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
            // Trigram labels are computed only for newly inserted words; a shared dictionary
            // labels each distinct trigram once, and only this step is timed.
            LocalIndexResources.Current.For(inserted.Count, 30720, token, i =>
            {
                var word = inserted[i];
                word.NewGrams = [.. Grams(word.Text).Distinct(StringComparer.Ordinal)
                    .Select(gram => grams.GetOrAdd(gram, value => _index.Label("gram", value)))];
            });
            var elapsed = Stopwatch.GetElapsedTime(stopwatch);
            // Grams are inserted one by one on the writer; INSERT OR IGNORE tolerates repeats, and
            // NewGrams is cleared afterwards to free memory.
            foreach (var word in inserted)
            {
                token.ThrowIfCancellationRequested();
                _saveGram.Parameters[1].Value = word.Id;
                foreach (var gram in word.NewGrams!)
                {
                    _saveGram.Parameters[0].Value = gram;
                    _saveGram.ExecuteNonQuery();
                }
                word.NewGrams = null;
            }
            return elapsed;
        }

        /// <summary>
        /// Writes in (word, field) order, which follows the postings primary key. A single document
        /// uses the scalar insert; several go in one statement as a JSON array, so docs 10 and 11
        /// become "[10,11]" for json_each.
        /// </summary>
        internal void FlushPostings(CancellationToken token)
        {
            if (_pendingCount == 0) return;
            foreach (var pending in _pending.OrderBy(pair => pair.Key))
            {
                token.ThrowIfCancellationRequested();
                var (word, field) = pending.Key;
                var docs = pending.Value;
                var command = docs.Count == 1 ? _savePosting : _savePostings;
                command.Parameters[0].Value = word;
                command.Parameters[1].Value = field;
                command.Parameters[2].Value = docs.Count == 1 ? docs[0]
                    : JsonSerializer.Serialize(docs);
                command.ExecuteNonQuery();
            }
            _pendingCount = 0;
            _pending.Clear();
            _pendingDocs.Clear();
        }

        internal void Put(PreparedDocument document, CancellationToken token)
        {
            _saveDoc.Parameters[1].Value = document.Identity;
            _saveDoc.Parameters[2].Value = document.Reference;
            _saveDoc.Parameters[3].Value = document.Partial;
            long id;
            // ON CONFLICT DO NOTHING returns no row for an existing identity, so ExecuteScalar
            // yields null and the else branch takes over.
            var saved = _saveDoc.ExecuteScalar();
            if (saved is long inserted) id = inserted;
            else
            {
                // An existing document keeps its row; its previous postings are
                // dropped before the new revision's postings are queued.
                _findDoc.Parameters[1].Value = document.Identity;
                id = (long)_findDoc.ExecuteScalar()!;
                // If this document already has queued postings from earlier in the batch, they are
                // flushed first; otherwise they would be inserted after the removal below and
                // survive as stale postings.
                if (_pendingDocs.Contains(id)) FlushPostings(token);
                ForDoc(_collectWords, id);
                ForDoc(_removePostings, id);
                _flagDoc.Parameters[1].Value = document.Partial;
                ForDoc(_flagDoc, id);
            }
            foreach (var field in document.Fields)
            {
                if (!_fieldIds.TryGetValue(field.Name, out var fieldId))
                {
                    _findField.Parameters[0].Value = _saveField.Parameters[0].Value = field.Label;
                    // Each field id is looked up or inserted once per batch and then cached by
                    // name.
                    fieldId = (long)(_findField.ExecuteScalar() ?? _saveField.ExecuteScalar())!;
                    _fieldIds.Add(field.Name, fieldId);
                }
                _pendingDocs.Add(id);
                foreach (var word in field.Terms)
                {
                    var key = (word.Id, fieldId);
                    if (!_pending.TryGetValue(key, out var docs)) _pending.Add(key, docs = []);
                    docs.Add(id);
                    _pendingCount++;
                }
                // The flush threshold is checked after each field, so the queue can exceed the
                // limit by one field's words before it is written.
                if (_pendingCount >= _postingLimit) FlushPostings(token);
            }
        }

        /// <summary>
        /// Prunes vocabulary rows that lost postings in this batch and have none left, which also
        /// cascades to their grams. It then upserts the checkpoint with a proof bound to this
        /// generation and stream.
        /// </summary>
        internal void Finish(long watermark)
        {
            _prune.ExecuteNonQuery();
            _checkpoint.Parameters[1].Value = watermark;
            _checkpoint.Parameters[2].Value = _index.WatermarkProof(_stream, watermark);
            _checkpoint.ExecuteNonQuery();
        }

        public void Dispose()
        {
            foreach (var command in (SqliteCommand[])[_findDoc, _deleteDoc, _saveDoc, _flagDoc,
                _removePostings, _collectWords, _findField, _saveField, _findWord, _saveWord,
                _saveGram, _savePosting, _savePostings, _prune, _checkpoint])
                command.Dispose();
        }
    }
}
