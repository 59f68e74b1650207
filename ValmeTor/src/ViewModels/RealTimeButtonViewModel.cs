/*
 * Models on-screen action buttons grouped under bilingual titles. ActionKeyMapperGroup holds a
 * titled, observable collection of ActionKeyMapper entries. Each mapper forwards its command to a
 * supplied async delegate, passing its group, title and name so that a single delegate can serve
 * many buttons.
 */
using CoreLib;
using CoreLib.Wpf;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
    internal class ActionKeyMapperGroup
    {
        private readonly string title_Zhcn;
        private readonly string title_En;

        public ActionKeyMapperGroup(string title_zhcn, string title_en, IEnumerable<ActionKeyMapper> actionKeyMappers)
        {
            this.title_Zhcn = title_zhcn;
            this.title_En = title_en;
            // The supplied sequence is copied into a new observable collection at construction.
            ActionKeyMappers = new ObservableCollection<ActionKeyMapper>(actionKeyMappers);
        }

        public string Title => Application.Current.GetCurrentLang() == "zh-Hans" ? title_Zhcn : title_En;
        /// <summary>
        /// Returns the Chinese title regardless of the current language.
        /// </summary>
        public string Title_ZH => title_Zhcn;
        public ObservableCollection<ActionKeyMapper> ActionKeyMappers { get; }
    }

    internal class ActionKeyMapper : BaseViewModel
    {
        private readonly string groupName;
        private readonly string actionTitle;
        private readonly string actionName;
        private Func<object, Task> action;
        private bool isPressed;
        private string actionBitMap;

        public ActionKeyMapper(string groupName, string actionTitle, string actionName, string actionBitMap, Func<object, Task> action)
        {
            this.groupName = groupName;
            this.actionTitle = actionTitle;
            this.actionName = actionName;
            this.actionBitMap = actionBitMap;
            this.action = action;
        }

        public string GroupName => groupName;
        public string ActionTitle => actionTitle;
        public string ActionName => actionName;
        public string DisplayName { get; set; }
        public bool IsPressed { get => isPressed; set => SetProperty(ref isPressed, value); }
        public bool ShowActionBitMap { get; init; }
        public string ActionBitMap { get => actionBitMap; set => SetProperty(ref actionBitMap, value); }
        public string? ActionRemark { get; init; }

        /// <summary>
        /// A new command instance is built on each read.
        /// </summary>
        public ICommand ActionCommand => new AsyncAnotherCommandImplementation(OnAction);

        private Task OnAction(object obj)
        {
            // The delegate receives a boxed value tuple of (groupName, actionTitle, actionName),
            // so handlers must unpack it from object.
            return action.Invoke((groupName, actionTitle, actionName));
        }
    }
}
