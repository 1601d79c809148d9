using System;

namespace System.Runtime.CompilerServices
{
    //
    // Summary:
    //     Indicates the language version with which the source code was compiled.
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Holds the value passed to the constructor; the attribute applies only to a module, once.
        /// </summary>
        public readonly int Version;

        //
        // Summary:
        //     Initializes a new instance of the System.Runtime.CompilerServices.RefSafetyRulesAttribute
        //     class.
        //
        // Parameters:
        //   version:
        //     The language version.
        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
