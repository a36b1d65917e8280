using NordaRen.Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordaRen.Services
{
    /// <summary>
    /// 测试报告导出服务接口
    /// </summary>
    public interface ITestReportService
    {
        /// <summary>
        /// 生成测试报告文件
        /// </summary>
        /// <param name="report">测试报告</param>
        /// <param name="filePath">文件路径</param>
        /// <returns>是否成功</returns>
        Task<bool> GenerateReportAsync(TestReport report, string filePath);

        /// <summary>
        /// 导出到CSV格式
        /// </summary>
        /// <param name="reports">测试报告列表</param>
        /// <param name="filePath">文件路径</param>
        /// <returns>是否成功</returns>
        Task<bool> ExportToCsvAsync(IEnumerable<TestReport> reports, string filePath);

        /// <summary>
        /// 获取默认报告文件名
        /// </summary>
        /// <param name="configName">配置名称</param>
        /// <param name="timestamp">时间戳</param>
        /// <returns>默认文件名</returns>
        string GetDefaultReportFileName(string configName, System.DateTime timestamp);

        /// <summary>
        /// 获取指定配置的循环测试报告CSV路径
        /// </summary>
        /// <param name="configName">配置名称</param>
        /// <param name="timestamp">时间戳</param>
        /// <returns>Loop测试CSV文件路径</returns>
        string GetLoopTestReportFileName(string configName, System.DateTime timestamp);
    }
}
