/*
 * Holds one settings group as a view paired with its view model, two display names and a bitmap
 * string, along with a selection flag.
 */
using ValmeTor.Abstractions;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Controls;

namespace ValmeTor.ViewModels
{
    class SettingContentOneGroup : BaseViewModel
    {
        bool isSelected;
        /// <summary>
        /// GroupBitmap is not set here, so it stays null until it is assigned afterwards.
        /// </summary>
        public SettingContentOneGroup(SimpleUserControl view, ISettingContentViewModel viewModel, string nameZHCN, string nameEN)
        {
            View = view;
            ViewModel = viewModel;
            NameZHCN = nameZHCN;
            NameEN = nameEN;
        }
        public string NameZHCN { get; set; }
        public string NameEN { get; set; }
        public string GroupBitmap { get; set; }
        public SimpleUserControl View { get; }
        public ISettingContentViewModel ViewModel { get; }
        public bool IsSelected 
        {
            get => isSelected;
            set
            {
                // Only this setter goes through the base class's SetProperty; the name and bitmap
                // properties are plain auto-properties.
                SetProperty(ref isSelected, value);
            }
        }
    }
}
