/*
 * SQLite primary result codes and extended codes as int enums. Each extended code keeps its
 * primary code in the low byte and a subtype in the higher bits, so masking with NON_EXTENDED_MASK
 * recovers the primary code. UNKNOWN, -1, lies outside SQLite's nonnegative codes.
 */
namespace TorneTor.Persistence.Db
{
	public enum SqliteErrorCode : int
	{
		UNKNOWN = -1,
		OK = 0,
		ERROR = 1,
		INTERNAL = 2,
		PERM = 3,
		ABORT = 4,
		BUSY = 5,
		LOCKED = 6,
		NO_MEM = 7,
		READ_ONLY = 8,
		INTERRUPT = 9,
		IO_ERR = 10,
		CORRUPT = 11,
		NOT_FOUND = 12,
		FULL = 13,
		CANT_OPEN = 14,
		PROTOCOL = 15,
		EMPTY = 16,
		SCHEMA = 17,
		TOO_BIG = 18,
		CONSTRAINT = 19,
		MISMATCH = 20,
		MISUSE = 21,
		NO_LFS = 22,
		AUTH = 23,
		FORMAT = 24,
		RANGE = 25,
		NOT_A_DB = 26,
		NOTICE = 27,
		WARNING = 28,

		// result codes
		ROW = 100,
		/// <summary>
		/// ROW, 100, and DONE, 101, are step results rather than errors.
		/// </summary>
		DONE = 101,

		/// <summary>
		/// Not a code: ANDing an extended code with 0xff yields its primary code, for example 266
		/// &amp; 0xff = 10, which is IO_ERR.
		/// </summary>
		NON_EXTENDED_MASK = 0xff
	}

	/// <summary>
	/// Values are primary ^ (n &lt;&lt; 8); every primary code here is below 256, so the XOR equals
	/// a sum, for example IOERR_READ = 10 ^ 256 = 266 and CONSTRAINT_UNIQUE = 19 ^ 2048 = 2067.
	/// </summary>
	public enum SqliteExtendedErrorCode : int
	{
		IOERR_READ = 10 ^ (1 << 8),
		IOERR_SHORT_READ = 10 ^ (2 << 8),
		IOERR_WRITE = 10 ^ (3 << 8),
		IOERR_FSYNC = 10 ^ (4 << 8),
		IOERR_DIR_FSYNC = 10 ^ (5 << 8),
		IOERR_TRUNCATE = 10 ^ (6 << 8),
		IOERR_FSTAT = 10 ^ (7 << 8),
		IOERR_UNLOCK = 10 ^ (8 << 8),
		IOERR_RDLOCK = 10 ^ (9 << 8),
		IOERR_DELETE = 10 ^ (10 << 8),
		IOERR_BLOCKED = 10 ^ (11 << 8),
		IOERR_NOMEM = 10 ^ (12 << 8),
		IOERR_ACCESS = 10 ^ (13 << 8),
		IOERR_CHECKRESERVEDLOCK = 10 ^ (14 << 8),
		IOERR_LOCK = 10 ^ (15 << 8),
		IOERR_CLOSE = 10 ^ (16 << 8),
		IOERR_DIR_CLOSE = 10 ^ (17 << 8),
		LOCKED_SHAREDCACHE = 6 ^ (1 << 8),
		LOCKED_VTAB = 6 ^ (2 << 8),
		BUSY_RECOVERY = 5 ^ (1 << 8),
		BUSY_SNAPSHOT = 5 ^ (2 << 8),
		BUSY_TIMEOUT = 5 ^ (3 << 8),
		CANTOPEN_NOTEMPDIR = 14 ^ (1 << 8),
		CANTOPEN_ISDIR = 14 ^ (2 << 8),
		CANTOPEN_FULLPATH = 14 ^ (3 << 8),
		CANTOPEN_CONVPATH = 14 ^ (4 << 8),
		CANTOPEN_DIRTYWAL = 14 ^ (5 << 8),
		CANTOPEN_SYMLINK = 14 ^ (6 << 8),
		CORRUPT_VTAB = 11 ^ (1 << 8),
		CORRUPT_SEQUENCE = 11 ^ (2 << 8),
		CORRUPT_INDEX = 11 ^ (3 << 8),
		READONLY_RECOVERY = 8 ^ (1 << 8),
		READONLY_CANTLOCK = 8 ^ (2 << 8),
		READONLY_ROLLBACK = 8 ^ (3 << 8),
		READONLY_DBMOVED = 8 ^ (4 << 8),
		READONLY_CANTINIT = 8 ^ (5 << 8),
		READONLY_DIRECTORY = 8 ^ (6 << 8),
		ABORT_ROLLBACK = 4 ^ (2 << 8),
		CONSTRAINT_CHECK = 19 ^ (1 << 8),
		CONSTRAINT_COMMITHOOK = 19 ^ (2 << 8),
		CONSTRAINT_FOREIGNKEY = 19 ^ (3 << 8),
		CONSTRAINT_FUNCTION = 19 ^ (4 << 8),
		CONSTRAINT_NOTNULL = 19 ^ (5 << 8),
		CONSTRAINT_PRIMARYKEY = 19 ^ (6 << 8),
		CONSTRAINT_TRIGGER = 19 ^ (7 << 8),
		CONSTRAINT_UNIQUE = 19 ^ (8 << 8),
		CONSTRAINT_VTAB = 19 ^ (9 << 8),
		CONSTRAINT_ROWID = 19 ^ (10 << 8),
		CONSTRAINT_PINNED = 19 ^ (11 << 8),
		CONSTRAINT_DATATYPE = 19 ^ (12 << 8),
		NOTICE_RECOVER_WAL = 27 ^ (1 << 8),
		NOTICE_RECOVER_ROLLBACK = 27 ^ (2 << 8),
		NOTICE_RBU = 27 ^ (3 << 8),
		WARNING_AUTOINDEX = 28 ^ (1 << 8),
		AUTH_USER = 23 ^ (1 << 8),
		/// <summary>
		/// With primary code OK, which is 0, these values are plain multiples of 256, namely 256
		/// and 512.
		/// </summary>
		OK_LOAD_PERMANENTLY = 0 ^ (1 << 8),
		OK_SYMLINK = 0 ^ (2 << 8),
	}
}
