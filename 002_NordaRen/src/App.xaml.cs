/*
 * Starts the Prism application. RegisterTypes puts the services into the container as singletons
 * and registers the pages for navigation and the dialogs by view type. CreateShell resolves the
 * main window, and OnInitialized holds back the rest of start-up until the login dialog closes.
 * Only a login that returns OK lets start-up go on; any other result ends the process. After a
 * good login, the main window's view model is configured first if it implements IConfigureService.
 */
using System.Windows;
using NordaRen.Common;
using NordaRen.Services;
using NordaRen.ViewModels;
using NordaRen.ViewModels.Dialogs;
using NordaRen.Views;
using NordaRen.Views.Dialogs;
using Prism;
using Prism.Ioc;
using Prism.Services.Dialogs;

namespace NordaRen
{
    /// <summary>
    /// 应用程序入口：注册服务、页面与对话框，先登录再显示主窗口
    /// </summary>
    public partial class App : PrismApplication
    {
        protected override Window CreateShell()
        {
            // Resolving through the container lets it inject the window's constructor
            // dependencies.
            return Container.Resolve<MainWindow>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 服务
            containerRegistry.RegisterSingleton<IUserService, UserService>();
            // As singletons, every page and dialog shares one instance, so state such as the
            // logged-in role is shared too.
            containerRegistry.RegisterSingleton<IUserPreferencesService, UserPreferencesService>();
            containerRegistry.RegisterSingleton<IConfigurationConverter, ConfigurationConverter>();
            containerRegistry.RegisterSingleton<IConfigurationManager, ConfigurationManager>();
            containerRegistry.RegisterSingleton<ITestReportService, TestReportService>();

            // 页面
            containerRegistry.RegisterForNavigation<RegisterView>();
            containerRegistry.RegisterForNavigation<ConfigView>();
            // A navigation key is the view's class name, such as "ProductionTestView", which is
            // the same string UserService checks in HasPermission.
            containerRegistry.RegisterForNavigation<ProductionTestView, ProductionTestViewModel>();
            containerRegistry.RegisterForNavigation<GALMEZO5701AngleErrorView, GALMEZO5701AngleErrorViewModel>();
            containerRegistry.RegisterForNavigation<GALMEZO5701ScreeningView, GALMEZO5701ScreeningViewModel>();
            containerRegistry.RegisterForNavigation<PlaneXY_View>();
            containerRegistry.RegisterForNavigation<PlaneYZ_View>();
            containerRegistry.RegisterForNavigation<PlaneXZ_View>();
            containerRegistry.RegisterForNavigation<OnAxisView>();
            containerRegistry.RegisterForNavigation<OffAxisView>();

            // 对话框
            containerRegistry.RegisterDialog<LoginView, LoginViewModel>();
            containerRegistry.RegisterDialog<FirmwareUpdateView, FirmwareUpdateViewModel>();
            containerRegistry.RegisterDialog<EnterOffAxisCalibrationView, EnterOffAxisCalibrationViewModel>();
        }

        protected override void OnInitialized()
        {
            // base.OnInitialized is called inside this close callback, so the shell is shown only
            // after a successful login.
            Container.Resolve<IDialogService>().ShowDialog("LoginView", null, result =>
            {
                if (result.Result != ButtonResult.OK)
                {
                    // Closing or cancelling the login ends the process with exit code 0, and
                    // Environment.Exit does not return.
                    Environment.Exit(0);
                    return;
                }
                // Configure runs before base start-up, so the view model is set up before the
                // shell becomes visible.
                if (Current.MainWindow.DataContext is IConfigureService service)
                {
                    service.Configure();
                }
                base.OnInitialized();
            });
        }
    }
}
