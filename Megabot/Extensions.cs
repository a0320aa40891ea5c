/*
 * Tells whether a type derives from another; a type does not count as deriving from itself.
 */
using System;

namespace Megabot.Extensions
{
    public static class TypeEx
    {
        public static bool IsTypeBaseType(this Type type, Type baseType)
        {
            return type.IsSubclassOf(baseType);
        }
    }
}
