namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Declared here because the compiler refers to this attribute by name and the target framework
    /// does not define it.
    /// </summary>
    internal sealed partial class EmbeddedAttribute : System.Attribute
    {
    }
}
