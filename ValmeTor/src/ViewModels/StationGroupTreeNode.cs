/*
 * Models a tree node for a group of stations that can never be a leaf. Its id is the given id with
 * a "G_" prefix, and its caption is reloaded from the current language resources whenever the
 * language changes.
 */
using CoreLib.Events;
using CoreLib.Utils;
using CoreLib.Wpf;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Resources.Language;
using System.Windows;
using Application = System.Windows.Application;

namespace ValmeTor.ViewModels
{
	/// <summary>
	/// 电场节点
	/// </summary>
	internal class StationGroupTreeNode : BaseStationTreeNode
	{
		/// <summary>
		/// Prefixes the id with "G_", so id "5" becomes "G_5"; this keeps group ids apart from
		/// other node ids built from the same raw id.
		/// </summary>
		public StationGroupTreeNode(string nodeId, BaseViewModel owner) : base("G_" + nodeId, owner)
		{
		}

		public override bool IsLeaf => false;

		protected override void OnChangeLang(SettingChangedEventArgs e)
		{
			// Sets the caption before calling the base method, so the base handling sees the new
			// text.
			Caption = Application.Current.FindResourceSafe<string>(nameof(Resources.Language.Resources.Text_Launcher_Stations_Group_Caption));

			base.OnChangeLang(e);
		}
	}
}
