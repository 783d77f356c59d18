/*
 * Builds the chat page in code, binding its controls to a new ChatModel.
 */
namespace LanriRa.ViewModels {
    using System;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    
    public partial class ChatViewModel : global::Xamarin.Forms.ContentPage {
        
        /// <summary>
        /// Children added later draw on top, so the passcode dialog overlays all three rows.
        /// </summary>
        private void InitializeComponent() {
            Color accentColor = new Color(0.545098066329956, 0.40392157435417175, 0.5372549295425415, 1);

            ChatModel chatModel = new ChatModel();
            Grid pageGrid = new Grid();
            StackLayout headerBar = new StackLayout();
            StackLayout headerContent = new StackLayout();
            Button backButton = new Button();
            Image avatarImage = new Image();
            StackLayout userInfo = new StackLayout();
            Label userNameLabel = new Label();
            Label stateLabel = new Label();
            Button callButton = new Button();
            ScrollView messagesView = new ScrollView();
            StackLayout messagesList = new StackLayout();
            DataTemplate messageTemplate = new DataTemplate();
            StackLayout bottomBar = new StackLayout();
            Grid inputGrid = new Grid();
            StackLayout replyBar = new StackLayout();
            Button replyCloseButton = new Button();
            Label replyLabel = new Label();
            StackLayout textingBar = new StackLayout();
            Button attachButton = new Button();
            LanriRa.Libs.Custom.CostumEditor chatbox = new LanriRa.Libs.Custom.CostumEditor();
            Button sendButton = new Button();
            StackLayout recordingBar = new StackLayout();
            Button stopRecButton = new Button();
            Label recDotLabel = new Label();
            Label recLabel = new Label();
            Label recDurationLabel = new Label();
            Button sendRecButton = new Button();
            StackLayout passcodeDialog = new StackLayout();
            Frame passcodeFrame = new Frame();
            StackLayout passcodeContent = new StackLayout();
            Label passcodeLabel = new Label();
            Entry passcodeEntry = new Entry();
            LanriRa.Libs.EntryAccept.EnglishChar englishChar = new LanriRa.Libs.EntryAccept.EnglishChar();
            Button passcodeOkButton = new Button();
            Button goDownButton = new Button();

            INameScope nameScope = NameScope.GetNameScope(this);
            if (nameScope == null) {
                nameScope = new NameScope();
            }
            NameScope.SetNameScope(this, nameScope);
            void RegisterName(string name, Element element) {
                nameScope.RegisterName(name, element);
                if (element.StyleId == null) element.StyleId = name;
            }
            RegisterName("MessageMenu", this);
            RegisterName("MessegesView", messagesView);
            RegisterName("Chatbox", chatbox);
            RegisterName("SendMessage", sendButton);
            RegisterName("StopRec", stopRecButton);
            RegisterName("codeBox", passcodeEntry);
            RegisterName("codeOk", passcodeOkButton);
            RegisterName("goDown", goDownButton);
            this.MessageMenu = this;
            this.MessegesView = messagesView;
            this.Chatbox = chatbox;
            this.SendMessage = sendButton;
            this.StopRec = stopRecButton;
            this.codeBox = passcodeEntry;
            this.codeOk = passcodeOkButton;
            this.goDown = goDownButton;

            BindingContext = chatModel;

            pageGrid.BackgroundColor = new Color(1, 1, 1, 1);
            pageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            headerBar.SetBinding(VisualElement.IsEnabledProperty, new Binding("dshow"));
            Grid.SetRow(headerBar, 0);
            headerBar.Orientation = StackOrientation.Vertical;
            headerBar.HorizontalOptions = LayoutOptions.FillAndExpand;
            headerBar.VerticalOptions = LayoutOptions.FillAndExpand;
            headerBar.BackgroundColor = accentColor;

            headerContent.Orientation = StackOrientation.Horizontal;
            headerContent.VerticalOptions = LayoutOptions.CenterAndExpand;

            backButton.Text = "«";
            backButton.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button));
            backButton.FontAttributes = FontAttributes.Bold;
            backButton.SetBinding(Button.CommandProperty, new Binding("Back"));
            backButton.BackgroundColor = accentColor;
            headerContent.Children.Add(backButton);

            avatarImage.SetBinding(Image.SourceProperty, new Binding("User.source"));
            avatarImage.WidthRequest = 60.0;
            avatarImage.HeightRequest = 60.0;
            headerContent.Children.Add(avatarImage);

            userInfo.Orientation = StackOrientation.Vertical;
            userInfo.VerticalOptions = LayoutOptions.CenterAndExpand;
            userNameLabel.SetBinding(Label.TextProperty, new Binding("User.person.UserName"));
            userNameLabel.FontAttributes = FontAttributes.Bold;
            userInfo.Children.Add(userNameLabel);
            stateLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
            stateLabel.SetBinding(Label.TextColorProperty, new Binding("stateColor"));
            stateLabel.SetBinding(Label.TextProperty, new Binding("State"));
            userInfo.Children.Add(stateLabel);
            headerContent.Children.Add(userInfo);

