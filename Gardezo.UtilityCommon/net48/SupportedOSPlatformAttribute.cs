// Build support for the net48 target: .NET Framework 4.8 has no SupportedOSPlatformAttribute,
// which the files mark their Windows-only members with. It only annotates; nothing reads it.
namespace System.Runtime.Versioning
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class SupportedOSPlatformAttribute : Attribute
    {
        public SupportedOSPlatformAttribute(string platformName)
        {
            PlatformName = platformName;
        }

        public string PlatformName { get; }
    }
}
