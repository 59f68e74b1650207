/*
 * Returns the text of a type's Description attribute, including inherited ones, or null when there
 * is none.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace CoreLib.Utils
{
    public static class ComponentModelUtils
    {
        public static string GetDescription<T>() => GetDescription(typeof(T));

        public static string GetDescription(this Type type)
        {
            return (type.GetCustomAttributes(typeof(DescriptionAttribute), true).FirstOrDefault() as DescriptionAttribute)?.Description;
        }
    }
}
