using System.ComponentModel;

namespace NordaRen.Common.Models
{
    /// <summary>
    /// 测试执行状态枚举
    /// </summary>
    public enum TestStatus
    {
        /// <summary>
        /// 等待
        /// </summary>
        [Description("等待")]
        Pending,

        /// <summary>
        /// 运行中
        /// </summary>
        [Description("运行中")]
        Running,

        /// <summary>
        /// 已完成
        /// </summary>
        [Description("已完成")]
        Completed,

        /// <summary>
        /// 失败
        /// </summary>
        [Description("失败")]
        Failed,

        /// <summary>
        /// 已跳过
        /// </summary>
        [Description("已跳过")]
        Skipped
    }
}
