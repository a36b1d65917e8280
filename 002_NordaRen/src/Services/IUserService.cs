using NordaRen.Common.Models;

namespace NordaRen.Services
{
    /// <summary>
    /// 用户服务接口
    /// 定义用户认证和权限管理的功能
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// 当前用户角色
        /// </summary>
        UserRole CurrentUserRole { get; }

        /// <summary>
        /// 是否已登录
        /// </summary>
        bool IsLoggedIn { get; }

        /// <summary>
        /// 用户登录
        /// </summary>
        /// <param name="userRole">要登录的用户角色</param>
        /// <param name="password">管理员密码（仅管理员角色需要）</param>
        /// <returns>登录是否成功</returns>
        bool Login(UserRole userRole, string? password = null);

        /// <summary>
        /// 用户登出
        /// </summary>
        void Logout();

        /// <summary>
        /// 检查当前用户是否有访问特定功能的权限
        /// </summary>
        /// <param name="feature">功能名称</param>
        /// <returns>是否有权限</returns>
        bool HasPermission(string feature);

        /// <summary>
        /// 获取当前用户角色显示名称
        /// </summary>
        /// <returns>角色显示名称</returns>
        string GetCurrentUserRoleDisplayName();

        /// <summary>
        /// 用户角色变更事件
        /// </summary>
        event System.Action UserRoleChanged;
    }
}
