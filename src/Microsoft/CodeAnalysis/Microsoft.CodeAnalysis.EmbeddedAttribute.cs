using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that the specified declaration should be hidden from the user.
    /// </summary>
    internal sealed partial class EmbeddedAttribute : Attribute
    { }
}
