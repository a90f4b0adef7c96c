/// <summary>
/// Holds the build version string as a compile-time constant.
/// </summary>
internal static class svnrev
{
    internal const string ver = "6.5.33187.20261115";
}
