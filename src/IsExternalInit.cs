namespace System.Runtime.CompilerServices
{
    /// <summary>Lets records compile on net48, whose framework lacks this type.</summary>
    internal static class IsExternalInit { }
}
