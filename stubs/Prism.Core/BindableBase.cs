// Stand-in for Prism.Core's Prism.Mvvm.BindableBase (Prism is not served by the package registry).
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prism.Mvvm
{
  /// <summary>
  /// 属性变更通知基类
  /// </summary>
  public abstract class BindableBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// 值变化时赋值并通知，返回是否变化
    /// </summary>
    protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
      if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
      storage = value;
      RaisePropertyChanged(propertyName);
      return true;
    }

    protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
    {
      OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
    {
      PropertyChanged?.Invoke(this, args);
    }
  }
}
