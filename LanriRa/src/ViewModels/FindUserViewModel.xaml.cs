#pragma warning disable 1591

namespace LanriRa.ViewModels {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class FindUserViewModel : global::Xamarin.Forms.ContentPage {
        /// <summary>
        /// Static, so only one callback exists across all instances; each new page clears it, and a
        /// handler must be set after construction.
        /// </summary>
        public static System.Action back; 
		public FindUserViewModel() {
            back = null;
            InitializeComponent();
            //Remove default nav page from view
            NavigationPage.SetHasNavigationBar(this, false); // Hide the TopNavigation
            FocusSearchBox();
        }

        /// <summary>
        /// The short delay lets the previous page release focus first, otherwise the keyboard may
        /// not open on the search box.
        /// </summary>
        async void FocusSearchBox()
        {
            //this await allows us to drop the focus of the previous window
            await System.Threading.Tasks.Task.Delay(100);
            //here we do focus the search box
            searchBox.Focus();
        }

        /// <summary>
        /// Reuses the Search button's command so keyboard submit and tapping share one path.
        /// </summary>
        private void Entry_Completed(object sender, EventArgs e)
        {
            //when the keyboard search button is pushed we call the search user button
            SearchUsername.Command.Execute(null);
        }

        //This function allow us add the back function from the back arrow
        protected override bool OnBackButtonPressed()
        {
            if (back != null)
                back();
            // Returning true always consumes hardware back, so the page never pops itself; leaving
            // only happens through the callback.
            return true;
        }
    }
}

#pragma warning restore 1591
