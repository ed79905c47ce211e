/// <summary>
/// Version strings kept as constants; AssemblyVersion drops the patch number.
/// </summary>
internal static class ProjectVersion
{
    public const string FullVersion = "2.6.0";
    public const string AssemblyVersion = "2.6";
    public const string AssemblyFileVersion = "2.6.0";
}
