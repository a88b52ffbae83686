/*
 * Attribute for assemblies, modules and types, not inherited; its uses are kept only where the
 * EMBEDDED symbol is defined at compile time.
 */
using System;
using System.Diagnostics;

namespace Microsoft.CodeAnalysis
{
    [Conditional("EMBEDDED")]
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Module | AttributeTargets.Struct, Inherited = false)]
    sealed class EmbeddedAttribute : Attribute
    {
    }
}
