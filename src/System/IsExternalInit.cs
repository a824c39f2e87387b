namespace System.Runtime.CompilerServices;

/// <summary>Lets .NET Framework compile records and <c>init</c> accessors.</summary>
internal static class IsExternalInit { }
