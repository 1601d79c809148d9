namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Defined locally so the compiler can mark the module with its ref safety rules on this
    /// framework.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : System.Attribute
    {
    }
}
