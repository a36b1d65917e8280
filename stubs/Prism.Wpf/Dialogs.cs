// Stand-in for Prism.Wpf's Prism.Services.Dialogs (Prism is not served by the package registry).
using System.Windows;
using System.Windows.Data;
using Prism.Ioc;

namespace Prism.Services.Dialogs
{
  /// <summary>
  /// 对话框按钮结果
  /// </summary>
  public enum ButtonResult
  {
    Abort = 3,
    Cancel = 2,
    Ignore = 5,
    No = 7,
    None = 0,
    OK = 1,
    Retry = 4,
    Yes = 6
  }

  /// <summary>
  /// 对话框参数
  /// </summary>
  public interface IDialogParameters
  {
    T GetValue<T>(string key);
  }

  /// <summary>
  /// 对话框参数：按键存取的集合
  /// </summary>
  public class DialogParameters : Dictionary<string, object>, IDialogParameters
  {
    public T GetValue<T>(string key) => TryGetValue(key, out var value) ? (T)value : default;
  }

  /// <summary>
  /// 对话框结果
  /// </summary>
  public interface IDialogResult
  {
    ButtonResult Result { get; }
    IDialogParameters Parameters { get; }
  }

  public class DialogResult : IDialogResult
  {
    public DialogResult() { }

    public DialogResult(ButtonResult result) => Result = result;

    public ButtonResult Result { get; }
    public IDialogParameters Parameters { get; } = new DialogParameters();
  }

  /// <summary>
  /// 对话框视图模型
  /// </summary>
  public interface IDialogAware
  {
    string Title { get; }
    event Action<IDialogResult> RequestClose;
    bool CanCloseDialog();
    void OnDialogClosed();
    void OnDialogOpened(IDialogParameters parameters);
  }

  /// <summary>
  /// 对话框服务
  /// </summary>
  public interface IDialogService
  {
    void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
  }

  /// <summary>
  /// 以模态窗口显示注册过的对话框视图，视图模型为 DataContext
  /// </summary>
  public class DialogService : IDialogService
  {
    private readonly IContainerProvider _container;

    public DialogService(IContainerProvider container) => _container = container;

    public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
    {
      var view = IContainerRegistryExtensions.CreateView(_container, IContainerRegistryExtensions.Dialogs[name]);
      var dialog = (IDialogAware)view.DataContext;
      var window = new Window
      {
        Content = view,
        DataContext = dialog,
        SizeToContent = SizeToContent.WidthAndHeight,
        WindowStartupLocation = WindowStartupLocation.CenterScreen
      };
      window.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));
      if (Application.Current?.MainWindow is { IsVisible: true } owner) window.Owner = owner;

      // 视图模型请求关闭时带上结果；用户直接关闭窗口时结果为 None；CanCloseDialog 为 false 时拒绝关闭
      IDialogResult result = null;
      Action<IDialogResult> requestClose = r => window.Dispatcher.Invoke(() =>
      {
        result = r;
        window.Close();
      });
      dialog.RequestClose += requestClose;
      window.Closing += (s, e) =>
      {
        e.Cancel = !dialog.CanCloseDialog();
        // A refused close drops the result the view model sent, so a later close by the user
        // reports None; Prism keeps the last requested result on its dialog window.
        if (e.Cancel) result = null;
      };
      window.Closed += (s, e) =>
      {
        dialog.RequestClose -= requestClose;
        dialog.OnDialogClosed();
        callback?.Invoke(result ?? new DialogResult(ButtonResult.None));
      };
      dialog.OnDialogOpened(parameters);
      window.ShowDialog();
    }
  }
}
