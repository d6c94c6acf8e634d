/*
 * Static wrappers that call ConvertService, so null and DBNull give 0 or an empty string just as
 * they do there.
 */
namespace Torvoza.Core
{
    /// <summary>
    /// 数据转换，与 ConvertService 相同
    /// </summary>
    public class DataConvert
    {
        public static int ToInt(object value)
        {
            return ConvertService.ConvertToInt(value);
        }

        public static string ToString(object value)
        {
            return ConvertService.ConvertToString(value);
        }
    }
}
