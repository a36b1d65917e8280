/*
 * Tests login and permissions in UserService, JSON save, load and validation in
 * ConfigurationManager, and HTML and CSV output in TestReportService. Each test gets a fresh
 * instance, so it has its own temporary directory, manager and report service. Dispose removes
 * that directory with everything the test wrote, including subfolders and backups. Missing or
 * broken files must give null or a failed validation result rather than throw.
 */
using NordaRen.Common.Models;
using NordaRen.Services;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace NordaRen.Tests
{
    /// <summary>
    /// 用户、配置管理、测试报告服务（文件写入各自的临时目录）
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Created in the field initializer, so the folder exists before any test body runs.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("nordaren-svc").FullName;
        private readonly ConfigurationManager _manager = new(new ConfigurationConverter());
        private readonly TestReportService _reports = new();

        /// <summary>
        /// Recursive delete is needed because tests leave .bak files and a sub folder behind.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void Operator_LogsInWithoutPassword_AndSeesOnlyProductionPages()
        {
            var users = new UserService();
            int changes = 0;
            // Counts role changes; Login and Logout each raise it once, giving the 2 checked
            // below.
            users.UserRoleChanged += () => changes++;

            // An operator login takes no password argument.
            Assert.True(users.Login(UserRole.ProductionOperator));
            Assert.Equal("产测操作员", users.GetCurrentUserRoleDisplayName());
            Assert.True(users.HasPermission("ProductionTestView"));
            Assert.True(users.HasPermission("GALMEZO5701ScreeningView"));
            Assert.False(users.HasPermission("RegisterView"));
            Assert.False(users.HasPermission("ProductionTestSettings"));

            users.Logout();
            Assert.False(users.IsLoggedIn);
            // Logging out takes away every permission, not just the role.
            Assert.False(users.HasPermission("ProductionTestView"));
            Assert.Equal(2, changes);
        }

        [Fact]
        public void Administrator_NeedsThePassword_AndThenHasEveryFeature()
        {
            var users = new UserService();
            // Subscribing after this login keeps it out of the count.
            users.Login(UserRole.ProductionOperator);
            int changes = 0;
            users.UserRoleChanged += () => changes++;

            // Both a wrong and an absent password fail, leave the operator role in place and raise
            // no event.
            Assert.False(users.Login(UserRole.Administrator, "wrong"));
            Assert.False(users.Login(UserRole.Administrator));
            Assert.Equal(UserRole.ProductionOperator, users.CurrentUserRole);
            Assert.Equal(0, changes);

            // Only this successful switch raises the event, hence the count of 1.
            Assert.True(users.Login(UserRole.Administrator, "nordaren"));
            Assert.Equal("管理员", users.GetCurrentUserRoleDisplayName());
            Assert.True(users.HasPermission("RegisterView"));
            Assert.True(users.HasPermission("ProductionTestSettings"));
            Assert.Equal(1, changes);
        }

        [Fact]
        public async Task Configuration_SavedLoadedAndValidated()
        {
            string path = Path.Combine(_dir, "a.json");
            // SaveConfigurationAsync reports success as true; the load below proves the name and
            // tooth count survive JSON.
            Assert.True(await _manager.SaveConfigurationAsync(new ProductionConfig { ConfigurationName = "线体A", ToothNumber = 60 }, path));

            var loaded = await _manager.LoadConfigurationAsync(path);
            Assert.Equal("线体A", loaded.ConfigurationName);
            Assert.Equal(60, loaded.ToothNumber);
            Assert.True((await _manager.ValidateConfigurationFileAsync(path)).IsValid);
        }

        [Fact]
        public async Task ConfigurationFile_MissingMalformedOrInvalid_IsRejected()
        {
            string missing = Path.Combine(_dir, "none.json");
            string broken = Path.Combine(_dir, "broken.json");
            string invalid = Path.Combine(_dir, "invalid.json");
            // Deliberately malformed JSON.
            File.WriteAllText(broken, "{ not json");
            // The invalid plane value is still written, so validating this file gives a field
            // error, not a missing-file error.
            await _manager.SaveConfigurationAsync(new ProductionConfig { PlaneSelection = "AB" }, invalid);

            // Missing and malformed files give null instead of throwing.
            Assert.Null(await _manager.LoadConfigurationAsync(missing));
            Assert.Null(await _manager.LoadConfigurationAsync(broken));
            // Keeps path order, so results[0..2] match missing, broken and invalid.
            var results = new[] { missing, broken, invalid }.Select(p => _manager.ValidateConfigurationFileAsync(p).Result).ToList();
            Assert.All(results, r => Assert.False(r.IsValid));
            // Single() also requires that each failure gives exactly one message.
            Assert.Contains("不存在", results[0].ErrorMessages.Single());
            Assert.Contains("格式无效", results[1].ErrorMessages.Single());
            Assert.Contains("平面选择", results[2].ErrorMessages.Single());
        }

        [Fact]
        public async Task ImportTemplate_BacksUpTheExistingTarget()
        {
            string target = Path.Combine(_dir, "line.json");
            // The target already exists, so the import must back it up before overwriting.
            await _manager.SaveConfigurationAsync(new ProductionConfig { ConfigurationName = "旧配置" }, target);

            // The first argument becomes the imported configuration's name, as the load below
            // shows.
            Assert.True(await _manager.ImportTemplateAsync("模板", target));

            Assert.Equal("模板", (await _manager.LoadConfigurationAsync(target)).ConfigurationName);
            string backup = Assert.Single(Directory.GetFiles(_dir, "*.bak"));
            // The backup name is the target's base name plus an 8-digit date and a 6-digit time
            // stamp.
            Assert.Matches(@"line_\d{8}_\d{6}\.bak$", backup);
            Assert.Equal("旧配置", (await _manager.LoadConfigurationAsync(backup)).ConfigurationName);
        }

        /// <summary>
        /// Nested collection initializers add to collections TestReport already holds. The log text
        /// has angle brackets so the HTML encoding can be checked.
        /// </summary>
        private static TestReport Report(string chipId, TestResultType result) => new()
        {
            ConfigurationName = "线体A",
            ChipId = chipId,
            Result = result,
            StepStatuses = { [TestStep.ChipReset] = TestStatus.Completed, [TestStep.RegisterConfig] = TestStatus.Failed },
            ComparisonItems = { new ConfigComparisonItem { ConfigName = "齿数", ImportedValue = "24", ChipValue = "12" } },
            LogItems = { new TestLogItem(LogLevel.Error, "寄存器 <0x03> 不匹配") }
        };

        [Fact]
        public async Task HtmlReport_HoldsStepsComparisonAndEncodedLog()
        {
            string path = Path.Combine(_dir, _reports.GetDefaultReportFileName("线体A", new DateTime(2024, 5, 6, 7, 8, 9)));
            // Time parts are zero-padded: 7:08:09 becomes 070809.
            Assert.EndsWith("线体A_产测报告_20240506_070809.html", path);

            Assert.True(await _reports.GenerateReportAsync(Report("C1", TestResultType.Fail), path));

            string html = File.ReadAllText(path);
            Assert.Contains("芯片重置", html);
            Assert.Contains("已完成", html);
            // One comparison row is written as adjacent td cells for the name, imported value and
            // chip value.
            Assert.Contains("<td>齿数</td><td>24</td><td>12</td>", html);
            // The log message must be HTML-encoded: < becomes &lt;.
            Assert.Contains("寄存器 &lt;0x03&gt; 不匹配", html);
            Assert.Contains("失败", html);
        }

        [Fact]
        public async Task Csv_OneRowPerReport_HeaderOnlyWhenNew()
        {
            string path = _reports.GetLoopTestReportFileName("线体A", new DateTime(2024, 5, 6));
            // The default loop-test file sits in a Reports folder under the app base directory and
            // carries only the date.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Reports", "线体A_循环测试_20240506.csv"), path);
            // Redirected into a sub folder that does not exist yet, so the export must create it.
            path = Path.Combine(_dir, "sub", Path.GetFileName(path));

            Assert.True(await _reports.ExportToCsvAsync(new[] { Report("C1", TestResultType.Pass), Report("C2", TestResultType.Fail) }, path));
            // The second export appends: one header plus three rows gives the 4 lines.
            Assert.True(await _reports.ExportToCsvAsync(new[] { Report("C3", TestResultType.Pass) }, path));

            byte[] bytes = File.ReadAllBytes(path);
            // The file starts with a UTF-8 BOM.
            Assert.Equal(Encoding.UTF8.Preamble.ToArray(), bytes[..3]);
            var lines = File.ReadAllLines(path);
            Assert.Equal(4, lines.Length);
            Assert.StartsWith("配置名称,芯片ID", lines[0]);
            // The chip ID is the second column; this split assumes no field contains a comma.
            Assert.Equal(new[] { "C1", "C2", "C3" }, lines.Skip(1).Select(l => l.Split(',')[1]));
            // C1's row holds the result and then the step statuses in order: pass, completed
            // reset, failed register config.
            Assert.Contains(",通过,已完成,失败,", lines[1]);
            Assert.Single(Regex.Matches(Encoding.UTF8.GetString(bytes), "\uFEFF"));
        }
    }
}
