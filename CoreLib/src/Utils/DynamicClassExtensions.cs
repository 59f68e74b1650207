/*
 * Checks whether a dynamic object exposes a named member, using the key set for ExpandoObject and
 * public reflection for other objects.
 */
using System.Dynamic;

namespace CoreLib.Utils;

public static class DynamicClassExtensions
{
    /// <summary>
    /// 动态类中是否存在某个属性
    /// </summary>
    public static bool IsPropertyExist(dynamic data, string propertyname)
    {
        if (data == null) return false;
        if (data is ExpandoObject)
            return ((IDictionary<string, object>) data).ContainsKey(propertyname);
        return data.GetType().GetProperty(propertyname) != null;
    }
}
