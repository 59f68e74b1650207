/*
 * Maps a bool to a button style taken from the application resources for the home action buttons.
 * True gives the ActionPressed style and false gives ActionUnPressed. Input that is not a bool,
 * including null, also gets the unpressed style, so an unset binding shows the button as not
 * pressed. The style is looked up on every call through FindResourceSafe.
 */
using CoreLib.Wpf;
using ValmeTor.Models;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Resource = ValmeTor.Resources.Language.Resources;
namespace ValmeTor.Views.Controls
{
    [ValueConversion(typeof(bool), typeof(Style))]
    class BoolToActionButtonHomeStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool _value)
            {
                if (_value)
                {
                    return Application.Current.FindResourceSafe<Style>("Garvavan.Button.ActionPressed");
                }
                else
                {
                    return Application.Current.FindResourceSafe<Style>("Garvavan.Button.ActionUnPressed");
                }
            }
            return Application.Current.FindResourceSafe<Style>("Garvavan.Button.ActionUnPressed");
        }
        /// <summary>
        /// One-way only; converting a style back to a bool throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
