/*
 * Holds the current role and login state for the whole application and answers permission checks
 * by page name. Login and Logout change that state and raise UserRoleChanged so listeners can
 * refresh. A failed administrator login changes nothing and raises no event. Before the first
 * login, HasPermission denies everything, even the operator pages.
 */
using NordaRen.Common.Models;

namespace NordaRen.Services
{
    /// <summary>
    /// 用户服务
    /// 产测操作员无需密码登录，管理员需输入密码
    /// </summary>
    public class UserService : IUserService
    {
        /// <summary>
        /// 管理员密码
        /// </summary>
        private const string AdminPassword = "nordaren";

        /// <summary>
        /// 产测操作员可访问的功能
        /// </summary>
        private static readonly string[] OperatorFeatures = { "ProductionTestView", "GALMEZO5701ScreeningView" };

        public UserRole CurrentUserRole { get; private set; } = UserRole.ProductionOperator;

        public bool IsLoggedIn { get; private set; }

        public event Action UserRoleChanged;

        /// <summary>
        /// 用户登录，管理员密码错误时返回false且不改变当前角色
        /// </summary>
        public bool Login(UserRole userRole, string? password = null)
        {
            // Only the administrator role needs the password; an operator login ignores any
            // password it is given.
            if (userRole == UserRole.Administrator && password != AdminPassword)
            {
                return false;
            }
            CurrentUserRole = userRole;
            IsLoggedIn = true;
            UserRoleChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// 用户登出，角色回到产测操作员
        /// </summary>
        public void Logout()
        {
            IsLoggedIn = false;
            CurrentUserRole = UserRole.ProductionOperator;
            UserRoleChanged?.Invoke();
        }

        /// <summary>
        /// 管理员拥有全部功能，产测操作员仅有产测与5701筛选页面
        /// </summary>
        public bool HasPermission(string feature)
        {
            // The feature must exactly match an operator list entry; these entries are the
            // navigation keys Prism derives from view class names.
            return IsLoggedIn && (CurrentUserRole == UserRole.Administrator || OperatorFeatures.Contains(feature));
        }

        public string GetCurrentUserRoleDisplayName()
        {
            return CurrentUserRole == UserRole.Administrator ? "管理员" : "产测操作员";
        }
    }
}
