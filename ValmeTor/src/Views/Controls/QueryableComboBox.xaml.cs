/*
 * Extends ComboBox with a query box in its template. The search button raises OnQueryClick with
 * the typed text, and closing the popup clears that text before raising PopupClosed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ValmeTor.Views.Controls;

/// <summary>
///     QueryableComboBox.xaml 的交互逻辑
/// </summary>
public partial class QueryableComboBox : ComboBox
{
    public QueryableComboBox()
    {
        InitializeComponent();
    }

    public event EventHandler<QueryClickEventArgs> OnQueryClick;

    public event EventHandler<EventArgs> PopupClosed;

    private void IconButton_Click(object sender, RoutedEventArgs e)
    {
        // Looks up the TextBox named txtQuery in the applied control template, so it needs the
        // template to be in place.
        OnQueryClick?.Invoke(this,
            new QueryClickEventArgs(((TextBox)Template.FindName("txtQuery", this)).Text));
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
        ((TextBox)Template.FindName("txtQuery", this)).Clear();
        PopupClosed?.Invoke(this, new EventArgs());
    }
}

public class QueryClickEventArgs : EventArgs
{
    public QueryClickEventArgs(string query)
    {
        Query = query;
    }

    public string Query { get; }
}
