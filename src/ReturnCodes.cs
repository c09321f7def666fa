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
}
