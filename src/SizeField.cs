using System.Text;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 尺码字段 S1..Sn 的 SQL 片段
    /// </summary>
    public class SizeField
    {
        /// <summary>
        /// 每个尺码的合计字段，如 "SUM(ISNULL(A.S1,0)) AS S1,SUM(ISNULL(A.S2,0)) AS S2"
        /// </summary>
        /// <param name="aliasPrefix">别名前缀，空为 S1..Sn</param>
        public static string GetSizeSinglSumField(int sizeCount, string prefix, string aliasPrefix)
        {
            return Join(sizeCount, "SUM(ISNULL({0}S{1},0)) AS {2}S{1}", ",", prefix, aliasPrefix);
        }

        /// <summary>
        /// 所有尺码之和的合计，如 "SUM(0+ISNULL(A.S1,0)+ISNULL(A.S2,0))"
        /// </summary>
        public static string GetSizeSumField(int sizeCount, string prefix)
        {
            return "SUM(" + GetSizeAddField(sizeCount, prefix) + ")";
        }

        /// <summary>
        /// 一行内所有尺码之和，如 "0+ISNULL(A.S1,0)+ISNULL(A.S2,0)"
        /// </summary>
        public static string GetSizeAddField(int sizeCount, string prefix)
        {
            // Starting at "0" keeps the text valid when there is no size, and ISNULL keeps one
            // missing size from making the whole total NULL.
            return "0" + Join(sizeCount, "+ISNULL({0}S{1},0)", string.Empty, prefix, string.Empty);
        }

        /// <summary>
        /// 尺码字段列表，如 "A.S1,A.S2"
        /// </summary>
        public static string GetSizeFieldForInsert(int sizeCount, string prefix)
        {
            return Join(sizeCount, "{0}S{1}", ",", prefix, string.Empty);
        }

        /// <summary>
        /// 按格式写出 1..sizeCount 的尺码，以 separator 分隔：{0} 为前缀，{1} 为尺码序号，{2} 为别名前缀
        /// </summary>
        internal static string Join(int sizeCount, string format, string separator, string prefix, string aliasPrefix)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= sizeCount; i++)
            {
                if (i > 1) sb.Append(separator);
                sb.AppendFormat(format, prefix, i, aliasPrefix);
            }
            return sb.ToString();
        }
    }
}
