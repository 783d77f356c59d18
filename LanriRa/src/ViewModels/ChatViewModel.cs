using System;
using LanriRa.Models.DBViewModel;
using Xamarin.Forms;

namespace LanriRa.ViewModels
{
    /// <summary>
    /// The chat page. Its view is built in code (ChatViewModel.InitializeComponent.cs, bubbles in
    /// ChatViewModel.MessageTemplate.cs); the ChatModel created there is its BindingContext.
    /// </summary>
    public partial class ChatViewModel : ContentPage
    {
        /// <summary>
        /// Static, so only one callback exists across all instances; each new page clears it and
        /// its ChatModel sets it again (the WPF notification and the hardware back run it).
        /// </summary>
        public static System.Action back;

        // The named elements of InitializeComponent.
        private ContentPage MessageMenu;
        private ScrollView MessegesView;
        private LanriRa.Libs.Custom.CostumEditor Chatbox;
        private Button SendMessage;
        private Button StopRec;
        private Entry codeBox;
        private Button codeOk;
        private Button goDown;

        public ChatViewModel()
        {
            back = null;
            InitializeComponent();
            //Remove default nav page from view
            NavigationPage.SetHasNavigationBar(this, false); // Hide the TopNavigation
            ((ChatModel)BindingContext).scrollTo = ScrollTo;
        }

        /// <summary>
        /// The list is turned 180 degrees, so ScrollY 0 shows the newest message and the largest
        /// ScrollY the oldest one loaded.
        /// </summary>
        private void MessegesView_Scrolled(object sender, ScrolledEventArgs e)
        {
            ((ChatModel)BindingContext).Scrolled(e.ScrollY, MessegesView.ContentSize.Height - MessegesView.Height);
        }

        private void Chatbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((ChatModel)BindingContext).Typing(e.NewTextValue);
        }

        /// <summary>
        /// Reuses the OK button's command so keyboard submit and tapping share one path.
        /// </summary>
        private void Entry_Completed(object sender, EventArgs e)
        {
            codeOk.Command.Execute(null);
        }

        /// <summary>
        /// A tap on a bubble shows or hides its menu button: "butT" for text bubbles, "butF" for
        /// file bubbles (IsTabStop carries isText / isFile). The names live in the bubble's own
        /// name scope, which FindByName reaches from the tapped frame.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            Element bubble = (Element)sender;
            if (bubble.FindByName("butT") is Button textMenu)
                textMenu.IsVisible = textMenu.IsTabStop && !textMenu.IsVisible;
            if (bubble.FindByName("butF") is Button fileMenu)
                fileMenu.IsVisible = fileMenu.IsTabStop && !fileMenu.IsVisible;
        }

        /// <summary>
        /// Scrolls to the bubble of a message, or to the newest message for Guid.Empty.
        /// </summary>
        private void ScrollTo(Guid code)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Rows just added are laid out first, so their position is known.
                await System.Threading.Tasks.Task.Delay(100);
                if (code == Guid.Empty)
                {
                    _ = MessegesView.ScrollToAsync(0, 0, true);
                    return;
                }
                foreach (View row in ((Layout<View>)MessegesView.Content).Children)
                    if (row.BindingContext is MessageAppModel m && m.MessageCode == code)
                    {
                        _ = MessegesView.ScrollToAsync(row, ScrollToPosition.Center, true);
                        return;
                    }
            });
        }

        //This function allow us add the back function from the back arrow
        protected override bool OnBackButtonPressed()
        {
            if (back != null)
                back();
            return true;
        }

        private sealed partial class MessageTemplateLoader
        {
            /// <summary>
            /// The template's parents, innermost first: the template, the list, the scroll view,
            /// the page grid and the page.
            /// </summary>
            internal object[] parentValues;
            /// <summary>
            /// The page: its name scope gives "MessageMenu", its handlers the bubble taps.
            /// </summary>
            internal ChatViewModel root;
        }
    }
}
