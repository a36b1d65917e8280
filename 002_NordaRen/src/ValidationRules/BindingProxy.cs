/*
 * Freezable holding one bindable value in its Data dependency property. CreateInstanceCore returns
 * a new empty proxy, which Freezable needs in order to clone the object.
 */
using System.Windows;

namespace NordaRen.ValidationRules
{
    // 用于让验证规则访问外部数据的辅助类
    internal class BindingProxy : Freezable
    {
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new PropertyMetadata(null));
    }
}
