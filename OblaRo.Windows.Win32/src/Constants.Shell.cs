using System;
using System.Runtime.InteropServices;

namespace OblaRo.Windows.Win32
{
    public static partial class Constants
    {
        /// <summary>
        /// The IID of <see cref="IShellFolder"/>; a field (not read-only), since
        /// <see cref="IShellFolder.BindToObject"/> takes it by reference.
        /// </summary>
        public static Guid IID_IShellFolder = new Guid("000214E6-0000-0000-C000-000000000046");

        /// <summary>
        /// Shell item attributes (SFGAO_*).
        /// </summary>
        [Flags]
        public enum SFGAO : uint
        {
            /// <summary>
            /// None names the empty flag set.
            /// </summary>
            None = 0,
            CANCOPY = 0x00000001,
            CANMOVE = 0x00000002,
            CANLINK = 0x00000004,
            STORAGE = 0x00000008,
            CANRENAME = 0x00000010,
            CANDELETE = 0x00000020,
            HASPROPSHEET = 0x00000040,
            DROPTARGET = 0x00000100,
            ENCRYPTED = 0x00002000,
            ISSLOW = 0x00004000,
            GHOSTED = 0x00008000,
            LINK = 0x00010000,
            SHARE = 0x00020000,
            READONLY = 0x00040000,
            HIDDEN = 0x00080000,
            FILESYSANCESTOR = 0x10000000,
            FOLDER = 0x20000000,
            FILESYSTEM = 0x40000000,
            /// <summary>
            /// 0x80000000 only fits because the enum is uint; it would not fit in an int.
            /// </summary>
            HASSUBFOLDER = 0x80000000,
        }

        /// <summary>
        /// Special folder ids (CSIDL_*).
        /// </summary>
        public enum CSIDL
        {
            /// <summary>
            /// These are fixed Win32 values, and the gaps are values that are not listed.
            /// Renumbering would break every native call.
            /// </summary>
            DESKTOP = 0x0000,
            INTERNET = 0x0001,
            PROGRAMS = 0x0002,
            CONTROLS = 0x0003,
            PRINTERS = 0x0004,
            PERSONAL = 0x0005,
            FAVORITES = 0x0006,
            STARTUP = 0x0007,
            RECENT = 0x0008,
            SENDTO = 0x0009,
            BITBUCKET = 0x000a,
            STARTMENU = 0x000b,
            DESKTOPDIRECTORY = 0x0010,
            DRIVES = 0x0011,
            NETWORK = 0x0012,
            NETHOOD = 0x0013,
            FONTS = 0x0014,
            TEMPLATES = 0x0015,
            APPDATA = 0x001a,
            LOCAL_APPDATA = 0x001c,
            PROFILE = 0x0028,
        }

        /// <summary>
        /// What SHGetFileInfo returns (SHGFI_*).
        /// </summary>
        [Flags]
        public enum SHGFI : uint
        {
            /// <summary>
            /// LARGEICON is zero, so HasFlag(LARGEICON) is always true. It means "no SMALLICON
            /// bit".
            /// </summary>
            LARGEICON = 0x000000000,
            SMALLICON = 0x000000001,
            OPENICON = 0x000000002,
            SHELLICONSIZE = 0x000000004,
            PIDL = 0x000000008,
            USEFILEATTRIBUTES = 0x000000010,
            ICON = 0x000000100,
            DISPLAYNAME = 0x000000200,
            TYPENAME = 0x000000400,
            ATTRIBUTES = 0x000000800,
            ICONLOCATION = 0x000001000,
            EXETYPE = 0x000002000,
            SYSICONINDEX = 0x000004000,
            LINKOVERLAY = 0x000008000,
            SELECTED = 0x000010000,
        }

        /// <summary>
        /// File attributes (FILE_ATTRIBUTE_*), as SHGetFileInfo takes them.
        /// </summary>
        [Flags]
        public enum FILE_ATTRIBUTE : uint
        {
            None = 0,
            READONLY = 0x00000001,
            HIDDEN = 0x00000002,
            SYSTEM = 0x00000004,
            DIRECTORY = 0x00000010,
            ARCHIVE = 0x00000020,
            NORMAL = 0x00000080,
            TEMPORARY = 0x00000100,
        }

        /// <summary>
        /// Which children IShellFolder.EnumObjects lists (SHCONTF_*).
        /// </summary>
        [Flags]
        public enum ShContF : uint
        {
            None = 0,
            FOLDERS = 0x0020,
            NONFOLDERS = 0x0040,
            INCLUDEHIDDEN = 0x0080,
            INIT_ON_FIRST_NEXT = 0x0100,
            NETPRINTERSRCH = 0x0200,
            SHAREABLE = 0x0400,
            STORAGE = 0x0800,
        }

        /// <summary>
        /// Display name forms of IShellFolder.GetDisplayNameOf (SHGDN_*).
        /// </summary>
        [Flags]
        public enum SHGDN : uint
        {
            /// <summary>
            /// NORMAL is zero, so HasFlag(NORMAL) is always true.
            /// </summary>
            NORMAL = 0x0000,
            INFOLDER = 0x0001,
            FOREDITING = 0x1000,
            FORADDRESSBAR = 0x4000,
            FORPARSING = 0x8000,
        }

        /// <summary>
        /// The field order and sizes must match the native struct. With CharSet.Auto the strings
        /// are marshaled as Unicode on current Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// SizeConst counts characters, with the last one taken by the terminator: 260 allows
            /// 259 characters, and 80 allows 79. Longer names are truncated.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }
    }
}
