/*
 * Attribute for fields or properties that lists expected argument types in order; VerifyParams
 * checks an argument array against that list by position and reports a single pass or fail.
 */
#nullable disable

using GLibV2.Utils;

namespace GLibV2.Protocals;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class ParamsVerifyAttribute : Attribute
{
    public IEnumerable<Type> SortedParamNameArray;

    public ParamsVerifyAttribute(params Type[] sortedParamNameArray)
    {
        SortedParamNameArray = sortedParamNameArray;
    }

    /// <summary>
    /// 验证指定参数组
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    public bool VerifyParams(params object[] args)
    {
        bool result = true;
        // Fewer arguments than listed types fails at once; extra arguments past the list are never
        // checked.
        if (args.Length < SortedParamNameArray.Count())
        {
            return false;
        }

        SortedParamNameArray.DoWithIndex((x, index) =>
        {
            var ar = args?[index];

            // Nullable<T> entries accept any argument, null included, with no type check.
            if (x.IsGenericType && x.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
            }
            else if (ar == null)
            {
                // Null fails only for non-nullable value types; a reference-type entry accepts
                // null.
                if (x.IsValueType)
                {
                    result = false;
                }
            }
            else if (ar.GetType() != x) //类型不正确
            {
                result = false;
            }
        });
        return result;
    }
}
