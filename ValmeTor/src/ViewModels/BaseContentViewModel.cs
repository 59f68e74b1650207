/*
 * Base for content view models that must load asynchronously through Loaded.
 */
using CoreLib.Wpf.Mvvm;
using System.Threading.Tasks;

namespace ValmeTor.ViewModels
{
    internal abstract class BaseContentViewModel : BaseViewModel
    {
        internal abstract Task Loaded();
    }
}
