namespace CoreLib.Events
{
    /// <summary>
    /// 設置改變事件回傳物件。
    /// </summary>
    public class SettingChangedEventArgs
    {
        /// <summary>
        /// 初始化<see cref="SettingChangedEventArgs"/>類別的新執行個體。
        /// </summary>
        public SettingChangedEventArgs()
        {

        }
    }
}
