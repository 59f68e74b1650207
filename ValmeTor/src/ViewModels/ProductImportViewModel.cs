/*
 * Imports one or more product files whose paths are joined by '|' in FilePath. A check callback
 * rejects an empty FilePath, and any path that does not exist, with a VerifyException carrying a
 * localized message. The import passes each path to the station manager in order. After success it
 * shows a message and closes the dialog with DialogResult true.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels;

internal class ProductImportViewModel : BaseViewModel
{
    private readonly SimpleWindow owner;
    private readonly ILogger<ProductImportViewModel> logger;
    private readonly IStationManager stationManager;

    /// <summary>
    /// One path, or several separated by '|'; for example, "x|y" gives the two paths "x" and "y".
    /// </summary>
    private string filePath;

    public ProductImportViewModel(SimpleWindow owner,
        ILogger<ProductImportViewModel> logger,
        IStationManager stationManager)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
    }

    public string FilePath
    {
        get { return filePath; }
        set { SetProperty(ref filePath, value); }
    }

    public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);

    public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(Confirm);

    private void Cancel(object obj)
    {
        owner.DialogResult = false;
        owner.Close();
    }

    private async Task Confirm(object obj)
    {
        await Application.Current.ShowNotMainProgressDialogTask(async ph =>
        {
            var paths = filePath.Split('|');
            // Paths are imported one after another; an exception stops the loop, and the paths
            // before it have already been passed to AddProduct.
            foreach (var path in paths)
            {
                await stationManager.AddProduct(path);
            }
        }, owner,
        () =>
        {
            // A null or empty FilePath fails here with the not-selected message.
            ThrowHelper.CheckNullOrEmpty(filePath, Application.Current.FindResourceSafe<string>("Text_Product_Import_Select_File_Not_Selected"));
            var paths = filePath.Split('|');
            foreach (var path in paths)
            {
                // Every split path is checked, so one missing file among several fails the whole
                // check.
                if (!File.Exists(path))
                {
                    throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_Product_Import_Select_File_Not_Exists"));
                }
            }

            return Task.FromResult(true);
        }, null, ex =>
        {
            return ExceptionsHelper.GetFriendlyError(ex);
        }, (ex, err) =>
        {
            logger.LogError(ex, err);
        }, true, true, true, 100, false, null, () =>
        {
            Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success, "");

            Application.Current.Invoke(() =>
            {
                owner.DialogResult = true;
                owner.Close();
            }, System.Windows.Threading.DispatcherPriority.Normal);
        });
    }
}
