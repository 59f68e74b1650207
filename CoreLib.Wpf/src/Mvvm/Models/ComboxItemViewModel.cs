namespace CoreLib.Wpf.Mvvm.Models
{
    /// <summary>
    /// An item of a combo box: an id with a Chinese and an English caption; Caption is the one of
    /// the current language.
    /// </summary>
    public class ComboxItemViewModel<T> : BaseViewModel
    {
        private string captionZHCN;
        private string captionEn;
        private object? tag;

        public ComboxItemViewModel(T id, string caption) : this(id, caption, caption)
        {
        }

        public ComboxItemViewModel(T id, string captionZHCN, string captionEn)
        {
            Id = id;
            this.captionZHCN = captionZHCN;
            this.captionEn = captionEn;
        }

        public T Id { get; }

        public string Caption => LangState.Current == "zh-Hans" ? CaptionZHCN : CaptionEn;

        public string CaptionZHCN
        {
            get => captionZHCN;
            set { SetProperty(ref captionZHCN, value); RaisePropertyChanged(nameof(Caption)); }
        }

        public string CaptionEn
        {
            get => captionEn;
            set { SetProperty(ref captionEn, value); RaisePropertyChanged(nameof(Caption)); }
        }

        public object? Tag { get => tag; set => SetProperty(ref tag, value); }
    }
}
