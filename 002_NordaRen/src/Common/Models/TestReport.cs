using NordaRen.Services;

namespace NordaRen.Common.Models
{
    /// <summary>
    /// 产测报告
    /// </summary>
    public class TestReport
    {
        /// <summary>
        /// 配置名称
        /// </summary>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// 芯片ID
        /// </summary>
        public string ChipId { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndTime { get; set; }

        /// <summary>
        /// 测试结果
        /// </summary>
        public TestResultType Result { get; set; }

        /// <summary>
        /// 各步骤状态
        /// </summary>
        public Dictionary<TestStep, TestStatus> StepStatuses { get; set; } = new Dictionary<TestStep, TestStatus>();

        /// <summary>
        /// 测试日志
        /// </summary>
        public List<TestLogItem> LogItems { get; set; } = new List<TestLogItem>();

        /// <summary>
        /// 配置对比项
        /// </summary>
        public List<ConfigComparisonItem> ComparisonItems { get; set; } = new List<ConfigComparisonItem>();

        /// <summary>
        /// 平面磁场强度
        /// </summary>
        public double PlaneMagneticField { get; set; }
    }
}
