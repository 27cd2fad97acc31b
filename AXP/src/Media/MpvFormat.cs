namespace EVRARO;

/// <summary>Observe 에 건네는 mpv_format 값 - Mpv 의 것과 같은 수.</summary>
public static class MpvFormat
{
    /// <summary>
    /// Aliases of the Mpv constants, so both always carry the same numbers.
    /// </summary>
    public const int String = Mpv.FormatString, Flag = Mpv.FormatFlag, Double = Mpv.FormatDouble;
}