            callButton.Text = "📞";
            callButton.TextColor = Color.White;
            callButton.Padding = new Thickness(10, 0, 10, 0);
            callButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            callButton.FontAttributes = FontAttributes.Bold;
            callButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button));
            callButton.SetBinding(Button.CommandProperty, new Binding("Call"));
            callButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("onCall"));
            callButton.SetBinding(VisualElement.BackgroundColorProperty, new Binding("TopColor"));
            headerContent.Children.Add(callButton);
            headerBar.Children.Add(headerContent);
            pageGrid.Children.Add(headerBar);

            messagesView.Scrolled += new EventHandler<ScrolledEventArgs>(MessegesView_Scrolled);
            messagesView.FlowDirection = FlowDirection.RightToLeft;
            messagesView.Rotation = 180.0;
            Grid.SetRow(messagesView, 1);
            Grid.SetColumn(messagesView, 0);
            messagesView.BackgroundColor = new Color(0.9333333373069763, 0.9333333373069763, 0.9333333373069763, 1);
            messagesView.Margin = new Thickness(0, -11, 0, -10);
            messagesList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Omessages"));
            messagesList.SetBinding(VisualElement.IsEnabledProperty, new Binding("dshow"));
            MessageTemplateLoader templateLoader = new MessageTemplateLoader();
            templateLoader.parentValues = new object[] { messageTemplate, messagesList, messagesView, pageGrid, this };
            templateLoader.root = this;
            ((IDataTemplate)messageTemplate).LoadTemplate = new Func<object>(templateLoader.LoadDataTemplate);
            BindableLayout.SetItemTemplate(messagesList, messageTemplate);
            messagesView.Content = messagesList;
            pageGrid.Children.Add(messagesView);

            Grid.SetRow(bottomBar, 2);
            bottomBar.Orientation = StackOrientation.Vertical;
            bottomBar.HorizontalOptions = LayoutOptions.FillAndExpand;
            inputGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inputGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            replyBar.SetBinding(VisualElement.IsEnabledProperty, new Binding("dshow"));
            Grid.SetRow(replyBar, 0);
            replyBar.Orientation = StackOrientation.Horizontal;
            replyBar.HorizontalOptions = LayoutOptions.FillAndExpand;
            replyBar.VerticalOptions = LayoutOptions.CenterAndExpand;
            replyBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("ReplyMes"));
            replyBar.BackgroundColor = Color.LightGray;
            replyCloseButton.Text = "X";
            replyCloseButton.SetBinding(Button.CommandProperty, new Binding("RepClose"));
            replyCloseButton.WidthRequest = 50.0;
            replyCloseButton.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Button));
            replyCloseButton.Padding = new Thickness(0, 0, 0, 2);
            replyCloseButton.TextColor = Color.Red;
            replyCloseButton.FontAttributes = FontAttributes.Bold;
            replyCloseButton.BackgroundColor = Color.Transparent;
            replyBar.Children.Add(replyCloseButton);
            replyLabel.SetBinding(Label.TextProperty, new Binding("RepMes"));
            replyLabel.TextColor = Color.Black;
            replyLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            replyLabel.Padding = new Thickness(5);
            replyBar.Children.Add(replyLabel);
            inputGrid.Children.Add(replyBar);

            textingBar.SetBinding(VisualElement.IsEnabledProperty, new Binding("dshow"));
            Grid.SetRow(textingBar, 1);
            textingBar.Orientation = StackOrientation.Horizontal;
            textingBar.HorizontalOptions = LayoutOptions.FillAndExpand;
            textingBar.VerticalOptions = LayoutOptions.CenterAndExpand;
            textingBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsTexting"));
            attachButton.Text = "📎";
            attachButton.SetBinding(Button.CommandProperty, new Binding("browse"));
            attachButton.WidthRequest = 50.0;
            attachButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button));
            attachButton.Padding = new Thickness(0, 0, 0, 2);
            attachButton.TextColor = Color.White;
            attachButton.FontAttributes = FontAttributes.Bold;
            attachButton.BackgroundColor = accentColor;
            textingBar.Children.Add(attachButton);
            chatbox.TextChanged += new EventHandler<TextChangedEventArgs>(Chatbox_TextChanged);
            chatbox.Keyboard = Keyboard.Chat;
            chatbox.SetBinding(Editor.TextProperty, new Binding("Message"));
            chatbox.HorizontalOptions = LayoutOptions.FillAndExpand;
            chatbox.Placeholder = "Chat";
            textingBar.Children.Add(chatbox);
            sendButton.WidthRequest = 55.0;
            sendButton.SetBinding(Button.TextProperty, new Binding("SendText"));
            sendButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button));
            sendButton.TextColor = Color.White;
            sendButton.FontAttributes = FontAttributes.Bold;
            sendButton.SetBinding(Button.CommandProperty, new Binding("Send"));
            sendButton.Padding = new Thickness(5, 0, 5, 0);
            sendButton.BackgroundColor = accentColor;
            textingBar.Children.Add(sendButton);
            inputGrid.Children.Add(textingBar);

            Grid.SetRow(recordingBar, 1);
            recordingBar.Orientation = StackOrientation.Horizontal;
            recordingBar.HorizontalOptions = LayoutOptions.FillAndExpand;
            recordingBar.VerticalOptions = LayoutOptions.CenterAndExpand;
            recordingBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("isVoiceRec"));
            stopRecButton.Text = "🗑";
            stopRecButton.SetBinding(Button.CommandProperty, new Binding("StopRec"));
            stopRecButton.WidthRequest = 50.0;
            stopRecButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button));
            stopRecButton.Padding = new Thickness(0, 0, 0, 2);
            stopRecButton.TextColor = Color.White;
            stopRecButton.FontAttributes = FontAttributes.Bold;
            stopRecButton.BackgroundColor = accentColor;
            recordingBar.Children.Add(stopRecButton);
            recDotLabel.Text = "●";
            recDotLabel.Padding = new Thickness(10, 0, 0, 0);
            recDotLabel.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            recDotLabel.FontAttributes = FontAttributes.Bold;
            recDotLabel.TextColor = Color.Red;
            recDotLabel.HorizontalOptions = LayoutOptions.Start;
            recDotLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            recordingBar.Children.Add(recDotLabel);
            recLabel.Text = "REC";
            recLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            recLabel.FontAttributes = FontAttributes.Bold;
            recLabel.TextColor = Color.Red;
            recLabel.HorizontalOptions = LayoutOptions.Start;
            recLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            recordingBar.Children.Add(recLabel);
            recDurationLabel.SetBinding(Label.TextProperty, new Binding("RecDuration"));
            recDurationLabel.Padding = new Thickness(5, 0, 0, 0);
            recDurationLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            recDurationLabel.FontAttributes = FontAttributes.Bold;
            recDurationLabel.TextColor = Color.Black;
            recDurationLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
            recDurationLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            recordingBar.Children.Add(recDurationLabel);
            sendRecButton.Text = "►";
            sendRecButton.SetBinding(Button.CommandProperty, new Binding("SendRec"));
            sendRecButton.WidthRequest = 50.0;
            sendRecButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button));
            sendRecButton.Padding = new Thickness(0, 0, 0, 2);
            sendRecButton.TextColor = Color.White;
            sendRecButton.FontAttributes = FontAttributes.Bold;
            sendRecButton.BackgroundColor = accentColor;
            recordingBar.Children.Add(sendRecButton);
            inputGrid.Children.Add(recordingBar);
            bottomBar.Children.Add(inputGrid);
            pageGrid.Children.Add(bottomBar);

            passcodeDialog.SetBinding(VisualElement.IsVisibleProperty, new Binding("showDialog"));
            Grid.SetColumn(passcodeDialog, 0);
            Grid.SetRow(passcodeDialog, 0);
            Grid.SetRowSpan(passcodeDialog, 3);
            passcodeDialog.HorizontalOptions = LayoutOptions.CenterAndExpand;
            passcodeDialog.VerticalOptions = LayoutOptions.CenterAndExpand;
            passcodeFrame.BackgroundColor = new Color(0.8117647171020508, 0.6705882549285889, 0.7254902124404907, 1);
            passcodeFrame.WidthRequest = 200.0;
            passcodeLabel.Text = "Enter a passcode:";
            passcodeLabel.VerticalOptions = LayoutOptions.FillAndExpand;
            passcodeLabel.FontAttributes = FontAttributes.Bold;
            passcodeContent.Children.Add(passcodeLabel);
            passcodeEntry.Placeholder = "PassCode";
            passcodeEntry.SetBinding(Entry.TextProperty, new Binding("passCode"));
            passcodeEntry.HeightRequest = 40.0;
            passcodeEntry.MaxLength = 8;
            passcodeEntry.Completed += new EventHandler(Entry_Completed);
            passcodeEntry.Behaviors.Add(englishChar);
            passcodeContent.Children.Add(passcodeEntry);
            passcodeOkButton.Text = "OK";
            passcodeOkButton.SetBinding(Button.CommandProperty, new Binding("passCodeOk"));
            passcodeOkButton.Padding = new Thickness(10);
            passcodeContent.Children.Add(passcodeOkButton);
            passcodeFrame.Content = passcodeContent;
            passcodeDialog.Children.Add(passcodeFrame);
            pageGrid.Children.Add(passcodeDialog);

            goDownButton.Text = "↧";
            goDownButton.FontAttributes = FontAttributes.Bold;
            goDownButton.WidthRequest = 41.0;
            goDownButton.HeightRequest = 44.0;
            goDownButton.Padding = new Thickness(0, 0, 1, 8);
            goDownButton.HorizontalOptions = LayoutOptions.End;
            goDownButton.VerticalOptions = LayoutOptions.End;
            goDownButton.CornerRadius = 50;
            goDownButton.Margin = new Thickness(0, 0, 20, 10);
            goDownButton.BackgroundColor = accentColor;
            Grid.SetRow(goDownButton, 1);
            goDownButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button));
            goDownButton.TextColor = Color.White;
            goDownButton.SetBinding(Button.CommandProperty, new Binding("Down"));
            goDownButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("isDown"));
            pageGrid.Children.Add(goDownButton);

            Content = pageGrid;
        }
    }
}
