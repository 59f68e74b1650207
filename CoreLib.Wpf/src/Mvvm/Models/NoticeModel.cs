namespace CoreLib.Wpf.Mvvm.Models
{
    /// <summary>
    /// A progress notice: a code, a message and the exception behind it.
    /// </summary>
    public record NoticeModel(int Code, string Message, Exception? Exception);
}
