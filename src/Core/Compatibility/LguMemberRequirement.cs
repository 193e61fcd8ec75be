/*
 * Holds one immutable description of a member expected from LGU: its declaring type, name, kind,
 * static flag, accessibility, parameter count, whether it is required, and what it is used for.
 */
using System;

namespace TelviVia.Core.Compatibility
{
    internal sealed class LguMemberRequirement
    {
        internal LguMemberRequirement(string declaringType, string member, LguMemberKind kind, bool isStatic, string accessibility, int parameterCount, bool required, string usedFor)
        {
            DeclaringType = declaringType;
            Member = member;
            Kind = kind;
            IsStatic = isStatic;
            Accessibility = accessibility;
            ParameterCount = parameterCount;
            Required = required;
            UsedFor = usedFor;
        }

        internal string DeclaringType { get; }
        internal string Member { get; }
        internal LguMemberKind Kind { get; }
        internal bool IsStatic { get; }
        internal string Accessibility { get; }
        internal int ParameterCount { get; }
        internal bool Required { get; }
        internal string UsedFor { get; }
        /// <summary>
        /// A Type-kind entry leaves out the member name and gives just the declaring type; every
        /// other kind gives "Type.Member".
        /// </summary>
        internal string Describe() => Kind == LguMemberKind.Type ? DeclaringType : DeclaringType + "." + Member;
    }
}
