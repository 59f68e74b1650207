/*
 * Contract for objects that update themselves when the language setting changes.
 */
using CoreLib.Events;

namespace CoreLib.Abstractions
{
    public interface IChangeLang
    {
        void ChangeLang(SettingChangedEventArgs e);
    }
}
