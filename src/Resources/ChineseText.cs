namespace WpfUsbDfu.Resources
{
    /// <summary>
    /// 中文资源（ChineseText.resx）的类型，供 ResourceManager 按类型加载
    /// </summary>
    internal class ChineseText
    {
    }
}
