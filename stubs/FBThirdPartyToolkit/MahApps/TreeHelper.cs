// Stands in for FBThirdPartyToolkit.MahApps.TreeHelper (the toolkit's MahApps tree walker).
using System.Windows;
using System.Windows.Media;

namespace FBThirdPartyToolkit.MahApps
{
    public static class TreeHelper
    {
        /// <summary>First visual descendant of type T, depth first; null if there is none.</summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null || !(parent is Visual || parent is System.Windows.Media.Media3D.Visual3D))
                return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? FindChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Nearest ancestor of type T: each step takes the logical parent, else the visual one, so
        /// the walk also leaves popups and menus.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = child;
            while (parent != null)
            {
                DependencyObject next = (parent as FrameworkElement)?.Parent ?? (parent as FrameworkContentElement)?.Parent;
                if (next == null && (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D))
                    next = VisualTreeHelper.GetParent(parent);
                parent = next;
                if (parent is T found)
                    return found;
            }
            return null;
        }
    }
}
