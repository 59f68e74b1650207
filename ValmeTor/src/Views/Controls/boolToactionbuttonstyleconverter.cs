/*
 * Chooses a button style from a bool. True returns the resource whose key ends in ActionPressed2.
 * False, or any value that is not a bool, returns ActionUnPressed2. Because of that final
 * fallback, a null or wrongly typed binding value shows the unpressed look instead of failing.
 * ConvertBack throws, so bindings using this converter must be one-way.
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
    class BoolToActionButtonStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool _value)
            {
                if (_value)
                {
                   return Application.Current.FindResourceSafe<Style>("Garvavan.Button.ActionPressed2");
                } else
                {
                    return Application.Current.FindResourceSafe<Style>("Garvavan.Button.ActionUnPressed2");
                }
            }
            return Application.Current.FindResourceSafe<Style>("Garvavan.Button.ActionUnPressed2");
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
