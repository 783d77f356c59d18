/*
 * Puts an icon in the notification area for the main window, with the app's current job as its
 * hover text: StateApp.AppJob at start, then whatever Setjob passes. Double-click and the Open
 * menu item bring the window back. Exit closes the window and removes the icon. start must run
 * first, because the handlers use the window it stores.
 */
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
        NotifyIcon notifyIcon = new NotifyIcon();
        private MainWindow form;

        public void start(MainWindow _form)
        {
            form = _form;
            notifyIcon.Visible = true;
            // The icon is the one associated with the running assembly's own file.
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            createMenu(notifyIcon);
            notifyIcon.Text = StateApp.AppJob;
            notifyIcon.DoubleClick +=
                delegate (object sender, EventArgs args)
                {
                    form.Show();
                    // Double-click also gives the window focus, while the Open menu item only
                    // shows it.
                    form.Activate();
                    form.WindowState = System.Windows.WindowState.Normal;
                };

        }
        public void Setjob(string job)
        {
            notifyIcon.Text = job;
        }
        void createMenu(NotifyIcon notifyIcon)
        {
            notifyIcon.ContextMenu = new ContextMenu();
            notifyIcon.ContextMenu.MenuItems.Add("Open", new EventHandler(delegate (object sender, EventArgs args)
            {
                form.Show();
                form.WindowState = System.Windows.WindowState.Normal;
            }));
            notifyIcon.ContextMenu.MenuItems.Add("Exit", new EventHandler(delegate (object sender, EventArgs args)
            {
                form.Hide();
                // The flag is set before Close so the main window closes instead of only hiding.
                MainWindow.close = true;
                form.Close();
                // Disposing the icon removes it from the notification area once the app closes.
                notifyIcon.Dispose();
            }));
        }
    }
}
