using System.Reflection;

/// <summary>
/// This is a static class that holds the version information for the project.
/// </summary>
static class ProjectVersion
{
	/// <summary>
	/// Constants are baked into referencing code at compile time; keep all three in step.
	/// </summary>
	public const string FullVersion = "2.6.0";
	public const string AssemblyVersion = "2.6";
	public const string AssemblyFileVersion = "2.6.0";
}
