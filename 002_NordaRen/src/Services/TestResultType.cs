/*
 * Test result kinds; Pass is zero, so it is the default value.
 */
namespace NordaRen.Services
{
    /// <summary>
    /// 测试结果类型
    /// </summary>
    public enum TestResultType
    {
        Pass = 0,
        Fail = 1,
        Cancelled = 2,
        Warning = 3
    }
}
