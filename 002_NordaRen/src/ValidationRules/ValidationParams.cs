/*
 * Plain DependencyObject with one bindable Data property. DataValueLimitValidationRule reads it as
 * a maximum and RegValueValidationRule reads it as a bit width.
 */
using System.Windows;

namespace NordaRen.ValidationRules
{
    internal class ValidationParams : DependencyObject
    {
        public object Data
        {
            set { SetValue(DataProperty, value); }
            get { return GetValue(DataProperty); }
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(ValidationParams), new PropertyMetadata(null));
    }
}
