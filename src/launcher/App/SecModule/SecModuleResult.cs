/*
 * Holds the managed and verified module paths from one update pass and answers membership queries.
 * Each query path goes through the same NormalizePath helper first, so a path in a different form
 * still matches its stored entry.
 */
using System.Collections.Generic;

using implement.SecModule;

namespace launcher.App.SecModule
{
    /// <summary>
    ///   The files a SecModule pass managed and verified for this run.
    /// </summary>
    public sealed class SecModuleResult
    {
        /// <summary>
        /// Shared instance with two empty sets, returned when no manifest can be loaded at all.
        /// </summary>
        static public readonly SecModuleResult Empty = new SecModuleResult(SecModuleFiles.NewPathSet(), SecModuleFiles.NewPathSet());

        private readonly HashSet<string> _managed;
        private readonly HashSet<string> _verified;

        /// <summary>
        /// The sets are kept by reference, not copied.
        /// </summary>
        public SecModuleResult(HashSet<string> managed, HashSet<string> verified)
        {
            _managed = managed;
            _verified = verified;
        }

        public int ManagedCount { get { return _managed.Count; } }

        public int VerifiedCount { get { return _verified.Count; } }

        public bool IsManaged(string path) { return _managed.Contains(SecModuleFiles.NormalizePath(path)); }

        public bool IsVerified(string path) { return _verified.Contains(SecModuleFiles.NormalizePath(path)); }
    }
}
