/*
 * Declares a module-level attribute that can appear once per module and is not inherited; its
 * constructor stores its integer argument in Version.
 */
using System;

namespace System.Runtime.CompilerServices;

/// <summary>
/// Used by the compiler to determine ref safety validation rules.
/// </summary>
/// <see href="https://github.com/dotnet/roslyn/blob/252f542/docs/features/low-level-struct-improvements.md#safe-to-escape-parameters"/>
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed partial class RefSafetyRulesAttribute : Attribute
{
    public readonly int Version;

    public RefSafetyRulesAttribute(int version)
    {
        this.Version = version;
    }
}
