/*
 * View models for showing logs: LogItem pairs a name with a boolean result, and
 * LogsDetailsViewModel holds a caption, body text and log lines, and sets its owner window's title
 * to the caption when built.
 */
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Mvvm;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace ValmeTor.ViewModels
{
    internal class LogItem
    {
        public LogItem(string name, bool result)
        {
            Name = name;
            Result = result;
        }

        public string Name { get; }
        public bool Result { get; }
    }

    internal class LogsDetailsViewModel : BaseViewModel
    {
        private ObservableCollection<string> logs = new();

        public LogsDetailsViewModel(SimpleWindow owner, string caption, string content, IEnumerable<string> logs)
        {
            Caption = caption;
            Content = content;
            // Copies the given lines into a new collection, so later changes to the source
            // sequence are not seen here.
            this.logs = new ObservableCollection<string>(logs);
            Application.Current.Invoke(() => owner.Title = caption);
        }

        public string Content { get; set; }

        public string Caption { get; set; }

        public ObservableCollection<string> Logs { get => logs; set => logs = value; }
    }
}
