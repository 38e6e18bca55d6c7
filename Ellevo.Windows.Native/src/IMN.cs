/*
 * Holds the input method editor notification codes 1 through 14 as nint, so they compare directly
 * with a message's wParam.
 */
namespace Ellevo.Windows.Native;

public static class IMN {
    /// <summary>
    /// These are static readonly rather than const, so they cannot serve as switch case labels;
    /// compare them with == instead.
    /// </summary>
    public static readonly nint CLOSESTATUSWINDOW = 0x0001;
    public static readonly nint OPENSTATUSWINDOW = 0x0002;
    public static readonly nint CHANGECANDIDATE = 0x0003;
    public static readonly nint CLOSECANDIDATE = 0x0004;
    public static readonly nint OPENCANDIDATE = 0x0005;
    public static readonly nint SETCONVERSIONMODE = 0x0006;
    public static readonly nint SETSENTENCEMODE = 0x0007;
    public static readonly nint SETOPENSTATUS = 0x0008;
    public static readonly nint SETCANDIDATEPOS = 0x0009;
    public static readonly nint SETCOMPOSITIONFONT = 0x000A;
    public static readonly nint SETCOMPOSITIONWINDOW = 0x000B;
    public static readonly nint SETSTATUSWINDOWPOS = 0x000C;
    public static readonly nint GUIDELINE = 0x000D;
    public static readonly nint PRIVATE = 0x000E;
}
