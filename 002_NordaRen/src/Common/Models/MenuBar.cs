namespace NordaRen.Common.Models
{
    /// <summary>
    /// 主窗口菜单项
    /// </summary>
    public class MenuBar
    {
        /// <summary>
        /// 菜单标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 导航的视图名称
        /// </summary>
        public string NameSpace { get; set; }
    }
}
