/*
 * Declares the assembly-level attribute naming assemblies whose non-public members may be
 * accessed.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
  public IgnoresAccessChecksToAttribute(string assemblyName)
  {
  }
}
