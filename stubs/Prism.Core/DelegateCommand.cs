// Stand-in for Prism.Core's Prism.Commands.DelegateCommand (Prism is not served by the package registry).
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
  /// <summary>
  /// 命令基类：CanExecute 委托、RaiseCanExecuteChanged、ObservesProperty
  /// </summary>
  public abstract class DelegateCommandBase : ICommand
  {
    private readonly HashSet<string> _observed = new HashSet<string>();
    private readonly HashSet<INotifyPropertyChanged> _owners = new HashSet<INotifyPropertyChanged>();
    private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

    public event EventHandler CanExecuteChanged;

    /// <summary>
    /// 在创建命令时的同步上下文（界面线程）上通知，工作线程调用时投递过去
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
      if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
        _synchronizationContext.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
      else
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public abstract bool CanExecute(object parameter);

    public abstract void Execute(object parameter);

    /// <summary>
    /// 所属对象的属性变化时重新判断能否执行
    /// </summary>
    protected void Observe(LambdaExpression propertyExpression)
    {
      var member = propertyExpression.Body as MemberExpression
        ?? throw new ArgumentException("需要属性表达式", nameof(propertyExpression));
      _observed.Add(member.Member.Name);
      if (member.Expression is ConstantExpression constant && constant.Value is INotifyPropertyChanged owner && _owners.Add(owner))
      {
        owner.PropertyChanged += (s, e) =>
        {
          if (string.IsNullOrEmpty(e.PropertyName) || _observed.Contains(e.PropertyName)) RaiseCanExecuteChanged();
        };
      }
      else if (member.Expression is MemberExpression inner)
      {
        // The nested object is read only once, when the command is set up, so if that intermediate
        // property later points to another object, this stub keeps listening to the old one, while
        // Prism's property observer follows such changes along the chain.
        var value = Expression.Lambda(inner).Compile().DynamicInvoke();
        if (value is INotifyPropertyChanged nested && _owners.Add(nested))
        {
          nested.PropertyChanged += (s, e) =>
          {
            if (string.IsNullOrEmpty(e.PropertyName) || _observed.Contains(e.PropertyName)) RaiseCanExecuteChanged();
          };
        }
      }
    }
  }

  /// <summary>
  /// 无参数命令
  /// </summary>
  public class DelegateCommand : DelegateCommandBase
  {
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
      _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
      _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute() => _execute();

    public bool CanExecute() => _canExecute();

    public override void Execute(object parameter) => Execute();

    public override bool CanExecute(object parameter) => CanExecute();

    public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
    {
      Observe(propertyExpression);
      return this;
    }
  }

  /// <summary>
  /// 带参数命令
  /// </summary>
  public class DelegateCommand<T> : DelegateCommandBase
  {
    private readonly Action<T> _execute;
    private readonly Func<T, bool> _canExecute;

    public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true) { }

    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
      _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
      _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
    }

    public void Execute(T parameter) => _execute(parameter);

    public bool CanExecute(T parameter) => _canExecute(parameter);

    /// <summary>
    /// A parameter that is not a T is passed on as default(T) in this stub, while Prism casts it,
    /// so a wrong type throws there; Prism's constructor also rejects a T that is a non-nullable
    /// value type.
    /// </summary>
    public override void Execute(object parameter) => Execute(parameter is T p ? p : default);

    public override bool CanExecute(object parameter) => CanExecute(parameter is T p ? p : default);

    public DelegateCommand<T> ObservesProperty<TProperty>(Expression<Func<TProperty>> propertyExpression)
    {
      Observe(propertyExpression);
      return this;
    }
  }
}
