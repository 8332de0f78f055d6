// Stands in for NinjaTrader 8's platform API: NinjaTrader.Gui, only what the add-on calls.
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.Gui
{
    /// <summary>
    /// The platform's main window. It carries the "New" menu (named ControlCenterMenuItemNew)
    /// that add-ons put their entries in.
    /// </summary>
    public class ControlCenter : Window
    {
        public ControlCenter()
        {
            Title = "Control Center";
            var menu = new Menu();
            menu.Items.Add(new MenuItem { Name = "ControlCenterMenuItemNew", Header = "New" });
            var root = new DockPanel();
            DockPanel.SetDock(menu, Dock.Top);
            root.Children.Add(menu);
            Content = root;
        }

        /// <summary>The first element in this window's logical tree with the given name, or null.</summary>
        public DependencyObject FindFirst(string name) => LogicalTreeHelper.FindLogicalNode(this, name);
    }
}

namespace NinjaTrader.Gui.Tools
{
    /// <summary>A menu item in the platform's look.</summary>
    public class NTMenuItem : MenuItem { }
}

namespace NinjaTrader.Gui.Chart
{
    /// <summary>Nothing of this namespace is called; the type only keeps the namespace in existence.</summary>
    public static class NamespacePlaceholder { }
}
