/*
 * Declares options for opening databases and creating tables. The two [Flags] enums are meant to
 * be combined with bitwise OR, and AllImplicit equals ImplicitPK | ImplicitIndex (1 | 2 = 3).
 */
using System;

namespace SQLite
{
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 1,
        ReadWrite = 2,
        Create = 4,
        NoMutex = 0x8000,
        FullMutex = 0x10000,
        SharedCache = 0x20000,
        PrivateCache = 0x40000,
        ProtectionComplete = 0x00100000,
        ProtectionCompleteUnlessOpen = 0x00200000,
        /// <summary>
        /// This value is the OR of the two values above it (0x100000 | 0x200000), so tests must
        /// compare the whole field.
        /// </summary>
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }

    [Flags]
    public enum CreateFlags
    {
        None = 0,
        ImplicitPK = 1,
        ImplicitIndex = 2,
        AllImplicit = 3,
        AutoIncPK = 4,
        FullTextSearch3 = 0x100,
        FullTextSearch4 = 0x200
    }

    public enum CreateTableResult
    {
        Created,
        Migrated,
    }

    public enum NotifyTableChangedAction
    {
        Insert,
        Update,
        Delete
    }
}
