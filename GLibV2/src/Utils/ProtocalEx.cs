/*
 * Two helpers: IsDisable looks up, by reflection, a protocol property named after a method, and
 * DoWithIndex passes each item with its zero-based position.
 */
using GLibV2.Protocals;

namespace GLibV2.Utils;

public static class ProtocalEx
{
    /// <summary>
    /// 协议是否不支持该方法: 方法名去掉 Async 即协议成员名, 成员为 null 即不支持
    /// </summary>
    public static bool IsDisable(IProt prot, string methodName)
    {
        var name = methodName.EndsWith("Async") ? methodName[..^"Async".Length] : methodName;
        // For example, "GetPowerAsync" checks the property GetPower; a property missing from the
        // type also counts as disabled, like one whose value is null.
        return prot.GetType().GetProperty(name)?.GetValue(prot) is null;
    }

    /// <summary>
    /// 带序号遍历
    /// </summary>
    public static void DoWithIndex<T>(this IEnumerable<T> source, Action<T, int> action)
    {
        var index = 0;
        foreach (var item in source)
        {
            action(item, index++);
        }
    }
}
