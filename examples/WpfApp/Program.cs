using System;
using System.Windows;
using System.Windows.Controls;
using Mode.Metrics;
using Mode.Metrics.Wpf;

namespace WpfApp
{
    /// <summary>A window with a button, a text box and a menu, each click filed by Mode Metrics.</summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            // The stand-in's address from the README, on this machine.
            ModeMetrics.Setup("example-app", "example-key", new ModeOptions { Endpoint = new Uri("http://127.0.0.1:5080/") });

            var menu = new Menu();
            menu.Items.Add(new MenuItem { Header = "_Open" });
            var panel = new StackPanel();
            panel.Children.Add(menu);
            panel.Children.Add(new Button { Name = "save", Content = "Save" });
            panel.Children.Add(new TextBox { Name = "note" });
            app.Run(new Window { Title = "Example", Width = 320, Height = 200, Content = panel });
        }
    }
}
