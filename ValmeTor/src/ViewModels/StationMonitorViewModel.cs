/*
 * Holds the values one row of a station monitor displays, each raising change notification when
 * set. StatusText and CO2EmissionReduction are derived from other values, so their setters also
 * announce these derived properties. A language change also refreshes StatusText, because it reads
 * localized resources.
 */
using CoreLib;
using CoreLib.Events;
using CoreLib.Utils;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Resources.Language;
using System.ComponentModel;

namespace ValmeTor.ViewModels
{
	internal class StationMonitorViewModel : BaseViewModel
	{
		private string name;
		private int? deviceNum;
		private DateTime? date;
		private string location;
		private DeviceStatus? status;
		private double? genTotal;
		private double? costTotal;
		private double? genDay;

		public Guid Id { get; set; }
		public string Name { get => name; set => SetProperty(ref name, value); }
		public int? DeviceNum { get => deviceNum; set => SetProperty(ref deviceNum, value); }
		public DateTime? Date { get => date; set => SetProperty(ref date, value); }
		public string Location { get => location; set => SetProperty(ref location, value); }
		public DeviceStatus? Status
		{
			get => status;
			set
			{
				SetProperty(ref status, value);
				// StatusText has no setter, so it must be announced here or the view would keep
				// showing the old connection text.
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(StatusText)));
			}
		}
		public string StatusText
		{
			get
			{
				// Null and any status other than Online both show as disconnected.
				return
				Status == null || Status == DeviceStatus.Offline ? Resources.Language.Resources.Text_Serial_DisConnected :
				Status == DeviceStatus.Online ? Resources.Language.Resources.Text_Serial_Connected :
				Resources.Language.Resources.Text_Serial_DisConnected;
			}
		}
		public double? GenTotal { get => genTotal; set => SetProperty(ref genTotal, value); }
		public double? CostTotal { get => costTotal; set => SetProperty(ref costTotal, value); }
		/// <summary>
		/// 日发电量(kWh)
		/// </summary>
		public double? GenDay
		{
			get => genDay;
			set
			{
				SetProperty(ref genDay, value);
				// CO2EmissionReduction is computed from genDay, so it is announced whenever GenDay
				// is set.
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(CO2EmissionReduction)));
			}
		}
		/// <summary>
		/// 二氧化碳减排量(kg)
		/// </summary>
		public double? CO2EmissionReduction => genDay * 0.997;

		protected override void OnChangeLang(SettingChangedEventArgs e)
		{
			// Forces the view to read StatusText again, so it picks up the resource text for the
			// new language.
			RaisePropertyChanged(nameof(StatusText));

			base.OnChangeLang(e);
		}
	}
}
