
namespace System
{
    /// <summary>
    /// 参数检查
    /// </summary>
    public static class Check
    {
        public static T NotNull<T>(T value, string parameterName)
        {
            // Never true for a non-nullable struct, so such values always pass through.
            if (value is null)
            {
                throw new ArgumentNullException(parameterName);
            }
            // Returns the value so that a check and an assignment fit in one statement.
            return value;
        }
    }
}

namespace System.Text.Json
{
    public static class JsonExtensions
    {
        public static string ToJson(this object obj, JsonSerializerOptions options = null) => JsonSerializer.Serialize(obj, options);
    }
}

namespace System.Linq
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// A null array counts as empty.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this T[] array) => array == null || array.Length == 0;
    }
}
