using NordaRen.Common.Models;

namespace NordaRen.Services
{
    /// <summary>
    /// 用户偏好设置服务接口
    /// 负责用户偏好的持久化存储和管理
    /// </summary>
    public interface IUserPreferencesService
    {
        /// <summary>
        /// 保存用户偏好设置
        /// </summary>
        /// <param name="preferences">要保存的偏好设置</param>
        void SavePreferences(UserPreferences preferences);

        /// <summary>
        /// 加载用户偏好设置
        /// </summary>
        /// <returns>用户偏好设置</returns>
        UserPreferences LoadPreferences();

        /// <summary>
        /// 重置为默认设置
        /// </summary>
        void ResetToDefaults();
    }
}
