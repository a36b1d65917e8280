using System.ComponentModel;

namespace NordaRen.Common.Models
{
    /// <summary>
    /// 测试步骤枚举
    /// 按照文档定义的6个测试步骤
    /// </summary>
    public enum TestStep
    {
        /// <summary>
        /// 芯片重置
        /// </summary>
        [Description("芯片重置")]
        ChipReset,

        /// <summary>
        /// 寄存器配置
        /// </summary>
        [Description("寄存器配置")]
        RegisterConfig,

        /// <summary>
        /// 离轴校准
        /// </summary>
        [Description("离轴校准")]
        AxisCalibration,

        /// <summary>
        /// 寄存器保存
        /// </summary>
        [Description("寄存器保存")]
        RegisterSave,

        /// <summary>
        /// 对齿测试
        /// </summary>
        [Description("对齿测试")]
        ToothTest,

        /// <summary>
        /// 平面磁场测试
        /// </summary>
        [Description("平面磁场测试")]
        PlaneMagTest
    }
}
