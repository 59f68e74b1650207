/*
 * Backs a dialog for choosing a new data folder. On load, FilePath is filled from the current data
 * directory, and Cancel closes the owner window with a false DialogResult. Confirm rejects a path
 * equal to the current one, or an existing folder that holds any file or subfolder. Otherwise it
 * sets the CHANGE_STORAGE switch, stores the path as NewStoragePath, shows a note and shuts the
 * application down.
 */
using CoreLib;
using CoreLib.Configurations;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
	internal class DataSettingViewModel : BaseViewModel
	{
		private readonly SimpleWindow owner;
		private readonly ILogger logger;
		private readonly ConfigHelper configHelper;

		public DataSettingViewModel(SimpleWindow owner, ILogger<DataSettingViewModel> logger, ConfigHelper configHelper)
		{
			this.owner = owner;
			this.logger = logger;
			this.configHelper = configHelper;
		}

		private string filePath;
		public string FilePath
		{
			get { return filePath; }
			set {
				this.SetProperty(ref filePath, value);
			}
		}

		public ICommand LoadedCommand
		{
			get
			{
				// Each read of a command property builds a new command object, and every action
				// ignores its parameter.
				return new AnotherCommandImplementation(
					(obj) =>
					{
						FilePath = _GlobalObject.GetDataBaseDir();
					});
			}
		}

		public ICommand CancelCommand
		{
			get
			{
				return new AnotherCommandImplementation(
					(obj) =>
					{
						owner.DialogResult = false;
						owner.Close();
					});
			}
		}

		public ICommand ConfirmCommand
		{
			get
			{
				return new AnotherCommandImplementation(
					(obj) =>
					{
						// Comparison is exact and case-sensitive.
						if(_GlobalObject.GetDataBaseDir().Equals(filePath))
						{
							Application.Current.ShowWindowsMessageBox(
										owner,
										Resources.Language.Resources.Text_New_Path_Can_Not_Same_With_Old_Path,
										"",
										MessageBoxButton.OK,
										MessageBoxImage.Information);
							return;
						}
						// A folder that does not exist yet passes; only an existing folder must be
						// empty.
						if(Directory.Exists(filePath))
						{
							if(Directory.GetDirectories(filePath).Any() || Directory.GetFiles(filePath).Any())
							{
								Application.Current.ShowWindowsMessageBox(
										owner,
										Resources.Language.Resources.Text_New_Path_Has_File,
										"",
										MessageBoxButton.OK,
										MessageBoxImage.Information);
								return;
							}
						}

						// The switch and new path are set before the note and shutdown.
						GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.SetSwitch("CHANGE_STORAGE");
						_GlobalObject.NewStoragePath = filePath;

						Application.Current.ShowWindowsMessageBox(
										owner,
										Resources.Language.Resources.Text_Data_Trans_Note,
										"",
										MessageBoxButton.OK,
										MessageBoxImage.Information);
						Application.Current.Invoke(() =>
						{ Application.Current.Shutdown(); }, System.Windows.Threading.DispatcherPriority.Normal);

					});
			}
		}
	}
}
