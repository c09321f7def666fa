/// <summary>
/// Process exit codes: zero means success, minus one an unexpected exception, positive values known
/// failures.
/// </summary>
enum ReturnCodes : int
{
    errSuccess              = 0,
    errUnknown              = -1,

    errPathTooLong          = 1,
    errBadStartDir          = 2,
    errCannotCreateXMLOut   = 3,
    errInvalidCommandline   = 4,
    errCannotOpenFile       = 5,
    errSecurity             = 6, 
    /// <summary>
    /// Reported only after every entry has been checked.
    /// </summary>
    errVerficationBadFile   = 7,
    errInputXMLMissing      = 8,
    errIOException          = 9,
    errUnauthorizedAccess   = 10,
    errInputFileMissing     = 11,
    errChilkatLibMissing    = 12,
}
