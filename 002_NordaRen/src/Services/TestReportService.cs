/*
 * Turns TestReport objects into a standalone HTML page per test and into rows of a CSV summary
 * file. The HTML page has a summary block, a table of step statuses, a table comparing imported
 * and chip configuration values, and a color-coded log. Free text from the report goes through
 * HTML encoding or CSV quoting, and enum values appear as their Description attribute text. Both
 * export methods catch every exception and return false, so a failed write shows up only in the
 * return value.
 */
using NordaRen.Common.Models;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace NordaRen.Services
{
    /// <summary>
    /// 产测报告导出服务：HTML报告与CSV汇总
    /// </summary>
    public class TestReportService : ITestReportService
    {
        /// <summary>
        /// 生成HTML产测报告（与GALMEZO5701报告同样式）
        /// </summary>
        public async Task<bool> GenerateReportAsync(TestReport report, string filePath)
        {
            try
            {
                // Only Pass gets the pass style; Fail, Cancelled and any other result get the fail
                // style.
                bool pass = report.Result == TestResultType.Pass;
                var sb = new StringBuilder();
                sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
                sb.AppendLine("<title>GALMEZO5791 产测报告</title>");
                sb.AppendLine("<style>");
                sb.AppendLine("body{font-family:'Microsoft YaHei',Arial,sans-serif;margin:20px;color:#333;}");
                sb.AppendLine("h1{color:#1976D2;border-bottom:2px solid #1976D2;padding-bottom:8px;}");
                sb.AppendLine(".summary{background:#f5f5f5;border-radius:8px;padding:15px;margin:15px 0;}");
                sb.AppendLine(".pass{color:#388E3C;font-weight:bold;}.fail{color:#D32F2F;font-weight:bold;}");
                sb.AppendLine("table{width:100%;border-collapse:collapse;margin-top:15px;}");
                sb.AppendLine("th{background:#1976D2;color:white;padding:10px 12px;text-align:center;font-size:14px;}");
                sb.AppendLine("td{padding:8px 12px;text-align:center;border-bottom:1px solid #e0e0e0;font-size:13px;}");
                sb.AppendLine(".log-container{background:#fafafa;border:1px solid #e0e0e0;border-radius:4px;padding:10px;font-family:Consolas,monospace;}");
                sb.AppendLine(".log-item{padding:2px 0;font-size:12px;border-bottom:1px solid #f0f0f0;}");
                sb.AppendLine(".log-time{color:#9e9e9e;margin-right:8px;}");
                sb.AppendLine(".footer{margin-top:20px;font-size:12px;color:#9e9e9e;}");
                sb.AppendLine("</style></head><body>");
                sb.AppendLine("<h1>GALMEZO5791 产测报告</h1>");
                sb.AppendLine($"<p>报告生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
                sb.AppendLine("<div class=\"summary\">");
                sb.AppendLine($"<p>配置名称: {Html(report.ConfigurationName)}</p><p>芯片ID: {Html(report.ChipId)}</p>");
                // The duration comes from the two timestamps: a run from 10:00:00 to 10:01:30.4
                // prints 90.4 s.
                sb.AppendLine($"<p>开始时间: {report.StartTime:yyyy-MM-dd HH:mm:ss} | 结束时间: {report.EndTime:yyyy-MM-dd HH:mm:ss} | 用时: {(report.EndTime - report.StartTime).TotalSeconds:F1} s</p>");
                sb.AppendLine($"<p>平面磁场: {report.PlaneMagneticField:F1}</p>");
                sb.AppendLine($"<p>测试结果: <span class=\"{(pass ? "pass" : "fail")}\">{ResultText(report.Result)}</span></p>");
                sb.AppendLine("</div>");

                sb.AppendLine("<h2>测试步骤</h2><table><tr><th>步骤</th><th>状态</th></tr>");
                foreach (var step in report.StepStatuses)
                {
                    // Failed gets the fail style and Completed gets the pass style; any other
                    // status is left unstyled.
                    string cls = step.Value == TestStatus.Failed ? "fail" : step.Value == TestStatus.Completed ? "pass" : "";
                    sb.AppendLine($"<tr><td>{Describe(step.Key)}</td><td class=\"{cls}\">{Describe(step.Value)}</td></tr>");
                }
                sb.AppendLine("</table>");

                sb.AppendLine("<h2>配置对比</h2><table><tr><th>配置项</th><th>导入值</th><th>芯片值</th><th>结果</th><th>备注</th></tr>");
                foreach (var item in report.ComparisonItems)
                {
                    // Every comparison value is HTML-encoded, so angle brackets or ampersands in
                    // chip or imported values print as plain text.
                    sb.AppendLine($"<tr><td>{Html(item.ConfigName)}</td><td>{Html(item.ImportedValue)}</td><td>{Html(item.ChipValue)}</td>" +
                                  $"<td class=\"{(item.IsMatch ? "pass" : "fail")}\">{(item.IsMatch ? "✓" : "✗")}</td><td>{Html(item.Note)}</td></tr>");
                }
                sb.AppendLine("</table>");

                sb.AppendLine("<h2>测试日志</h2><div class=\"log-container\">");
                foreach (var log in report.LogItems)
                {
                    // Any level other than these three falls back to grey.
                    string color = log.Level switch
                    {
                        LogLevel.Error => "#D32F2F",
                        LogLevel.Warning => "#E65100",
                        LogLevel.Success => "#388E3C",
                        _ => "#616161"
                    };
                    sb.AppendLine($"<div class=\"log-item\"><span class=\"log-time\">{log.Timestamp:yyyy-MM-dd HH:mm:ss.fff}</span><span style=\"color:{color}\">{Html(log.Message)}</span></div>");
                }
                sb.AppendLine("</div>");
                sb.AppendLine("<div class=\"footer\">NordaRen 生成</div>");
                sb.AppendLine("</body></html>");

                // WriteAllTextAsync overwrites an existing file, and Encoding.UTF8 writes a byte
                // order mark at the start.
                await File.WriteAllTextAsync(filePath, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 每份报告一行追加到CSV（UTF-8带BOM），文件新建时先写表头
        /// </summary>
        public async Task<bool> ExportToCsvAsync(IEnumerable<TestReport> reports, string filePath)
        {
            try
            {
                // The step columns follow TestStep declaration order; the header and the rows both
                // use this one array, so they line up.
                var steps = Enum.GetValues<TestStep>();
                var sb = new StringBuilder();
                // The header is written only when the file is new; appending to an existing file
                // relies on its columns matching the current TestStep list.
                if (!File.Exists(filePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
                    sb.AppendLine(string.Join(",", new[] { "配置名称", "芯片ID", "开始时间", "结束时间", "测试结果" }
                        .Concat(steps.Select(s => Describe(s))).Append("平面磁场")));
                }
                foreach (var r in reports)
                {
                    // Only the two free-text fields go through Csv, which quotes a field holding a
                    // comma, quote or line break and doubles the quotes inside, so a,"b" becomes
                    // "a,""b"""; null joins as an empty field, and a step missing from
                    // StepStatuses leaves an empty cell so the later columns stay aligned.
                    sb.AppendLine(string.Join(",", new[] { Csv(r.ConfigurationName), Csv(r.ChipId), $"{r.StartTime:yyyy-MM-dd HH:mm:ss}", $"{r.EndTime:yyyy-MM-dd HH:mm:ss}", ResultText(r.Result) }
                        .Concat(steps.Select(s => r.StepStatuses.TryGetValue(s, out var st) ? Describe(st) : ""))
                        .Append(r.PlaneMagneticField.ToString("F1"))));
                }
                // Appending to a file that already exists writes no second byte order mark.
                await File.AppendAllTextAsync(filePath, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetDefaultReportFileName(string configName, DateTime timestamp)
        {
            // This returns a bare file name with no folder: config Line_A at 14:03:05 gives
            // Line_A_产测报告_<date>_140305.html.
            return $"{configName}_产测报告_{timestamp:yyyyMMdd_HHmmss}.html";
        }

        public string GetLoopTestReportFileName(string configName, DateTime timestamp)
        {
            // The name carries only the date, so all reports for one configuration on the same day
            // go into one file under Reports.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports", $"{configName}_循环测试_{timestamp:yyyyMMdd}.csv");
        }

        /// <summary>
        /// HtmlEncode returns null for null, and null is interpolated as empty text.
        /// </summary>
        private static string Html(string text) => WebUtility.HtmlEncode(text);

        /// <summary>
        /// 含逗号、引号或换行的CSV字段加引号
        /// </summary>
        private static string Csv(string text) =>
            text != null && text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? $"\"{text.Replace("\"", "\"\"")}\"" : text;

        /// <summary>
        /// 枚举的Description文本
        /// </summary>
        private static string Describe(Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();

        /// <summary>
        /// Any result other than Pass, Fail or Cancelled is shown as 警告.
        /// </summary>
        private static string ResultText(TestResultType result) => result switch
        {
            TestResultType.Pass => "通过",
            TestResultType.Fail => "失败",
            TestResultType.Cancelled => "已取消",
            _ => "警告"
        };
    }
}
