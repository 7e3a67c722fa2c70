/*
 * Represents one SQL Server backup kind as a SqlBackupType value and converts it to and from the
 * other encodings the job code uses: a JobBackupType, a one-letter code, a numeric object type
 * with a copy-only flag, a display name and an upper-case token. Every constructor sets
 * BackupType, and the byte constructor first turns its pair into a letter and then reuses the char
 * constructor. Equals(object), the == operator and the hash all go through ToChar, so two
 * instances match exactly when their letters match.
 */
using static WelviNia.Defs.Job.Core.Enums;
using System;

namespace WelviNia.Defs.Job
{
    public class DbSqlBackupType : IDbBackupType
    {
        public WelviNia.Defs.Job.Core.Enums.SqlBackupType BackupType { get; set; }

        public string Name => GetName(BackupType);

        /// <summary>
        /// Full and its copy both give 1, and both log kinds give 3, so the copy-only difference is
        /// lost here; the byte constructor needs isCopyOnly to get it back. Any other kind gives 0.
        /// </summary>
        public byte ObjectType => BackupType switch { SqlBackupType.Full or SqlBackupType.FullCopy => 1,
            SqlBackupType.Diff => 2,
            SqlBackupType.LogTran or SqlBackupType.LogTranCopy => 3,
            _ => 0
        };

        public string VarName => BackupType switch
        {
            SqlBackupType.Full => "FULL",
            SqlBackupType.Diff => "DIFF",
            SqlBackupType.LogTran => "TRAN_LOG",
            SqlBackupType.FullCopy => "FULL_COPY",
            SqlBackupType.LogTranCopy => "TRAN_LOG_COPY",
            _ => string.Empty
        };

        public DbSqlBackupType()
        {
        }

        public DbSqlBackupType(SqlBackupType backupType) : this()
        {
            BackupType = backupType;
        }

        /// <summary>
        /// There is no folder kind in this mapping; None and any value not listed become
        /// SqlBackupType.None.
        /// </summary>
        public DbSqlBackupType(JobBackupType backupType) : this()
        {
            BackupType = backupType switch
            {
                JobBackupType.None => SqlBackupType.None,
                JobBackupType.Full => SqlBackupType.Full,
                JobBackupType.FullCopy => SqlBackupType.FullCopy,
                JobBackupType.Diff => SqlBackupType.Diff,
                JobBackupType.LogTran => SqlBackupType.LogTran,
                JobBackupType.LogTranCopy => SqlBackupType.LogTranCopy,
                _ => SqlBackupType.None
            };
        }

        /// <summary>
        /// Letters are case-sensitive, and upper case marks the copy-only variants: 'F' is FullCopy
        /// while 'f' is Full. Any other character, including the 'u' that ToChar gives for None,
        /// becomes None.
        /// </summary>
        public DbSqlBackupType(char backupType) : this()
        {
            BackupType = backupType switch
            {
                'F' => SqlBackupType.FullCopy,
                'L' => SqlBackupType.LogTranCopy,
                'd' => SqlBackupType.Diff,
                'f' => SqlBackupType.Full,
                'l' => SqlBackupType.LogTran,
                'p' => SqlBackupType.Folder,
                _ => SqlBackupType.None
            };
        }

        /// <summary>
        /// Example: (3, true) gives 'L' from GetBackupType, which the char constructor maps to
        /// LogTranCopy; an unknown byte such as 7 gives 'u' and ends as None.
        /// </summary>
        public DbSqlBackupType(byte objectType, bool isCopyOnly) : this(GetBackupType(objectType, isCopyOnly))
        {
        }

        /// <summary>
        /// Accepts any IDbBackupType, not only this class, and compares their letters; null or
        /// another type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as IDbBackupType;
            if (other == null)
                return false;
            return ToChar().Equals(other.ToChar());
        }

        /// <summary>
        /// This overload compares enum values instead of letters, and a null argument throws when
        /// its BackupType is read.
        /// </summary>
        protected bool Equals(DbSqlBackupType other)
        {
            return BackupType == other.BackupType;
        }

        private static char GetBackupType(byte objectType, bool isCopyOnly)
        {
            return objectType switch
            {
                1 => isCopyOnly ? 'F' : 'f',
                2 => 'd',
                3 => isCopyOnly ? 'L' : 'l',
                4 => 'p',
                _ => 'u'
            };
        }

        /// <summary>
        /// Hashes the one-letter code that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return ToChar();
        }

        public static string GetName(SqlBackupType backupType)
        {
            return backupType switch
            {
                SqlBackupType.Full => "Full",
                SqlBackupType.Diff => "Differential",
                SqlBackupType.LogTran => "Transaction Log",
                SqlBackupType.FullCopy => "Full Copy",
                SqlBackupType.LogTranCopy => "Transaction Log Copy",
                SqlBackupType.Folder => "Folder",
                _ => string.Empty
            };
        }

        /// <summary>
        /// The same instance or two nulls are equal, and one null is unequal; otherwise the letters
        /// decide, so None and every unlisted kind, all 'u', compare equal.
        /// </summary>
        public static bool operator ==(DbSqlBackupType x1, DbSqlBackupType x2)
        {
            if (ReferenceEquals(x1, x2))
                return true;
            if (x1 is null || x2 is null)
                return false;
            return x1.ToChar().Equals(x2.ToChar());
        }

        public static bool operator !=(DbSqlBackupType x1, DbSqlBackupType x2)
        {
            return !(x1 == x2);
        }

        public char ToChar()
        {
            return ToChar(BackupType);
        }

        /// <summary>
        /// Folder gives 'p', which the char constructor reads back; None and unlisted kinds give 'u'.
        /// </summary>
        public static char ToChar(SqlBackupType backupType)
        {
            return backupType switch
            {
                SqlBackupType.Full => 'f',
                SqlBackupType.Diff => 'd',
                SqlBackupType.LogTran => 'l',
                SqlBackupType.FullCopy => 'F',
                SqlBackupType.LogTranCopy => 'L',
                SqlBackupType.Folder => 'p',
                _ => 'u'
            };
        }

        /// <summary>
        /// Gives the enum member name, such as LogTranCopy, not the label from Name.
        /// </summary>
        public override string ToString()
        {
            return BackupType.ToString();
        }
    }
}
