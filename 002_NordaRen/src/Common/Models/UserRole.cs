namespace NordaRen.Common.Models
{
    /// <summary>
    /// 用户角色枚举
    /// 定义系统中的不同用户角色及其权限
    /// </summary>
    public enum UserRole
    {
        /// <summary>
        /// 产测操作员角色
        /// 只能使用基础产测功能，无法修改系统设置
        /// </summary>
        ProductionOperator = 0,

        /// <summary>
        /// 管理员角色
        /// 具有访问所有功能和系统设置的权限
        /// </summary>
        Administrator = 1
    }
}
