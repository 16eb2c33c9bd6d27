namespace OblaRo.Windows.Win32
{
    /// <summary>
    /// System error codes (winerror.h) the program checks for.
    /// </summary>
    public static class Win32ErrorCodes
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_PARAMETER = 87;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// The operation was canceled by the user (for example, elevation was declined).
        /// </summary>
        public const int ERROR_CANCELLED = 1223;
    }
}
