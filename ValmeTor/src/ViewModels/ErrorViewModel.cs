/*
 * Holds an error message for display as content, with a load step that completes immediately
 * without doing any work.
 */
using System.Threading.Tasks;

namespace ValmeTor.ViewModels
{
    internal class ErrorViewModel : BaseContentViewModel
    {
        private string errorInfo;

        public ErrorViewModel(string errorInfo)
        {
            this.errorInfo = errorInfo;   
        }

        public string ErrorInfo { get => errorInfo; set => SetProperty(ref errorInfo, value); }

        internal override Task Loaded()
        {
            return Task.CompletedTask;
        }
    }
}
