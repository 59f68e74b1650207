/*
 * Holds LogItem entries in an observable collection copied from the list given to the constructor,
 * so later edits to that list are not reflected.
 */
using CoreLib.Wpf.Mvvm;

using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ValmeTor.ViewModels
{
    internal class LogsViewModel : BaseViewModel
    {
        private ObservableCollection<LogItem> logs = new();

        public LogsViewModel(List<LogItem> logs) => this.logs = new ObservableCollection<LogItem>(logs);

        public ObservableCollection<LogItem> Logs { get => logs; set => logs = value; }
    }
}
