namespace OblaRo.Windows.Win32
{
    /// <summary>
    /// Constants from WinUser.h.
    /// </summary>
    public static class WinUser
    {
        /// <summary>
        /// The id of a dialog's OK button.
        /// </summary>
        public const int IDOK = 1;
    }
}
