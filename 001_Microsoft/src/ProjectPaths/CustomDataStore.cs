/*
 * Keeps byte-array entries in one packed archive file per root, with a per-file in-memory overlay
 * of pending writes and deletions that changes nothing on disk until a scope is flushed. Ids made
 * by BuildId are turned into storage keys by TryNormalizeId, and every public operation works on
 * those keys. Reads go through a single cached merged view, which every change to the same file
 * drops. Per-file gates serialize loading and saving the archive. Where locks nest, they are taken
 * as file gate, then snapshotLock, then localLock; snapshotLock is never requested while localLock
 * is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ProjectPaths
{
    internal static class CustomDataStore
    {
        /// <summary>
        /// Guards snapshot and snapshotFile together, so a reader never sees a view paired with the
        /// wrong file name.
        /// </summary>
        private static readonly object snapshotLock;
        /// <summary>
        /// Guards only fileGates itself. It is held just long enough to look up or create a gate,
        /// never while a gate is waited on.
        /// </summary>
        private static readonly object gatesLock;
        /// <summary>
        /// One gate object per store path, matched case-insensitively. Gates are created on demand
        /// and never removed, so two callers naming the same path always lock the same object.
        /// </summary>
        private static readonly Dictionary<string, object> fileGates;

        // Merged view of one store file: the disk contents with the local overlay applied.
        private static Dictionary<string, byte[]> snapshot;
        /// <summary>
        /// Path the cached snapshot was built from. Null whenever snapshot is null. Only one file
        /// is cached at a time, so alternating between two roots rebuilds the view on each switch.
        /// </summary>
        private static string snapshotFile;

        // Local overlay per store file. It holds pending writes and deletions that
        // have not been flushed to disk yet.
        private static readonly object localLock;
        /// <summary>
        /// Outer key is the store path, matched case-insensitively. Inner keys are normalized
        /// storage keys, matched ordinally. An inner dictionary is removed once it becomes empty,
        /// so a missing outer entry means there are no pending changes.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, LocalRecord>> localRecords;

        static CustomDataStore()
        {
            snapshotLock = new object();
            gatesLock = new object();
            fileGates =
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            localLock = new object();
            localRecords =
                new Dictionary<string, Dictionary<string, LocalRecord>>(
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A pending change for one key: either a deletion (Deleted set, Data unused) or a write of
        /// Data. FlushScope uses reference identity on these objects to tell whether a record was
        /// replaced while it was being flushed.
        /// </summary>
        private sealed class LocalRecord
        {
            public bool Deleted;
            public byte[] Data;
        }

        // Holds the per-file gate from construction until Dispose. Dispose releases the
        // gate exactly once.
        internal sealed class StoreLease : IDisposable
        {
            private readonly string filePath;
            private readonly object gate;
            private readonly Dictionary<string, byte[]> entries;
            private bool dirty;
            private bool committed;
            private bool disposed;

            /// <summary>
            /// Blocks until no other lease or gate-holding static method is using this file.
            /// Monitor is reentrant, so a thread that already holds the gate gets in again instead
            /// of deadlocking.
            /// </summary>
            internal StoreLease(string storeFile)
            {
                filePath = storeFile;
                gate = GetFileGate(storeFile);
                Monitor.Enter(gate);
                try
                {
                    // Loads only the disk contents. The local overlay is not applied, so a lease
                    // never sees pending Write or Delete calls.
                    entries = File.Exists(storeFile)
                        ? PackedArchive.ArchiveFile.ReadArchive(storeFile)
                        : new Dictionary<string, byte[]>(StringComparer.Ordinal);
                }
                catch
                {
                    // If reading the archive throws, the caller never receives a lease to dispose,
                    // so the gate has to be released here or it would stay held forever.
                    Monitor.Exit(gate);
                    throw;
                }
            }

            /// <summary>
            /// A bad id and a missing key both give an empty array, so the result cannot tell them
            /// apart from an entry stored as zero bytes.
            /// </summary>
            public byte[] Read(string id)
            {
                string key;
                byte[] data;
                if (!TryNormalizeId(id, out key) || !entries.TryGetValue(key, out data))
                    return new byte[0];
                // Returns a clone so a caller changing the array cannot alter the lease's entries.
                return (byte[])data.Clone();
            }

            public void Write(string id, byte[] resource)
            {
                string key;
                if (!TryNormalizeId(id, out key))
                    throw new ArgumentException(
                        StringTable.StringTable.Lookup(372),
                        StringTable.StringTable.Lookup(474));
                // A null resource is stored as an empty array, so a later Read returns zero bytes
                // rather than null.
                byte[] copy = resource == null ? new byte[0] : (byte[])resource.Clone();
                byte[] current;
                // Writing bytes equal to the current value leaves dirty untouched, so a lease that
                // only rewrites identical data never saves the file on Commit.
                if (entries.TryGetValue(key, out current) &&
                    current.SequenceEqual(copy))
                    return;
                entries[key] = copy;
                dirty = true;
            }

            /// <summary>
            /// Returns false for an id that does not normalize or a key that is absent; only a real
            /// removal marks the lease dirty.
            /// </summary>
            public bool Remove(string id)
            {
                string key;
                if (!TryNormalizeId(id, out key))
                    return false;
                if (!entries.Remove(key))
                    return false;
                dirty = true;
                return true;
            }

            /// <summary>
            /// Both ids are normalized first. A missing old key returns false and changes nothing.
            /// </summary>
            public bool Rename(string oldId, string newId)
            {
                string oldKey, newKey;
                if (!TryNormalizeId(oldId, out oldKey) || !TryNormalizeId(newId, out newKey))
                    return false;
                byte[] current;
                if (!entries.TryGetValue(oldKey, out current))
                    return false;
                entries.Remove(oldKey);
                // If the new key already exists, its value is overwritten by the moved entry.
                entries[newKey] = current;
                dirty = true;
                return true;
            }

            /// <summary>
            /// Saves only when something changed, then drops the cached merged view if it was built
            /// from this file. Commit does not release the gate; Dispose does.
            /// </summary>
            public void Commit()
            {
                if (committed)
                    return;
                if (dirty)
                    PackedArchive.ArchiveFile.SaveArchive(filePath, entries);
                // Runs even when nothing was saved. snapshotLock is taken while the gate is still
                // held, which matches the gate-before-snapshot order used elsewhere.
                lock (snapshotLock)
                {
                    if (string.Equals(
                        snapshotFile,
                        filePath,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        snapshot = null;
                        snapshotFile = null;
                    }
                }
                committed = true;
            }

            /// <summary>
            /// Disposing without Commit discards every change made through the lease, because
            /// entries lives only in memory.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                    return;
                disposed = true;
                Monitor.Exit(gate);
            }
        }

        /// <summary>
        /// Each of the three parts must contain a non-whitespace character. The scope becomes the
        /// scope part and owner plus name become the owner part. ValidateIdParts then checks the
        /// parts before they are joined with the divider that TryNormalizeId searches for.
        /// </summary>
        public static string BuildId(
            string scope,
            string owner,
            string name)
        {
            if (string.IsNullOrWhiteSpace(scope))
                throw new ArgumentException(
                    StringTable.StringTable.Lookup(34),
                    StringTable.StringTable.Lookup(94));
            if (string.IsNullOrWhiteSpace(owner))
                throw new ArgumentException(
                    StringTable.StringTable.Lookup(118),
                    StringTable.StringTable.Lookup(178));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException(
                    StringTable.StringTable.Lookup(202),
                    StringTable.StringTable.Lookup(266));

            string ownerPart = owner +
                StringTable.StringTable.Lookup(294) +
                name;
            string scopePart = StringTable.StringTable.Lookup(300) + scope;
            ValidateIdParts(scopePart, ownerPart);
            return scopePart + StringTable.StringTable.Lookup(308) + ownerPart;
        }

        /// <summary>
        /// Drops the cached merged view for whatever file it holds. The next Read reloads from disk
        /// and reapplies the overlay. Pending overlay records are not affected.
        /// </summary>
        public static void ClearSnapshot()
        {
            lock (snapshotLock)
            {
                snapshot = null;
                snapshotFile = null;
            }
        }

        /// <summary>
        /// Has the same effect as ClearSnapshot.
        /// </summary>
        public static void ResetSnapshot()
        {
            lock (snapshotLock)
            {
                snapshot = null;
                snapshotFile = null;
            }
        }

        // Reads through the cached merged view, rebuilding it when it belongs to another file.
        public static byte[] Read(string root, string id)
        {
            string key;
            // An invalid id returns an empty array before the root is checked, so a blank root
            // with a bad id does not throw.
            if (!TryNormalizeId(id, out key))
                return new byte[0];

            string workspaceFile = GetStoreFile(root);
            lock (snapshotLock)
            {
                // The view is rebuilt when it is missing or belongs to another root. Write,
                // Delete, flushes, renames and lease commits on this file all null it, so the next
                // call here sees their changes.
                if (snapshot == null ||
                    !string.Equals(snapshotFile, workspaceFile, StringComparison.OrdinalIgnoreCase))
                {
                    snapshot = File.Exists(workspaceFile)
                        ? PackedArchive.ArchiveFile.ReadArchive(workspaceFile)
                        : new Dictionary<string, byte[]>(StringComparer.Ordinal);
                    // localLock is taken inside snapshotLock. This is safe only because no code
                    // asks for snapshotLock while holding localLock.
                    lock (localLock)
                    {
                        Dictionary<string, LocalRecord> local;
                        if (localRecords.TryGetValue(
                            workspaceFile,
                            out local))
                        {
                            // Overlay records override disk. For example, with disk {k1, k2} and
                            // overlay {k2 deleted, k3 written}, the view becomes {k1, k3}.
                            foreach (KeyValuePair<string, LocalRecord> pair in local)
                            {
                                if (pair.Value.Deleted)
                                    snapshot.Remove(pair.Key);
                                else
                                    snapshot[pair.Key] = pair.Value.Data == null
                                        ? new byte[0]
                                        : (byte[])pair.Value.Data.Clone();
                            }
                        }
                    }
                    snapshotFile = workspaceFile;
                }

                byte[] resource;
                // Hands out a clone, so callers cannot change the cached view.
                return snapshot.TryGetValue(key, out resource)
                    ? (byte[])resource.Clone()
                    : new byte[0];
            }
        }

        public static byte[] ReadEntry(
            string root,
            string scope,
            string owner,
            string name)
        {
            // BuildId throws on a blank part, whereas Read with a malformed id just returns an
            // empty array.
            return Read(
                root,
                BuildId(scope, owner, name));
        }

        // Reads the local overlay first and falls back to the store file on disk,
        // without touching the cached merged view.
        public static byte[] ReadLocal(string root, string id)
        {
            string key;
            if (!TryNormalizeId(id, out key))
                return new byte[0];
            string workspaceFile = GetStoreFile(root);
            LocalRecord record;
            byte[] diskCopy;
            // An overlay record for the key decides the answer even when it is a deletion. A
            // deleted key returns empty here without looking at the disk copy.
            lock (localLock)
            {
                Dictionary<string, LocalRecord> workspace;
                if (localRecords.TryGetValue(workspaceFile, out workspace) &&
                    workspace.TryGetValue(key, out record))
                    return record.Deleted || record.Data == null
                        ? new byte[0]
                        : (byte[])record.Data.Clone();
            }
            // Reads and parses the whole archive on every call that falls through to disk, and
            // does so without the file gate.
            if (!File.Exists(workspaceFile))
                return new byte[0];
            if (!PackedArchive.ArchiveFile.ReadArchive(workspaceFile).TryGetValue(
                key,
                out diskCopy))
                return new byte[0];
            return (byte[])diskCopy.Clone();
        }

        public static byte[] ReadLocalEntry(
            string root,
            string scope,
            string owner,
            string name)
        {
            return ReadLocal(
                root,
                BuildId(scope, owner, name));
        }

        // Returns every entry of one scope, with the local overlay applied to the disk copy.
        public static Dictionary<string, byte[]> GetScopeEntries(
            string root, string scope)
        {
            // ScopeSuffix throws for a blank scope, and GetStoreFile throws for a blank root,
            // before any lock is taken.
            string suffix;
            string workspaceFile = GetStoreFile(root);
            suffix = ScopeSuffix(scope);
            // Holding the gate keeps a lease or flush from saving the file while the disk copy is
            // loaded and merged.
            lock (GetFileGate(workspaceFile))
            {
                Dictionary<string, byte[]> diskCopy = File.Exists(workspaceFile)
                    ? PackedArchive.ArchiveFile.ReadArchive(workspaceFile)
                    : new Dictionary<string, byte[]>(StringComparer.Ordinal);
                lock (localLock)
                {
                    Dictionary<string, LocalRecord> local;
                    if (localRecords.TryGetValue(workspaceFile, out local))
                        foreach (KeyValuePair<string, LocalRecord> pair in local)
                            if (pair.Key.EndsWith(suffix, StringComparison.Ordinal))
                            {
                                if (pair.Value.Deleted)
                                    diskCopy.Remove(pair.Key);
                                else
                                    diskCopy[pair.Key] = pair.Value.Data == null
                                        ? new byte[0]
                                        : (byte[])pair.Value.Data.Clone();
                            }
                }
                // The returned dictionary is new and its values are clones, so the caller may
                // change it freely.
                return diskCopy.Where(
                    pair => pair.Key.EndsWith(suffix, StringComparison.Ordinal)).ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value == null ? new byte[0] : (byte[])pair.Value.Clone(),
                    StringComparer.Ordinal);
            }
        }

        // Replaces only the keys owned by one scope. Entries of other scopes are kept;
        // keys of this scope missing from the replacement are marked deleted.
        public static void ReplaceScopeEntries(
            string root,
            string scope,
            IDictionary<string, byte[]> current)
        {
            string suffix;
            string workspaceFile = GetStoreFile(root);
            suffix = ScopeSuffix(scope);
            // The file gate keeps a lease, FlushScope or RenameNamespace from saving the file
            // between this load and the diff below.
            lock (GetFileGate(workspaceFile))
            {
                Dictionary<string, byte[]> diskCopy = File.Exists(workspaceFile)
                    ? PackedArchive.ArchiveFile.ReadArchive(workspaceFile)
                    : new Dictionary<string, byte[]>(StringComparer.Ordinal);
                // Keys in current that do not end with this scope's suffix are ignored, so a
                // replacement cannot touch other scopes. A null current means the scope becomes
                // empty.
                Dictionary<string, byte[]> replacement = current == null
                    ? new Dictionary<string, byte[]>(StringComparer.Ordinal)
                    : current.Where(
                        pair => pair.Key.EndsWith(suffix, StringComparison.Ordinal)).ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value == null ? new byte[0] : (byte[])pair.Value.Clone(),
                        StringComparer.Ordinal);

                lock (localLock)
                {
                    Dictionary<string, LocalRecord> local;
                    if (!localRecords.TryGetValue(workspaceFile, out local))
                    {
                        local = new Dictionary<string, LocalRecord>(
                            StringComparer.Ordinal);
                        localRecords[workspaceFile] = local;
                    }
                    // Existing overlay records of this scope are discarded first, so the result
                    // depends only on the disk copy and the replacement, not on earlier pending
                    // changes.
                    foreach (string key in local.Keys.Where(
                        key => key.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                        local.Remove(key);
                    var scopeKeys = new HashSet<string>(
                        diskCopy.Keys.Where(key => key.EndsWith(suffix, StringComparison.Ordinal)),
                        StringComparer.Ordinal);
                    foreach (string key in replacement.Keys)
                        scopeKeys.Add(key);
                    // For example, with disk {a, b} in scope and replacement {b changed, c}, the
                    // overlay gets a deleted, b written and c written. A key whose bytes equal the
                    // disk copy gets no record.
                    foreach (string key in scopeKeys)
                    {
                        byte[] previous, next;
                        bool hadPrevious = diskCopy.TryGetValue(key, out previous);
                        if (!replacement.TryGetValue(key, out next))
                            local[key] = new LocalRecord { Deleted = true };
                        else if (!hadPrevious || !previous.SequenceEqual(next))
                            local[key] = new LocalRecord
                            {
                                Data = (byte[])next.Clone()
                            };
                    }
                    // The inner dictionary is dropped when nothing is pending, keeping the rule
                    // that an empty overlay is never stored.
                    if (local.Count == 0)
                        localRecords.Remove(workspaceFile);
                }
            }
            // Runs after both locks are released, so snapshotLock is not requested while localLock
            // is held.
            InvalidateSnapshotFor(workspaceFile);
        }

        /// <summary>
        /// Calls BuildId only so that a blank or invalid scope throws; its result is discarded. The
        /// returned suffix matches the end of every key TryNormalizeId makes for this scope.
        /// </summary>
        private static string ScopeSuffix(string scope)
        {
            BuildId(
                scope,
                StringTable.StringTable.Lookup(316),
                StringTable.StringTable.Lookup(316));
            return StringTable.StringTable.Lookup(344) + scope + StringTable.StringTable.Lookup(354);
        }

        // Lease for operations that must read, mutate and persist the store file
        // while holding its gate.
        public static StoreLease OpenLease(string root)
        {
            // The caller must dispose the lease, or the file's gate stays held and every later
            // gate user on this file blocks.
            return new StoreLease(GetStoreFile(root));
        }

        /// <summary>
        /// Returns the built id so the caller can pass it to Read, Delete or RenameEntry later.
        /// </summary>
        public static string WriteEntry(
            string root,
            string scope,
            string owner,
            string name,
            byte[] data)
        {
            string id = BuildId(scope, owner, name);
            Write(root, id, data);
            return id;
        }

        // Stores a copy of the bytes in the local overlay; reads hand out copies as well.
        public static void Write(string root, string id, byte[] data)
        {
            string key;
            if (!TryNormalizeId(id, out key))
                throw new ArgumentException(
                    StringTable.StringTable.Lookup(372),
                    StringTable.StringTable.Lookup(474));

            string workspaceFile = GetStoreFile(root);
            // Write does not take the file gate. It only changes the overlay and never touches the
            // disk.
            lock (localLock)
            {
                Dictionary<string, LocalRecord> workspace;
                if (!localRecords.TryGetValue(workspaceFile, out workspace))
                {
                    workspace = new Dictionary<string, LocalRecord>(StringComparer.Ordinal);
                    localRecords[workspaceFile] = workspace;
                }
                // A new record replaces any earlier one, including a deletion. Null data is stored
                // as an empty array, which FlushScope will later remove from disk.
                workspace[key] = new LocalRecord { Data = data == null ? new byte[0] : (byte[])data.Clone() };
            }
            InvalidateSnapshotFor(workspaceFile);
        }

        /// <summary>
        /// Returns true for any valid id, even when the key exists neither on disk nor in the
        /// overlay, because the deletion is only recorded.
        /// </summary>
        public static bool Delete(string root, string id)
        {
            string key;
            if (!TryNormalizeId(id, out key))
                return false;

            string workspaceFile = GetStoreFile(root);
            lock (localLock)
            {
                Dictionary<string, LocalRecord> workspace;
                if (!localRecords.TryGetValue(workspaceFile, out workspace))
                {
                    workspace = new Dictionary<string, LocalRecord>(StringComparer.Ordinal);
                    localRecords[workspaceFile] = workspace;
                }
                workspace[key] = new LocalRecord { Deleted = true };
            }
            InvalidateSnapshotFor(workspaceFile);
            return true;
        }

        /*  ======================================================================
        Writes the local overlay of one scope to the store file. Deleted or empty
        entries are removed from the disk copy; the file itself is deleted when
        nothing is left. The flushed records then leave the local overlay.
        ====================================================================== */
        public static void FlushScope(
            string root,
            string scope)
        {
            // The gate covers loading, saving and overlay cleanup, so no lease or
            // ReplaceScopeEntries on this file can slip in between.
            string workspaceFile = GetStoreFile(root);
            string suffix = ScopeSuffix(scope);
            lock (GetFileGate(workspaceFile))
            {
                Dictionary<string, LocalRecord> local;
                Dictionary<string, byte[]> diskCopy;
                lock (localLock)
                {
                    if (!localRecords.TryGetValue(workspaceFile, out local))
                        return;
                    // Takes a snapshot of this scope's pending records. The LocalRecord objects
                    // themselves are shared with the overlay, which lets the cleanup below compare
                    // them by reference.
                    local = local.Where(
                        pair => pair.Key.EndsWith(
                            suffix,
                            StringComparison.Ordinal)).ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value,
                        StringComparer.Ordinal);
                    // With nothing pending for this scope, the file is neither read nor rewritten.
                    if (local.Count == 0)
                        return;
                }
                diskCopy = File.Exists(workspaceFile)
                    ? PackedArchive.ArchiveFile.ReadArchive(workspaceFile)
                    : new Dictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (var pair in local)
                {
                    // An empty array counts as a removal. A value written as zero bytes therefore
                    // does not survive a flush.
                    if (pair.Value.Deleted ||
                        pair.Value.Data == null ||
                        pair.Value.Data.Length == 0)
                        diskCopy.Remove(pair.Key);
                    else
                        diskCopy[pair.Key] = (byte[])pair.Value.Data.Clone();
                }
                // If removals leave no entries from any scope, the archive file is deleted rather
                // than saved empty.
                if (diskCopy.Count == 0)
                {
                    if (File.Exists(workspaceFile))
                        File.Delete(workspaceFile);
                }
                else
                    PackedArchive.ArchiveFile.SaveArchive(
                        workspaceFile,
                        diskCopy);
                // Only the records just flushed leave the overlay. A key written or deleted again
                // since the copy above, and pending changes of other scopes, stay.
                lock (localLock)
                {
                    Dictionary<string, LocalRecord> current;
                    if (localRecords.TryGetValue(workspaceFile, out current))
                    {
                        LocalRecord record;
                        foreach (KeyValuePair<string, LocalRecord> pair in local)
                            if (current.TryGetValue(pair.Key, out record) && record == pair.Value)
                                current.Remove(pair.Key);
                        if (current.Count == 0)
                            localRecords.Remove(workspaceFile);
                    }
                }
                // Clears the cached view while the gate is still held, taking snapshotLock only
                // after localLock has been released.
                InvalidateSnapshotFor(workspaceFile);
            }
        }

        /// <summary>
        /// Drops this scope's pending changes without writing them. The disk file is never read or
        /// touched.
        /// </summary>
        public static void DiscardScope(string root, string scope)
        {
            string workspaceFile = GetStoreFile(root);
            string suffix = ScopeSuffix(scope);
            lock (localLock)
            {
                Dictionary<string, LocalRecord> workspace;
                if (!localRecords.TryGetValue(workspaceFile, out workspace))
                    return;
                foreach (string key in workspace.Keys.Where(key => key.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                    workspace.Remove(key);
                if (workspace.Count == 0)
                    localRecords.Remove(workspaceFile);
            }
            InvalidateSnapshotFor(workspaceFile);
        }

        /// <summary>
        /// Drops the cache only when it belongs to this file. A view built for another root stays
        /// valid.
        /// </summary>
        private static void InvalidateSnapshotFor(string workspaceFile)
        {
            lock (snapshotLock)
            {
                if (string.Equals(snapshotFile, workspaceFile, StringComparison.OrdinalIgnoreCase))
                {
                    snapshot = null;
                    snapshotFile = null;
                }
            }
        }

        // Moves one entry to a new id, both in the store file and in the local overlay.
        public static bool RenameEntry(
            string root,
            string id,
            string newId)
        {
            string key, newKey;
            // Both ids are checked up front, so an invalid id returns false before the lease is
            // opened.
            if (!TryNormalizeId(id, out key) || !TryNormalizeId(newId, out newKey))
                return false;
            bool moved = false;
            // The disk rename runs under the lease, and the gate is released before the overlay is
            // updated. The two moves are therefore not atomic with each other.
            using (StoreLease lease =
                OpenLease(root))
            {
                // Passes the raw ids; the lease normalizes them again to the same keys.
                moved = lease.Rename(id, newId);
                lease.Commit();
            }
            string workspaceFile = GetStoreFile(root);
            lock (localLock)
            {
                Dictionary<string, LocalRecord> local;
                LocalRecord record;
                // A pending record for the old key moves along with the disk entry. The result is
                // true if either the disk or the overlay had the key.
                if (localRecords.TryGetValue(workspaceFile, out local) &&
                    local.TryGetValue(key, out record))
                {
                    local.Remove(key);
                    local[newKey] = record;
                    moved = true;
                }
            }
            InvalidateSnapshotFor(workspaceFile);
            return moved;
        }

        // Rewrites the namespace prefix of every key of one scope, on disk and in the
        // local overlay. Returns the number of keys that were moved.
        public static int RenameNamespace(
            string root,
            string scope,
            string oldNamespace,
            string newNamespace)
        {
            string oldPrefix, newPrefix, workspaceFile;
            // A blank namespace, or an old namespace equal to the new one, returns 0 without
            // opening the file.
            if (string.IsNullOrWhiteSpace(oldNamespace) ||
                string.IsNullOrWhiteSpace(newNamespace) ||
                string.Equals(oldNamespace, newNamespace, StringComparison.Ordinal))
                return 0;

            // Both BuildId calls are only validations. They throw if the scope or either namespace
            // would make an invalid id.
            BuildId(
                scope,
                oldNamespace,
                StringTable.StringTable.Lookup(496));
            BuildId(
                scope,
                newNamespace,
                StringTable.StringTable.Lookup(496));
            workspaceFile = GetStoreFile(root);
            string suffix = ScopeSuffix(scope);
            // Keys made by TryNormalizeId begin with the owner part, and BuildId puts the
            // namespace at the front of that part. So this prefix selects the keys whose owner
            // starts with the given namespace.
            oldPrefix = StringTable.StringTable.Lookup(520) + oldNamespace + StringTable.StringTable.Lookup(294);
            newPrefix = StringTable.StringTable.Lookup(520) + newNamespace + StringTable.StringTable.Lookup(294);

            // Holds old keys, not new ones. A key renamed both on disk and in the overlay is
            // counted once; for example, disk {k1, k2} plus overlay {k2, k3} gives 3.
            var changed = new HashSet<string>(StringComparer.Ordinal);
            lock (GetFileGate(workspaceFile))
            {
                Dictionary<string, byte[]> diskCopy = File.Exists(workspaceFile)
                    ? PackedArchive.ArchiveFile.ReadArchive(workspaceFile)
                    : new Dictionary<string, byte[]>(StringComparer.Ordinal);

                foreach (string key in diskCopy.Keys.Where(
                    key => key.StartsWith(oldPrefix, StringComparison.Ordinal) &&
                           key.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                {
                    // Only the prefix is swapped. The rest of the key, including the scope suffix,
                    // is kept, so the entry stays in the same scope.
                    string replacement = newPrefix + key.Substring(oldPrefix.Length);
                    byte[] value = diskCopy[key];
                    diskCopy.Remove(key);
                    diskCopy[replacement] = value;
                    changed.Add(key);
                }
                // The file is saved only when at least one disk key moved.
                if (changed.Count > 0)
                    PackedArchive.ArchiveFile.SaveArchive(workspaceFile, diskCopy);

                lock (localLock)
                {
                    Dictionary<string, LocalRecord> local;
                    if (localRecords.TryGetValue(
                            workspaceFile,
                            out local))
                    {
                        // Pending records are renamed as well, so a later flush writes them under
                        // the new namespace instead of recreating the old keys.
                        foreach (string key in local.Keys.Where(
                            key => key.StartsWith(
                                oldPrefix,
                                StringComparison.Ordinal) &&
                                   key.EndsWith(
                                       suffix,
                                       StringComparison.Ordinal)).ToList())
                        {
                            string replacement = newPrefix + key.Substring(oldPrefix.Length);
                            LocalRecord record = local[key];
                            local.Remove(key);
                            local[replacement] = record;
                            changed.Add(key);
                        }
                    }
                }
            }
            InvalidateSnapshotFor(workspaceFile);
            return changed.Count;
        }

        // Splits an id into its scope and owner parts, validates them and builds the
        // storage key from them.
        public static bool TryNormalizeId(string id, out string key)
        {
            // key is always null whenever the method returns false.
            key = null;
            if (string.IsNullOrWhiteSpace(id))
                return false;
            int dividerAt = id.IndexOf(
                StringTable.StringTable.Lookup(308),
                StringComparison.Ordinal);
            // A divider that is absent (-1) or that leaves no room for more than the scope prefix
            // rejects the id.
            if (dividerAt <= StringTable.StringTable.Lookup(300).Length)
                return false;
            string scopePart = id.Substring(0, dividerAt);
            if (!scopePart.StartsWith(
                StringTable.StringTable.Lookup(300),
                StringComparison.Ordinal) ||
                scopePart.Length == StringTable.StringTable.Lookup(300).Length)
                return false;
            // The owner part is taken starting two characters past the start of the divider.
            string ownerPart = id.Substring(dividerAt + 2);
            // Validation failures become a false return here, while BuildId lets the same checks
            // throw.
            try { ValidateIdParts(scopePart, ownerPart); }
            catch (ArgumentException) { return false; }

            // The key puts the owner part first and the scope part last, so scope filters match on
            // suffix and namespace renames match on prefix.
            key = StringTable.StringTable.Lookup(520) + ownerPart +
                StringTable.StringTable.Lookup(526) + scopePart +
                StringTable.StringTable.Lookup(354);
            return true;
        }

        /// <summary>
        /// Every root maps to a single fixed file below it. A blank root throws instead of
        /// resolving to a relative path.
        /// </summary>
        private static string GetStoreFile(string root)
        {
            if (string.IsNullOrWhiteSpace(root))
                throw new ArgumentException(
                    StringTable.StringTable.Lookup(532),
                    StringTable.StringTable.Lookup(594));
            return Path.Combine(
                root,
                StringTable.StringTable.Lookup(620),
                StringTable.StringTable.Lookup(634));
        }

        private static object GetFileGate(string workspaceFile)
        {
            // Lookup and creation happen under one lock, so two threads asking for the same new
            // path get the same gate object.
            lock (gatesLock)
            {
                object gate;
                if (!fileGates.TryGetValue(workspaceFile, out gate))
                {
                    gate = new object();
                    fileGates[workspaceFile] = gate;
                }
                return gate;
            }
        }

        // Both parts must be non-empty, free of NUL and of the divider, and the whole id
        // must stay within 128 UTF-8 bytes.
        private static void ValidateIdParts(string scopePart, string ownerPart)
        {
            if (string.IsNullOrEmpty(scopePart) ||
                scopePart.IndexOf('\0') >= 0 ||
                scopePart.IndexOf(
                    StringTable.StringTable.Lookup(308),
                    StringComparison.Ordinal) >= 0 ||
                string.IsNullOrEmpty(ownerPart) ||
                ownerPart.IndexOf('\0') >= 0 ||
                ownerPart.IndexOf(
                    StringTable.StringTable.Lookup(308),
                    StringComparison.Ordinal) >= 0)
                throw new ArgumentException(
                    StringTable.StringTable.Lookup(650));
            // The limit counts UTF-8 bytes of the joined id, not characters, so non-ASCII text
            // reaches it sooner.
            if (System.Text.Encoding.UTF8.GetByteCount(
                    scopePart + StringTable.StringTable.Lookup(308) + ownerPart) > 128)
                throw new ArgumentException(
                    StringTable.StringTable.Lookup(726) + 128 + StringTable.StringTable.Lookup(822));
        }
    }
}
