/*
 * Declares P/Invoke bindings to the Windows Installer library msi.dll, the constants and enums
 * those bindings take, and two managed helpers. The imports are used in groups. Product discovery
 * uses MsiEnumRelatedProducts, MsiGetProductInfo and MsiIsProductElevated. Installs and removals
 * set MsiSetInternalUI and MsiSetExternalUI before calling MsiInstallProduct or
 * MsiConfigureProduct, all inside a MsiBeginTransaction/MsiEndTransaction bracket. Package queries
 * must run in order: open the database, open a view, execute it with a parameter record, fetch
 * rows, read strings, then close every handle. Most imports return Win32 codes where 0 means
 * success.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DikeUpdaterWin
{
    /// <summary>
    /// Holds only static members, so callers use it as a namespace for native entry points and
    /// helpers rather than creating instances.
    /// </summary>
    internal class MSI
    {
        /// <summary>
        /// Persist modes for MsiOpenDatabase, passed as the pointer value of phPersist; UpdateTask
        /// passes IntPtr.Zero, which equals MSIDBOPEN_READONLY.
        /// </summary>
        public const int MSIDBOPEN_READONLY = 0;
        public const int MSIDBOPEN_TRANSACT = 1;
        public const int MSIDBOPEN_DIRECT = 2;
        public const int MSIDBOPEN_CREATE = 3;
        public const int MSIDBOPEN_CREATEDIRECT = 4;

        public const int MSICOLINFO_NAMES = 0; // return column names
        public const int MSICOLINFO_TYPES = 1; // return column definitions

        /// <summary>
        /// The caller owns the buffer, which receives the braced product code at position iIndex.
        /// Callers loop with rising indexes until a nonzero code ends the enumeration. 39
        /// characters hold the 38-character braced GUID plus the terminator.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint MsiEnumRelatedProducts(
            string strUpgradeCode,
            int reserved, // must be 0
            int iIndex, // 0-based index
            StringBuilder sbProductCode); // must have at least 39-sbytes

        /// <summary>
        /// len is in/out: it carries the buffer size in characters on input and the value length on
        /// output. A value that does not fit gives a nonzero code rather than truncated text.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiGetProductInfo(
            string product,
            string property,
            [Out] StringBuilder valueBuf,
            ref int len);

        /// <summary>
        /// UpdateTask calls this with install level 1 and INSTALLSTATE_ABSENT, which uninstalls the
        /// product; the result is a Win32 code, 0 on success.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint MsiConfigureProduct(
            string strProductCode,
        int installLvl,
            INSTALLSTATE installState);

        /// <param name="pkgPath">Path or URL to the package.</param>
        /// <param name="cliOpt">Command Line Options</param>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiInstallProduct(string pkgPath, string cliOpt);

        /// <summary>
        /// phWnd is passed by ref because the previous owner window is written back through it; the
        /// return value is the previous UI level.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        public static extern int MsiSetInternalUI(INSTALLUILEVEL dwUILevel, ref IntPtr phWnd);

        /// <summary>
        /// Registers a callback for the messages whose INSTALLLOGMODE bits are set in messageFilter
        /// and returns the handler it replaces, so callers can restore it afterwards. The delegate
        /// must stay reachable while registered, and context is handed back unchanged on every
        /// call.
        /// </summary>
        [DllImport("msi.dll")]
        public static extern InstallUIHandler MsiSetExternalUI(InstallUIHandler handler, INSTALLLOGMODE messageFilter, IntPtr context);

        /// <summary>
        /// Enables logging for installations initiated in the current process.
        /// </summary>
        /// <param name="dwLogMode">Flags to control the verbosity of the log.</param>
        /// <param name="szLogFile">Pointer to a null-terminated string that specifies the log file.</param>
        /// <param name="dwLogAttributes">If 0 then this is treated as INSTALLLOGMODE_NOLOGENCODING.</param>
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint MsiEnableLog(
            INSTALLLOGMODE dwLogMode,
        string szLogFile,
            INSTALLLOGATTRIBUTES dwLogAttributes);

        /// <summary>
        /// Bit flags combinable with |. UpdateTask uses APPEND so that its own log lines and the
        /// installer output extend one file.
        /// </summary>
        public enum INSTALLLOGATTRIBUTES
        {
            INSTALLLOGATTRIBUTES_APPEND = (1 << 0),
            INSTALLLOGATTRIBUTES_FLUSHEACHLINE = (1 << 1)
        }

        /// <summary>
        /// Each message bit is 1 shifted by the top byte of the matching INSTALLMESSAGE value. For
        /// example, INSTALLMESSAGE_PROGRESS is 0x0A000000, its top byte is 10, so
        /// INSTALLLOGMODE_PROGRESS is 1 &lt;&lt; 10. The log-only names reuse those bits:
        /// PROPERTYDUMP equals PROGRESS, VERBOSE equals INITIALIZE, EXTRADEBUG equals TERMINATE and
        /// LOGONLYONERROR equals SHOWDIALOG. A mask built from one of these names therefore selects
        /// the other as well.
        /// </summary>
        public enum INSTALLLOGMODE
        {
            INSTALLLOGMODE_FATALEXIT = (1 << 0),
            INSTALLLOGMODE_ERROR = (1 << 1),
            INSTALLLOGMODE_WARNING = (1 << 2),
            INSTALLLOGMODE_USER = (1 << 3),
            INSTALLLOGMODE_INFO = (1 << 4),
            INSTALLLOGMODE_RESOLVESOURCE = (1 << 6),
            INSTALLLOGMODE_OUTOFDISKSPACE = (1 << 7),
            INSTALLLOGMODE_ACTIONSTART = (1 << 8),
            INSTALLLOGMODE_ACTIONDATA = (1 << 9),
            INSTALLLOGMODE_COMMONDATA = (1 << 11),
            INSTALLLOGMODE_PROPERTYDUMP = (1 << 10),
            INSTALLLOGMODE_VERBOSE = (1 << 12),
            INSTALLLOGMODE_EXTRADEBUG = (1 << 13),
            INSTALLLOGMODE_LOGONLYONERROR = (1 << 14),
            INSTALLLOGMODE_PROGRESS = (1 << 10),
            INSTALLLOGMODE_INITIALIZE = (1 << 12),
            INSTALLLOGMODE_TERMINATE = (1 << 13),
            INSTALLLOGMODE_SHOWDIALOG = (1 << 14),
            INSTALLLOGMODE_FILESINUSE = (1 << 5)
        }

        /// <summary>
        /// Each value is a message kind placed in the top byte (kind &lt;&lt; 24), from 0x00 up to
        /// 0x0E. All of these fit in a positive int.
        /// </summary>
        public enum INSTALLMESSAGE
        {
            INSTALLMESSAGE_FATALEXIT = unchecked((int)0x00000000L),
            INSTALLMESSAGE_ERROR = unchecked((int)0x01000000L),
            INSTALLMESSAGE_WARNING = unchecked((int)0x02000000L),
            INSTALLMESSAGE_USER = unchecked((int)0x03000000L),
            INSTALLMESSAGE_INFO = unchecked((int)0x04000000L),
            INSTALLMESSAGE_FILESINUSE = unchecked((int)0x05000000L),
            INSTALLMESSAGE_RESOLVESOURCE = unchecked((int)0x06000000L),
            INSTALLMESSAGE_OUTOFDISKSPACE = unchecked((int)0x07000000L),
            INSTALLMESSAGE_ACTIONSTART = unchecked((int)0x08000000L),
            INSTALLMESSAGE_ACTIONDATA = unchecked((int)0x09000000L),
            INSTALLMESSAGE_PROGRESS = unchecked((int)0x0A000000L),
            INSTALLMESSAGE_COMMONDATA = unchecked((int)0x0B000000L),
            INSTALLMESSAGE_INITIALIZE = unchecked((int)0x0C000000L),
            INSTALLMESSAGE_TERMINATE = unchecked((int)0x0D000000L),
            INSTALLMESSAGE_SHOWDIALOG = unchecked((int)0x0E000000L)
        }

        /// <summary>
        /// This enumeration defines the possible return values from several installer functions
        /// </summary>
        public enum INSTALLSTATE
        {
            // INSTALLSTATE_ADVERTISED -- product is advertised but not installed.
            INSTALLSTATE_NOTUSED = -7, // component disabled
            INSTALLSTATE_BADCONFIG = -6, // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5, // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4, // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3, // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2, // invalid function argument
            INSTALLSTATE_UNKNOWN = -1, // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0, // broken
            INSTALLSTATE_ADVERTISED = 1, // advertised feature
            /// <summary>
            /// Shares the value 1 with INSTALLSTATE_ADVERTISED, so the two names cannot be
            /// distinguished once converted to a number or compared.
            /// </summary>
            INSTALLSTATE_REMOVED = 1, // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2, // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3, // installed on local drive
            INSTALLSTATE_SOURCE = 4, // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5, // use default, local or source
        }

        /// <summary>
        /// Specifies internal UI that MSI displays in the different installation modes.
        /// </summary>
        public enum INSTALLUILEVEL
        {
            /// <summary>
            /// Values 0 to 5 are mutually exclusive levels, while 0x20 and above are flags OR-ed
            /// onto one of them. UpdateTask's NONE | SOURCERESONLY | UACONLY is 2 | 0x100 | 0x200 =
            /// 0x302: no UI except source prompts and elevation.
            /// </summary>
            INSTALLUILEVEL_NOCHANGE = 0, // UI level is unchanged
            INSTALLUILEVEL_DEFAULT = 1, // default UI is used

            // basic UI levels
            INSTALLUILEVEL_NONE = 2,
            INSTALLUILEVEL_BASIC = 3, // simple progress and error handling
            INSTALLUILEVEL_REDUCED = 4, // authored UI, with wizard dialogs suppressed
            INSTALLUILEVEL_FULL = 5, // authored UI with wizards, progress, and errors

            // additive flags
            INSTALLUILEVEL_ENDDIALOG = 0x80, // display success/failure dialog at end of install
            INSTALLUILEVEL_PROGRESSONLY = 0x40, // display only progress, no wizard pages
            INSTALLUILEVEL_HIDECANCEL = 0x20, // do not display the cancel button in basic UI
            INSTALLUILEVEL_SOURCERESONLY = 0x100, // force display of source resolution even if quiet
            INSTALLUILEVEL_UACONLY = 0x200 // display only the UAC prompt if elevating
        }

        /// <summary>
        /// Callback shape for MsiSetExternalUI. A nonzero return marks the message as handled and
        /// is read as a dialog result; UpdateTask's handler answers 1 (IDOK) or 2 (IDCANCEL).
        /// </summary>
        public delegate IntPtr InstallUIHandler(
            IntPtr context,
            INSTALLMESSAGE messageType,
            string message);

        /// <summary>
        /// Opens a named installer transaction. Installs and removals made until MsiEndTransaction
        /// are committed or rolled back together, and the two out handles are given to the caller.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiBeginTransaction(
            string szName,
            TRANSACTION_ATTRIBUTE dwTransactionAttributes,
            out IntPtr phTransactionHandle,
            out IntPtr phChangeOfOwnerEvent);

        /// <summary>
        /// Only one attribute flag is declared here; UpdateTask passes 0, requesting none.
        /// </summary>
        public enum TRANSACTION_ATTRIBUTE
        {
            MSITRANSACTION_CHAIN_EMBEDDEDUI = 0x00000001
        }

        /// <summary>
        /// Commits or rolls back every change made since MsiBeginTransaction in this process.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiEndTransaction(TRANSACTION_STATE dwTransactionState);

        public enum TRANSACTION_STATE
        {
            MSITRANSACTIONSTATE_ROLLBACK = 0,
            MSITRANSACTIONSTATE_COMMIT = 1
        }

        /// <summary>
        /// Closes an open database or record handle
        /// </summary>
        /// <param name="hAny">Handle to be closed.</param>
        [DllImport("msi.dll", SetLastError = false, ExactSpelling = true)]
        public static extern uint MsiCloseHandle(IntPtr hAny);

        /// <summary>
        /// Executes a view string. View must not already be executing a query.
        /// Use MsiViewExecute to supply parameters that have been replaced by question marks placeholders ("?") in the query string.
        /// </summary>
        /// <param name="hDatabase">Open database handle returned by MsiOpenDatabase.</param>
        /// <param name="szQuery">String containing the SQL query.</param>
        /// <param name="phView">If successful, returns a pointer to the returned view object.</param>
        [DllImport("msi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern int MsiDatabaseOpenView(
            IntPtr hDatabase,
            [MarshalAs(UnmanagedType.LPWStr)] string szQuery,
            out IntPtr phView);

        /// <summary>
        /// Opens a new handle for a database session given an existing database file.
        /// To create a new database, specify MSIDBOPEN_CREATE or MSIDBOPEN_CREATEDIRECT. 
        /// </summary>
        /// <param name="szDatabasePath">Pointer to the database file to be opened.</param>
        /// <param name="phPersist">Pointer to the persist mode.</param>
        /// <param name="phDatabase">When successful, points to an open database handle that can be used for subsequent functions.</param>
        [DllImport("msi.dll", SetLastError = true, EntryPoint = "MsiOpenDatabase")]
        public static extern uint MsiOpenDatabase(
            string szDatabasePath,
            IntPtr phPersist,
        out IntPtr phDatabase);

        /// <summary>
        /// Executes a view returned by MsiDatabaseOpenView function. The view can accommodate parameters.
        /// These parameters are entered as a pointer to a record whose fields, in order, correspond to the initial fields of the view, with 
        /// the first field being indexed 0. Fields that are unspecified take NULL, which is valid only for view fields that are nullable.
        /// 
        /// Note that an embedded null (character 0) in a custom action data string (such as a filename or directory path) will cause the remainder
        /// of the string to be truncated. When assigning a new value to a record field of type MSICOLTYPE_STRING, an embedded null (character 0)
        /// will just set the field to null.
        /// </summary>
        /// <param name="hView">The handle returned by a previous call to MsiDatabaseOpenView.</param>
        /// <param name="hRecord">A handle to a record whose fields are the parameters corresponding to those of the view to be executed.
        /// This parameter is optional and can be set to NULL.</param>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiViewExecute(IntPtr hView, IntPtr hRecord);

        /// <param name="hView">The handle returned by a previous call to MsiDatabaseOpenView.</param>
        /// <param name="eColumnInfo">Specifies the information to be returned in the record. Can be one of the values below.
        /// MSICOLINFO_NAMES = 0, // return column names
        /// MSICOLINFO_TYPES = 1, // return column definitions</param>
        /// <param name="hRecord">Address of a handle to a record.
        /// If successful the function sets the record handle to reference the column definitions or names. 
        /// If an error occurs, NULL is returned.
        /// The record returned by this function contains one field for each columns requested.
        /// If no columns are queried the record returned has a field count of 0.</param>
        [DllImport("msi.dll", SetLastError = false, ExactSpelling = true)]
        public static extern uint MsiViewGetColumnInfo(
            IntPtr hView,
        int eColumnInfo,
        out IntPtr hRecord);

        /// <summary>
        /// Returns number of fields in a record.
        /// </summary>
        /// <param name="hRecord">A handle to an installer record.</param>
        [DllImport("msi.dll", SetLastError = false, ExactSpelling = true)]
        public static extern int MsiRecordGetFieldCount(IntPtr hRecord);

        /// <summary>
        /// pcchValueBuf is in/out: the buffer size in characters, terminator included, on input,
        /// and the value length on output. A buffer that is too small yields a nonzero code.
        /// </summary>
        [DllImport("msi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern int MsiRecordGetString(
            IntPtr hRecord,
            int iField,
            StringBuilder szValueBuf,
            ref int pcchValueBuf);

        /// <summary>
        /// Creates a new record with the given number of fields.
        /// </summary>
        [DllImport("msi.dll", ExactSpelling = true)]
        public static extern IntPtr MsiCreateRecord(uint cParams);

        /// <summary>
        /// Copies a string into the given field of a record.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiRecordSetString(IntPtr hRecord, int iField, string szValue);

        /// <summary>
        /// Reads field `field` of a record into a buffer of length + 1 characters, so values of up
        /// to length characters fit with the terminator. Any nonzero code, including the one for a
        /// longer value, throws an Exception carrying that code instead of returning partial text.
        /// Example: QueryMsiProperty passes 128, giving capacity 129, so a 129-character value
        /// throws.
        /// </summary>
        public static string GetString(IntPtr hRecord, int field, int length)
        {
            StringBuilder val = new StringBuilder(length + 1);
            int resLen = val.Capacity;
            int ret = MsiRecordGetString(hRecord, field, val, ref resLen);
            if (ret != 0)
            {
                throw new Exception("MsiRecordGetString failed - " + ret);
            }
            else
            {
                return val.ToString();
            }
        }

        /// <summary>
        /// Converts a product code into the packed form used by Windows Installer in the registry.
        /// </summary>
        public static string TranslateMsiProductCode(Guid productCode)
        {
            // Format "N" gives 32 hex digits with no braces or hyphens, and ToUpper turns them
            // into capitals. Example: 12345678-ABCD-EF01-2345-6789ABCDEF01 becomes
            // 12345678ABCDEF0123456789ABCDEF01. The groups of 8, 4 and 4 reverse to 87654321, DCBA
            // and 10FE, and the last 16 characters swap in pairs to 32547698BADCFE10, giving
            // 87654321DCBA10FE32547698BADCFE10.
            string code = productCode.ToString("N").ToUpper();
            // packed starts as a copy and every position is rewritten from code, which stays
            // unmodified, so the reversals and swaps always read original characters.
            StringBuilder packed = new StringBuilder(code);
            // the first three groups are reversed, the rest swap each pair of characters
            int[] groups = { 8, 4, 4 };
            int start = 0;
            foreach (int len in groups)
            {
                for (int i = 0; i < len; i++)
                {
                    packed[start + i] = code[start + len - 1 - i];
                }
                start += len;
            }
            // start is 16 here, and because 32 − 16 is even, i + 1 never passes the last index.
            for (int i = start; i < code.Length; i += 2)
            {
                packed[i] = code[i + 1];
                packed[i + 1] = code[i];
            }
            return packed.ToString();
        }

        /// <summary>
        /// Fetches a new result record that becomes the current record 
        /// for the view. The record contains one field for each column of 
        /// the result set. If there are no more records, NULL is returned. 
        /// When an OR query is used, a "nonexistent" query error can be generated at 
        /// the end of the data set. 
        /// </summary>
        /// <param name="hView">Handle to the view.</param>
        /// <param name="hRecord">Handle to the fetched record, or NULL.</param>
        [DllImport("msi.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern uint MsiViewFetch(IntPtr hView, out IntPtr hRecord);

        /// <summary>
        /// pfElevated is marshalled as a 4-byte Win32 BOOL; UpdateTask treats true as a per-machine
        /// installation.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiIsProductElevated(
            string szProductCode,
        [MarshalAs(UnmanagedType.Bool)] out bool pfElevated);

        /// <summary>
        /// Adds szSource to the source list of szProduct for szUsername; reserved is passed through
        /// unchanged.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiSourceListAddSource(
            string szProduct,
            string szUsername,
            int reserved,
            string szSource);
    }
}
