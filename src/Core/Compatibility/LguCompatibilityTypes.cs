/*
 * Enums naming the LGU contract objects handled and the kinds of member looked up.
 */
namespace TelviVia.Core.Compatibility
{
    internal enum LguContractObject
    {
        Laptop,
        Nest,
        Scavenger,
        Pentagram,
        Device
    }

    internal enum LguMemberKind
    {
        Type,
        Field,
        Property,
        Method
    }
}
