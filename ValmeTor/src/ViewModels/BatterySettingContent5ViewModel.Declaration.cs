using ValmeTor.Abstractions;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 电量管理
    /// </summary>
    internal partial class BatterySettingContent5ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
    }
}
