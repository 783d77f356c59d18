using LanriRa.Libs.SharedCode;
using System;
using System.Reflection;
using System.Windows.Forms;

namespace LanriRa.WPF.Libs
{
    /// <summary>
    /// Tray icon whose text shows the app's current job; double-click or Open restores the window.
    /// </summary>
    public class TrayNoti
    {
        NotifyIcon ni = new NotifyIcon();
        private MainWindow form;

        public void start(MainWindow _form)
        {
            form = _form;
            ni.Visible = true;
            ni.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            createMenu(ni);
            ni.Text = StateApp.AppJob;
            ni.DoubleClick +=
                delegate (object sender, EventArgs args)
                {
                    form.Show();
                    form.Activate();
                    form.WindowState = System.Windows.WindowState.Normal;
                };

        }
        public void Setjob(string job)
        {
            ni.Text = job;
        }
        void createMenu(NotifyIcon ni)
        {
            ni.ContextMenu = new ContextMenu();
            ni.ContextMenu.MenuItems.Add("Open", new EventHandler(delegate (object sender, EventArgs args)
            {
                form.Show();
                form.WindowState = System.Windows.WindowState.Normal;
            }));
            ni.ContextMenu.MenuItems.Add("Exit", new EventHandler(delegate (object sender, EventArgs args)
            {
                form.Hide();
                // The flag is set before Close so the main window closes instead of only hiding.
                MainWindow.close = true;
                form.Close();
                ni.Dispose();
            }));
        }
    }
}
