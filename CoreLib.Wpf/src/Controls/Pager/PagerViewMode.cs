using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using System.Windows.Input;

namespace CoreLib.Wpf.Controls.Pager
{
    /// <summary>
    /// Arguments of a page request: the 1-based page and its size.
    /// </summary>
    public class LoadPageEventArgs : EventArgs
    {
        public LoadPageEventArgs(int pageIndex, int pageSize)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
        }

        public int PageIndex { get; }

        public int PageSize { get; }

        public bool Handled { get; set; }
    }

    /// <summary>
    /// View model of a pager: a 1-based current page over TotalCount items, PageSize per page,
    /// and at most the given number of page buttons around the current page. Moving to a page
    /// runs LoadPageCommand with a LoadPageEventArgs.
    /// </summary>
    public class PagerViewMode : BaseViewModel
    {
        private readonly int buttonCount;
        private int pageSize = 10;
        private int totalCount;
        private int currentPageIndex = 1;

        public PagerViewMode(int buttonCount)
        {
            this.buttonCount = Math.Max(1, buttonCount);
            GoToPageCommand = new AnotherCommandImplementation(
                p => GoToPage(Convert.ToInt32(p)),
                p => p is not null && Convert.ToInt32(p) is var i && i >= 1 && i <= PageCount && i != CurrentPageIndex);
        }

        public int PageSize
        {
            get => pageSize;
            set { if (SetProperty(ref pageSize, Math.Max(1, value))) RaisePagesChanged(); }
        }

        public int TotalCount
        {
            get => totalCount;
            set { if (SetProperty(ref totalCount, Math.Max(0, value))) RaisePagesChanged(); }
        }

        public int CurrentPageIndex
        {
            get => currentPageIndex;
            private set { if (SetProperty(ref currentPageIndex, value)) RaisePagesChanged(); }
        }

        public int PageCount => Math.Max(1, (TotalCount + PageSize - 1) / PageSize);

        /// <summary>
        /// The page numbers to show as buttons, centred on the current page.
        /// </summary>
        public IReadOnlyList<int> Pages
        {
            get
            {
                var first = Math.Max(1, Math.Min(CurrentPageIndex - buttonCount / 2, PageCount - buttonCount + 1));
                return Enumerable.Range(first, Math.Min(buttonCount, PageCount - first + 1)).ToList();
            }
        }

        /// <summary>
        /// Moves to the page given as parameter (an int or its text).
        /// </summary>
        public ICommand GoToPageCommand { get; }

        /// <summary>
        /// Bound by the view to the owner's page loader; receives a LoadPageEventArgs.
        /// </summary>
        public ICommand? LoadPageCommand { get; set; }

        /// <summary>
        /// Back to the first page, without loading.
        /// </summary>
        public void Reset()
        {
            CurrentPageIndex = 1;
        }

        private void GoToPage(int page)
        {
            CurrentPageIndex = Math.Clamp(page, 1, PageCount);
            var args = new LoadPageEventArgs(CurrentPageIndex, PageSize);
            if (LoadPageCommand?.CanExecute(args) == true)
            {
                LoadPageCommand.Execute(args);
            }
        }

        private void RaisePagesChanged()
        {
            RaisePropertyChanged(nameof(PageCount));
            RaisePropertyChanged(nameof(Pages));
        }
    }
}
