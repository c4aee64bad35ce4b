/*
 * Assembly-level attribute that stores the patch level string passed to its constructor and
 * exposes it read-only through PatchLevel.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Patch level of the assembly.
/// </summary>
[ComVisible(true)]
[AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
public sealed class AssemblyPatchLevelAttribute : Attribute
{
    public AssemblyPatchLevelAttribute(string patchLevel)
    {
        PatchLevel = patchLevel;
    }

    public string PatchLevel
    {
        get;
    }
}
