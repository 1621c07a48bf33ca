using System.Windows;
using System.Windows.Media;

namespace CSPhoneControls
{
    public static class VisualTreeHelpers
    {
        /// <summary>
        /// The nearest visual ancestor of type T, or null.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject obj) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(obj);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>
        /// The first visual descendant of type T named name (depth first), or null.
        /// </summary>
        public static T FindChild<T>(DependencyObject obj, string name) where T : FrameworkElement
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                T found = child as T;
                if (found != null && found.Name == name)
                    return found;
                found = FindChild<T>(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
