/*
 * Opens log windows over an owner window. Each method asks OpenNewWindowDialog for a view and
 * view-model pair, hands the data to the view model as Autofac named parameters, and discards both
 * the return value and the out value.
 */
using Autofac;
using Autofac.Core;
using CoreLib.Wpf;
using System.Windows;

using ValmeTor.ViewModels;
using ValmeTor.Views.Controls;

namespace ValmeTor.Internals;

internal static class ApplicationExtensions
{
    /// <summary>打开一个发送日志窗口.</summary>
    public static void ShowSendLogs(this Application app, Window owner, string message, List<LogItem> logs, string caption = "")
    {
        // The NamedParameter name must match the view model's constructor parameter name, here
        // logs, or Autofac will not bind the list to it.
        _ = app.OpenNewWindowDialog<LogsView, LogsViewModel>(out _, owner: owner, parameters: new Parameter[]
        {
            new NamedParameter("logs", logs)
        });
    }

    /// <summary>打开一个读取日志窗口.</summary>
    public static void ShowReadLogs(this Application app, Window owner, string message, List<LogItem> logs, string caption = "")
    {
        // Same as ShowSendLogs, except the view is Logs2View; the view model and its logs
        // parameter are the same.
        _ = app.OpenNewWindowDialog<Logs2View, LogsViewModel>(out _, owner: owner, parameters: new Parameter[]
        {
            new NamedParameter("logs", logs)
        });
    }

    /// <summary>打开一个通用数据展示窗口.</summary>
    public static void ShowDetailsLogs(this Application app, Window owner, string content, IEnumerable<string> logs, string caption = "")
    {
        _ = app.OpenNewWindowDialog<LogsDetailsView, LogsDetailsViewModel>(out _, owner: owner, parameters: new Parameter[]
        {
            new NamedParameter("caption", caption),
            new NamedParameter("content", content),
            new NamedParameter("logs", logs)
        });

    }
}
