using System.Runtime.CompilerServices;

[assembly: AssemblyPatchLevel("2607.6068.11593")]
