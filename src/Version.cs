/*
 * Holds the build version as a compile-time string constant.
 */
namespace K9_Patrol;

internal static class BuildVersion
{
    internal const string Value = "1.1.1";
}
