/*
 * Walks a visual tree depth-first, checking each child before its descendants in child-index
 * order, and gathers every element of type T whose Name matches; the parent passed in is never
 * tested itself.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace WpfUsbDfu.Utils
{
    /// <summary>
    /// 控件工具
    /// </summary>
    public static class ControlUtils
    {
        /// <summary>
        /// 获取可视树中类型为 T 的所有子控件；name 为空时不按名称筛选
        /// </summary>
        public static List<T> GetChildObjects<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            List<T> children = new List<T>();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T element && (string.IsNullOrEmpty(name) || element.Name == name))
                {
                    children.Add(element);
                }
                // Recursion also continues below a match, so a T nested inside another T is
                // returned too, after its ancestor.
                children.AddRange(GetChildObjects<T>(child, name));
            }
            return children;
        }
    }
}
