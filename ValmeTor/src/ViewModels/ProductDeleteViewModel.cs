/*
 * Shows the products held by the station manager and deletes them one at a time after the user
 * confirms. Loaded and each delete both fetch the full product list and replace Products with a
 * new collection of row view models. Each row gets OnDelete as its delete callback. Every station
 * call runs inside a progress dialog, which turns exceptions into friendly messages and logs them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels;

internal class ProductDeleteViewModel : BaseViewModel
{
    private readonly SimpleWindow owner;
    private readonly ILogger logger;
    private readonly IStationManager stationManager;

    /// <summary>
    /// Starts empty so the view has a collection to bind to before Loaded fills it; later updates
    /// replace the whole collection instead of editing it.
    /// </summary>
    private ObservableCollection<ProductDeleteItemViewModel> products = new ObservableCollection<ProductDeleteItemViewModel>();

    public ProductDeleteViewModel(SimpleWindow owner, 
        ILogger<ProductDeleteViewModel> logger,
        IStationManager stationManager)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
    }

    public ObservableCollection<ProductDeleteItemViewModel> Products
    {
        get { return products; }
        set { SetProperty(ref products, value); }
    }

    public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(Loaded);

    private async Task Loaded(object obj)
    {
        await Application.Current.ShowNotMainProgressDialogTask(async ph =>
        {
            var products = await stationManager.GetProducts();

            Products = new ObservableCollection<ProductDeleteItemViewModel>(products.Select(i => new ProductDeleteItemViewModel(OnDelete)
            {
                Id = i.Id,
                Name = i.Name
            }));
        }, owner, null, null, ex =>
        {
            return ExceptionsHelper.GetFriendlyError(ex);
        }, (ex, err) =>
        {
            logger.LogError(ex, err);
        });
    }

    /// <summary>
    /// obj must be a ProductDeleteItemViewModel, because the cast below reads its Id; any answer
    /// other than OK in the confirm box does nothing.
    /// </summary>
    private async Task OnDelete(object obj)
    {
        if (Application.Current.ShowWindowsConfirm(owner, 
            Application.Current.FindResourceSafe<string>("Text_Product_Delete_Confirm")) == MessageBoxResult.OK)
        {
            await Application.Current.ShowNotMainProgressDialogTask(async ph =>
            {
                await stationManager.DeleteProduct(((ProductDeleteItemViewModel)obj).Id);

                // Reloading after the delete rebuilds every row, so the removed product drops out
                // of the list.
                var products = await stationManager.GetProducts();

                Products = new ObservableCollection<ProductDeleteItemViewModel>(products.Select(i => new ProductDeleteItemViewModel(OnDelete)
                {
                    Id = i.Id,
                    Name = i.Name
                }));
            }, owner, null, null, ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, (ex, err) =>
            {
                logger.LogError(ex, err);
            }, true, true, true, 100, false, null, () =>
            {
                // Only the delete path shows a success message; loading the list shows none.
                Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success, "");
            });
        }
    }
}
