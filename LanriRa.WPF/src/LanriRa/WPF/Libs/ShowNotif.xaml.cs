/*
 * Shows a small topmost notification window that slides in at the bottom-right of the work area
 * and slides out again. ShowAlert moves it left in 15 steps about 8 ms apart, then arms a 5-second
 * reminder that calls endAlert; a ShowAlert while already shown only restarts that reminder.
 * endAlert cancels the reminder and slides the window back off screen. A left click hides it,
 * shows the main window, invokes the chat and find-user back callbacks and brings the app to the
 * front.
 */
using LanriRa.Libs;
using LanriRa.ViewModels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace LanriRa.WPF.Libs
{
    /// <summary>
    /// Interaction logic for ShowNotif.xaml
    /// </summary>
    public partial class ShowNotif : Window
    {
        private MainWindow window;
        private bool isShowing = false;

        /// <summary>
        /// Work area size is read once, when the window is created.
        /// </summary>
        private int areaWidth = (int)SystemParameters.WorkArea.Width;
        private int areaHeight = (int)SystemParameters.WorkArea.Height;
        Remeinder remeinder = new Remeinder();
        /// <summary>
        /// shownLeft/shownTop is the on-screen (final) position and hiddenLeft/hiddenTop the
        /// off-screen start, just right of the work area.
        /// </summary>
        int shownLeft, shownTop, hiddenLeft, hiddenTop;

        public ShowNotif(MainWindow mainWindow)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.Manual;
            shownLeft = areaWidth - (int)Width;
            // Places the shown window 15 pixels above the bottom of the work area.
            shownTop = areaHeight - (int)Height - 15;
            hiddenLeft = areaWidth;
            hiddenTop = shownTop;
            this.Left = hiddenLeft;
            this.Top = hiddenTop;
            this.ShowInTaskbar = false;
            window = mainWindow;
            this.Cursor = Cursors.Hand;
            Topmost = true;
        }

        public void ShowAlert()
        {

            if (!isShowing)
            {
                // Set before the animation runs, so a second ShowAlert during the slide only
                // resets the reminder.
                isShowing = true;
                this.Dispatcher.Invoke(async () =>
                {
                    // Integer step: for a width of 310, sub is 20, so 15 steps move 300 pixels and
                    // the line after the loop snaps to the exact position.
                    var sub = (hiddenLeft - shownLeft) / 15;
                    for (int i = 0; i < 15; i++)
                    {
                        this.Left -= sub;
                        await Task.Delay(8);
                    }
                    this.Left = shownLeft;
                    remeinder.remeind += endAlert;
                    // After 5000 ms the reminder runs endAlert, unless ShowAlert reset it first.
                    remeinder.setRemeinder(5000, true);
                });
            }
            else
                remeinder.ResetMilisec();
        }
        public void endAlert()
        {
            // Cancelled first so a click or timeout does not leave the reminder armed for a window
            // already hidden.
            remeinder.Cancellation();
            if (isShowing)
            {
                isShowing = false;
                this.Dispatcher.Invoke(async () =>
                {
                    // Same step as in ShowAlert; the final assignment corrects the leftover from
                    // integer division.
                    var sub = (hiddenLeft - shownLeft) / 15;
                    for (int i = 0; i < 15; i++)
                    {
                        this.Left += sub;
                        await Task.Delay(8);
                    }
                    this.Left = hiddenLeft;
                });
            }
        }
        protected override async void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (isShowing)
                endAlert();
            // The main window is shown even when the alert had already slid away.
            window.Show();
            ChatViewModel.back?.Invoke();
            FindUserViewModel.back?.Invoke();
            new BringToFront().show();
            base.OnPreviewMouseLeftButtonDown(e);
        }
    }
}
