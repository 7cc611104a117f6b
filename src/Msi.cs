/*
 * Mirrors Windows Installer engine constants and the external UI callback signature as C# enums
 * and a delegate, so managed code can hand the engine its numeric codes and read the codes it
 * returns. Each member's number is the code itself, so renumbering a member changes behaviour, not
 * just a name. MsiInstallLogMode is computed from MsiInstallMessage, and several flag sets reuse
 * bits whose meaning depends on context.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    [Flags]
    internal enum MsiFeatureInstallState : int {
        Advertised          = 0x02,
        Absent              = 0x04,
        Local               = 0x08,
        Source              = 0x10,
        Default             = 0x20,
    }

    internal enum MsiInstallLevel : int {
        Default             = 0,
        Minimum             = 1,
        Maximum             = 0xFFFF,
    }

    internal enum MsiInstallMode : int {
        NoSourceResolution  = -3,
        NoDetection         = -2,
        Existing            = -1,
        Default             = 0,
    }

    internal enum MsiInstallType : int {
        Default             = 0,
        NetworkImage        = 1,
        SingleInstance      = 2,
    }

    /// <summary>
    /// All is 31, the OR of 1, 2, 4, 8 and 16, so it covers FavorLocal through DisallowAdvertise
    /// but not NoUnsupportedAdvertise (32).
    /// </summary>
    [Flags]
    internal enum MsiInstallFeatureAttribute : int {
        FavorLocal          = 1,
        FavorSource         = 2,
        FollowParent        = 4,
        FavorAdvertise      = 8,
        DisallowAdvertise   = 16,
        NoUnsupportedAdvertise = 32,
        All                 = 31,
    }

    internal enum MsiColInfoType : int {
        Names               = 0,
        Types               = 1,
    }

    /// <summary>
    /// Bits from 0x10000 up mean different things for different control kinds: 0x00010000 is
    /// Transparent, MultiLine, Progress95, RemovableVolume, Sorted or ImageHandle. Decode a
    /// value only against the names that apply to the control in hand, and
    /// expect ToString to print any one of the matching names.
    /// </summary>
    [Flags]
    internal enum MsiControlAttribute : int {
        Visible             = 0x00000001,
        Enabled             = 0x00000002,
        Sunken              = 0x00000004,
        Indirect            = 0x00000008,
        Integer             = 0x00000010,
        RTLRO               = 0x00000020,
        RightAligned        = 0x00000040,
        LeftScroll          = 0x00000080,
        BiDi                = (RTLRO | RightAligned | LeftScroll),
        Transparent         = 0x00010000,
        NoPrefix            = 0x00020000,
        NoWrap              = 0x00040000,
        FormatSize          = 0x00080000,
        UsersLanguage       = 0x00100000,
        MultiLine           = 0x00010000,
        PasswordInput       = 0x00200000,
        Progress95          = 0x00010000,
        RemovableVolume     = 0x00010000,
        FixedVolume         = 0x00020000,
        RemoteVolume        = 0x00040000,
        CDRomVolume         = 0x00080000,
        RAMDiskVolume       = 0x00100000,
        FloppyVolume        = 0x00200000,
        ShowRollbackCost    = 0x00400000,
        Sorted              = 0x00010000,
        ComboList           = 0x00020000,
        ImageHandle         = 0x00010000,
        PushLike            = 0x00020000,
        Bitmap              = 0x00040000,
        Icon                = 0x00080000,
        FixedSize           = 0x00100000,
        IconSize16          = 0x00200000,
        IconSize32          = 0x00400000,
        /// <summary>
        /// IconSize48 (0x00600000) is IconSize16 | IconSize32, so HasFlag(IconSize16) is also true
        /// for a 48-pixel value; mask with 0x00600000 and compare the result to each size instead.
        /// </summary>
        IconSize48          = 0x00600000,
        HasBorder           = 0x01000000,
    }

    internal enum MsiCostTree : int {
        SelfOnly            = 0,
        Children            = 1,
        Parents             = 2,
        Reserved            = 3,
    }

    /// <summary>
    /// A value combines one base kind (Dll 1 through Install 7), one source in the 0x30 bits
    /// (BinaryData 0, SourceFile, Directory, Property) and option bits above those. For example,
    /// Exe with Directory is 0x22, which prints as a number because the enum has no [Flags].
    /// </summary>
    internal enum MsiCustomActionType : int {
        Dll         = 0x00000001,
        Exe         = 0x00000002,
        TextData    = 0x00000003,
        JScript     = 0x00000005,
        VBScript    = 0x00000006,
        Install     = 0x00000007,
        BinaryData  = 0x00000000,
        SourceFile  = 0x00000010,
        Directory   = 0x00000020,
        Property    = 0x00000030,
        Continue    = 0x00000040,
        Async       = 0x00000080,
        FirstSequence = 0x00000100,
        OncePerProcess = 0x00000200,
        /// <summary>
        /// ClientRepeat is 0x300, the FirstSequence and OncePerProcess bits together, so a
        /// scheduling test must compare the masked pair rather than test single bits.
        /// </summary>
        ClientRepeat = 0x00000300,
        InScript    = 0x00000400,
        /// <summary>
        /// Rollback and Commit reuse the 0x100 and 0x200 bits of FirstSequence and OncePerProcess;
        /// which reading holds depends on whether InScript (0x400) is set, for example InScript |
        /// Rollback = 0x500.
        /// </summary>
        Rollback    = 0x00000100,
        Commit      = 0x00000200,
        NoImpersonate = 0x00000800,
        TSAware     = 0x00004000,
        Type64BitScript = 0x00001000,
        HideTarget  = 0x00002000,
    }

    internal enum MsiDbPersistMode : int {
        ReadOnly        = 0,
        Transact        = 1,
        Direct          = 2,
        Create          = 3,
        CreateDirect    = 4,
        PatchFile       = 8,
    }

    /// <summary>
    /// Each log flag is 1 shifted left by the top byte of its message type. For example, Error is
    /// 0x01000000, and &gt;&gt; 24 gives 1, so the flag is 2; FatalExit gives 1 &lt;&lt; 0 = 1 and
    /// ShowDialog gives 1 &lt;&lt; 14 = 0x4000. The long cast is needed because shift operators do
    /// not apply to enum values, and the int cast is needed because a shift count must be an int.
    /// </summary>
    [Flags]
    internal enum MsiInstallLogMode : uint {
        None            = 0,
        FatalExit       = (1 << (int)((long)MsiInstallMessage.FatalExit    >> 24)),
        Error           = (1 << (int)((long)MsiInstallMessage.Error        >> 24)),
        Warning         = (1 << (int)((long)MsiInstallMessage.Warning      >> 24)),
        User            = (1 << (int)((long)MsiInstallMessage.User         >> 24)),
        Info            = (1 << (int)((long)MsiInstallMessage.Info         >> 24)),
        ResolveSource   = (1 << (int)((long)MsiInstallMessage.ResolveSource >> 24)),
        OutOfDiskSpace  = (1 << (int)((long)MsiInstallMessage.OutOfDiskSpace >> 24)),
        ActionStart     = (1 << (int)((long)MsiInstallMessage.ActionStart  >> 24)),
        ActionData      = (1 << (int)((long)MsiInstallMessage.ActionData   >> 24)),
        CommonData      = (1 << (int)((long)MsiInstallMessage.CommonData   >> 24)),
        /// <summary>
        /// PropertyDump, Verbose and ExtraDebug reuse the Progress, Initialize and Terminate bits
        /// (0x400, 0x1000, 0x2000), so each pair is one value and no mask can tell its two names
        /// apart.
        /// </summary>
        PropertyDump    = (1 << (int)((long)MsiInstallMessage.Progress     >> 24)),
        Verbose         = (1 << (int)((long)MsiInstallMessage.Initialize   >> 24)),
        ExtraDebug      = (1 << (int)((long)MsiInstallMessage.Terminate    >> 24)),
        Progress        = (1 << (int)((long)MsiInstallMessage.Progress     >> 24)),
        Initialize      = (1 << (int)((long)MsiInstallMessage.Initialize   >> 24)),
        Terminate       = (1 << (int)((long)MsiInstallMessage.Terminate    >> 24)),
        ShowDialog      = (1 << (int)((long)MsiInstallMessage.ShowDialog   >> 24)),
        /// <summary>
        /// ExternalUI sums to 0x4F0F: 0xF from FatalExit through User, 0xF00 from ActionStart
        /// through CommonData, and 0x4000 from ShowDialog. It leaves out Info, ResolveSource,
        /// OutOfDiskSpace, Initialize and Terminate.
        /// </summary>
        ExternalUI      = FatalExit | Error | Warning | User | ActionStart | ActionData | 
                        Progress | CommonData | ShowDialog,
    }

    internal enum MsiInstallMessage : long {
        FatalExit       = 0x00000000,
        Error           = 0x01000000,
        Warning         = 0x02000000,
        User            = 0x03000000,
        Info            = 0x04000000,
        FilesInUse      = 0x05000000,
        ResolveSource   = 0x06000000,
        OutOfDiskSpace  = 0x07000000,
        ActionStart     = 0x08000000,
        ActionData      = 0x09000000,
        Progress        = 0x0A000000,
        CommonData      = 0x0B000000,
        Initialize      = 0x0C000000,
        Terminate       = 0x0D000000,
        ShowDialog      = 0x0E000000,
    }

    internal enum MsiLogAttribute : int {
        Append          = 1,
        FlushEachLine   = 2,
    }

    internal enum MsiAssemblyInfo : uint {
        NetAssembly     = 0x00000000,
        Win32Assembly   = 0x00000001,
    }

    internal enum MsiOpenPackageFlags : uint {
        None                = 0x00000000,
        IgnoreMachineState  = 0x00000001,
    }

    [Flags]
    internal enum MsiReinstallMode : uint {
        Repair              = 0x00000001,
        FileMissing         = 0x00000002,
        FileOlderVersion    = 0x00000004,
        FileEqualVersion    = 0x00000008,
        FileExact           = 0x00000010,
        FileVerify          = 0x00000020,
        FileReplace         = 0x00000040,
        MachineData         = 0x00000080,
        UserData            = 0x00000100,
        Shortcut            = 0x00000200,
        Package             = 0x00000400,
    }

    [Flags]
    internal enum MsiTransformError : int {
        None            = 0,
        AddExistingRow  = 1,
        DelMissingRow   = 2,
        AddExistingTable = 4,
        DelMissingTable = 8,
        UpdateMissingRow = 16,
        ChangeCodePage  = 32,
        ViewTransform   = (1 << 8),
    }

    internal enum MsiCondition : int
    {
        False   = 0,
        True    = 1,
        None    = 2,
        Error   = 3,
    }

    internal enum MsiAdvertismentOptions : uint
    {
        None                = 0x00000000,
        Instance            = 0x00000001,
    }

    internal enum MsiDbState : int {
        Error    = -1,
        Read     =  0,
        Write    =  1,
    }

    /// <summary>
    /// Signature of an external UI handler that the engine calls back with each message.
    /// messageType carries an MsiInstallMessage in its top byte, so messageType &amp; 0xFF000000
    /// recovers it, for example 0x0A000000 for Progress. A delegate handed to native code must stay
    /// referenced from managed code while it is registered, or the garbage collector may reclaim
    /// it.
    /// </summary>
    internal delegate int MsiInstallUIHandler(
        IntPtr context,
        uint messageType,
        [MarshalAs(UnmanagedType.LPTStr)] string message);

    /// <summary>
    /// Values 0 to 5 choose one UI level, and 0x20 through 0x100 are modifiers OR-ed onto that
    /// level, for example Basic | ProgressOnly = 0x43; without [Flags], such results print as
    /// numbers.
    /// </summary>
    internal enum MsiInstallUILevel : uint {
        NoChange    = 0,
        Default     = 1,
        None        = 2,
        Basic       = 3,
        Reduced     = 4,
        Full        = 5,
        EndDialog   = 0x0080,
        ProgressOnly = 0x0040,
        HideCancel  = 0x0020,
        SourceResOnly = 0x0100,
    }   
}
