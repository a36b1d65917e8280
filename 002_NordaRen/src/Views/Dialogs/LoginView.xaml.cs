/*
 * Wires the login controls to LoginViewModel commands. Password edits pass the PasswordBox itself,
 * because WPF cannot bind its Password; key presses pass their event args, and port selection
 * changes run a parameterless command.
 */
using System.Windows.Controls;
using NordaRen.ViewModels.Dialogs;

namespace NordaRen.Views.Dialogs
{
    /// <summary>
    /// 登录对话框
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();

            AdminPasswordBox.PasswordChanged += (o, e) => (DataContext as LoginViewModel)?.PasswordChangedCommand.Execute(AdminPasswordBox);
            ComPortBox.SelectionChanged += (o, e) => (DataContext as LoginViewModel)?.ComChangedCommand.Execute();
            PreviewKeyDown += (o, e) => (DataContext as LoginViewModel)?.KeyDownCommand.Execute(e);
        }
    }
}
