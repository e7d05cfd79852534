#pragma warning disable

namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Field | global::System.AttributeTargets.Property | global::System.AttributeTargets.Event | global::System.AttributeTargets.Parameter | global::System.AttributeTargets.ReturnValue | global::System.AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class NullableAttribute : global::System.Attribute
    {
        /// <summary>
        /// There is one flag per type position in the annotated signature. A one-element array
        /// applies a single flag to the whole type.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>Creates an instance of the <see cref="NullableAttribute" /> class with a <paramref name="a"/> argument and sets the <see cref="NullableFlags" /> byte.</summary>
        public NullableAttribute(global::System.Byte a)
        {
            NullableFlags = new byte[] { a };
        }

        public NullableAttribute(global::System.Byte[] a)
        {
            NullableFlags = a;
        }
    }
    [global::System.AttributeUsage(global::System.AttributeTargets.Method | global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Delegate | global::System.AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class NullableContextAttribute : global::System.Attribute
    {
        /// <summary>
        /// This is the default nullability for members in scope that carry no NullableAttribute of
        /// their own.
        /// </summary>
        public readonly byte Flag;

        /// <summary>Creates an instance of the <see cref="NullableContextAttribute" /> class with a <paramref name="a"/> argument and sets the <see cref="Flag" /> byte.</summary>
        public NullableContextAttribute(byte a)
        {
            Flag = a;
        }

    }
}
