/*
 * Declares, as internal types, the attributes the C# compiler emits for nullable annotations and
 * ref-safety rules, so they resolve inside this assembly. CA1019 is silenced because the
 * constructor arguments are exposed as public readonly fields instead of properties.
 */
#pragma warning disable CA1019

#nullable enable

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field |
        AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag applies one nullability state to the whole annotated type.
        /// </summary>
        public NullableAttribute(byte flag)
        {
            this.NullableFlags = new[] { flag };
        }

        /// <summary>
        /// Holds one flag for each type in the annotated signature, taken in order.
        /// </summary>
        public NullableAttribute(byte[] flags)
        {
            this.NullableFlags = flags;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
        AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            this.Flag = flag;
        }
    }

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Holds the ref-safety rules version recorded for the module.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Marks types the compiler embeds into this assembly.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
