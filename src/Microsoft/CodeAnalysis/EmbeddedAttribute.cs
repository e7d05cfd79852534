/*
 * Declares an empty sealed attribute in Microsoft.CodeAnalysis that can be applied to classes,
 * structs, enums, constructors, methods, properties, fields, events, interfaces and delegates, and
 * that is excluded from code coverage.
 */
namespace Microsoft.CodeAnalysis
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
