namespace CoreLib.Exceptions
{
    /// <summary>
    /// 驗證例外。
    /// </summary>
    [Serializable]
    public class VerifyException : Exception
    {
        /// <summary>
        /// 初始化<see cref="VerifyException"/>類別的新執行個體。
        /// </summary>
        public VerifyException() : base()
        {
        }

        /// <summary>
        /// 初始化<see cref="VerifyException"/>類別的新執行個體。
        /// </summary>
        /// <param name="message">例外訊息</param>
        public VerifyException(string message) : base(message)
        {
        }

        /// <summary>
        /// 初始化<see cref="VerifyException"/>類別的新執行個體。
        /// </summary>
        /// <param name="name">例外名稱</param>
        /// <param name="message">例外訊息</param>
        public VerifyException(string name, string message) : base(message)
        {
            // Name is set only by this constructor; the other constructors leave it null.
            Name = name;
        }

        /// <summary>
        /// 名稱。
        /// </summary>
        public string Name { get; }
    }
}
