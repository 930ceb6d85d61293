/*
 * Stand-in for Jotunn, the modding library the plug-in declares as a dependency, which can't be
 * had here: its GUID and the network compatibility attribute. There is no network here, so the
 * attribute is only declared.
 */
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforcement, VersionStrictness strictness)
        {
        }
    }
}
