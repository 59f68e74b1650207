/*
 * One row in the product delete list, holding a product's id and name; DeleteCommand passes its
 * command parameter to the callback that the owning list supplied.
 */
using System.Windows.Input;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;

namespace ValmeTor.ViewModels;

internal class ProductDeleteItemViewModel : BaseViewModel
{
    private string name;

    private readonly Func<object, Task> onDelete;

    public ProductDeleteItemViewModel(Func<object, Task> onDelete)
    {
        this.onDelete = onDelete;
    }

    internal Guid Id { get; set; }

    public string Name
    {
        get { return name; }
        set { SetProperty(ref name, value); }
    }

    public ICommand DeleteCommand => new AsyncAnotherCommandImplementation(onDelete);
}
