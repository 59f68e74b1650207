namespace CoreLib.Utils
{
    public static class ConvertExtension
    {
        /// <summary>
        /// <para>在int数值大于0的状态下返回可空类型数据</para>
        /// <para>值大于0，返回该值</para>
        /// <para>值等于0，返回null</para>
        /// <para>值小于0，返回null</para>
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static int? PositiveInt32ToNullable(this int n) => n <= 0 ? null : n;

        /// <summary>
        /// <para>在long数值大于0的状态下返回可空类型数据</para>
        /// <para>值大于0，返回该值</para>
        /// <para>值等于0，返回null</para>
        /// <para>值小于0，返回null</para>
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static long? PositiveInt64ToNullable(this long n) => n <= 0 ? null : n;

        /// <summary>
        /// <para>在int数值大于等于0的状态下返回可空类型数据</para>
        /// <para>值大于等于0，返回该值</para>
        /// <para>值小于0将会返回null</para>
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static int? NegativeInt32ToNullable(this int n) => n < 0 ? null : n;

        /// <summary>
        /// <para>在long数值大于等于0的状态下返回可空类型数据</para>
        /// <para>值大于等于0，返回该值</para>
        /// <para>值小于0将会返回null</para>
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static long? NegativeInt64ToNullable(this long n) => n < 0 ? null : n;
    }
}
