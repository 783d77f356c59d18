/*
 * Builds in code the view tree for one chat message row and returns its outer Grid as the template
 * root. LoadDataTemplate first creates every view, then attaches a name scope to the outer grid
 * and registers three named children in it. Next it sets each view's values and bindings and nests
 * the views from the inside out, ending in a rotated Frame inside a three-column grid. Data
 * bindings read properties of the row's own item. Command bindings read commands from the
 * BindingContext of the element that root resolves as "MessageMenu". Taps and clicks on the frame
 * both go to root's TapGestureRecognizer_Tapped.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace LanriRa.ViewModels {

    public partial class ChatViewModel : ContentPage {

        private sealed partial class MessageTemplateLoader {

            /// <summary>
            /// Each call makes a fresh set of views and bindings, so no control is shared between
            /// rows. The result is typed object but is always the outer Grid.
            /// </summary>
            internal object LoadDataTemplate() {
                Grid grid = new Grid();
                Frame frame = new Frame();
                StackLayout frameStack = new StackLayout();
                Button replyButton = new Button();
                Button fileButton = new Button();
                Grid innerGrid = new Grid();
                Button replyIconButton = new Button();
                StackLayout messageStack = new StackLayout();
                Label topLabel = new Label();
                Label messageLabel = new Label();
                ProgressBar progressBar = new ProgressBar();
                StackLayout infoStack = new StackLayout();
                Label timeLabel = new Label();
                Label deliveryLabel = new Label();
                Button menuButton = new Button();
                Button fileMenuButton = new Button();

                // The scope hangs on this row's grid, so the names "del", "butT" and "butF"
                // resolve within one row, and the same names repeated in other rows do not
                // collide. StyleId is filled only when empty, so it mirrors the registered name
                // without overwriting a value already there.
                INameScope nameScope = new NameScope();
                NameScope.SetNameScope(grid, nameScope);
                nameScope.RegisterName("del", deliveryLabel);
                if (deliveryLabel.StyleId == null) deliveryLabel.StyleId = "del";
                nameScope.RegisterName("butT", menuButton);
                if (menuButton.StyleId == null) menuButton.StyleId = "butT";
                nameScope.RegisterName("butF", fileMenuButton);
                if (fileMenuButton.StyleId == null) fileMenuButton.StyleId = "butF";

                // Looked up once per row and used as the explicit binding Source for every command
                // below. The command paths start with "BindingContext." so they read the commands
                // from that element's context rather than from the message item.
                object messageMenu = root.FindByName("MessageMenu");

                // The row's AutomationId follows the item's "userid" value.
                grid.SetBinding(Element.AutomationIdProperty, new Binding("userid"));
                // Star widths split the width in proportion. With .2*, 7* and .2* the total is
                // 7.4, so the middle column gets about 94.6% and each side column about 2.7%.
                ColumnDefinition leftColumn = new ColumnDefinition();
                leftColumn.SetValue(ColumnDefinition.WidthProperty, new GridLengthTypeConverter().ConvertFromInvariantString(".2*"));
                grid.ColumnDefinitions.Add(leftColumn);
                ColumnDefinition middleColumn = new ColumnDefinition();
                middleColumn.SetValue(ColumnDefinition.WidthProperty, new GridLengthTypeConverter().ConvertFromInvariantString("7*"));
                grid.ColumnDefinitions.Add(middleColumn);
                ColumnDefinition rightColumn = new ColumnDefinition();
                rightColumn.SetValue(ColumnDefinition.WidthProperty, new GridLengthTypeConverter().ConvertFromInvariantString(".2*"));
                grid.ColumnDefinitions.Add(rightColumn);
                RowDefinition gridRow = new RowDefinition();
                gridRow.SetValue(RowDefinition.HeightProperty, new GridLengthTypeConverter().ConvertFromInvariantString("Auto"));
                grid.RowDefinitions.Add(gridRow);

                // A 180 degree rotation turns the frame and all its content upside down. It is a
                // fixed value rather than a binding, so every message row gets it.
                frame.SetValue(VisualElement.RotationProperty, 180d);
                frame.SetBinding(View.HorizontalOptionsProperty, new Binding("horizantalOption"));
                // The negative bottom margin pulls the frame 5 units into the space below it. The
                // 15-unit side margins keep the bubble off the edges.
                frame.SetValue(View.MarginProperty, new Thickness(15d, 10d, 15d, -5d));
                frame.SetValue(Xamarin.Forms.Layout.PaddingProperty, new Thickness(5d));
                frame.SetBinding(VisualElement.BackgroundColorProperty, new Binding("MessageColor"));
                frame.SetValue(Frame.HasShadowProperty, true);
                frame.SetValue(Grid.RowProperty, 0);
                // The column comes from the item's GridNum and always spans two columns. For
                // example, GridNum 0 covers the narrow left column and the wide middle one,
                // leaving the right edge empty, while GridNum 1 covers the middle and the right.
                frame.SetBinding(Grid.ColumnProperty, new Binding("GridNum"));
                frame.SetValue(Grid.ColumnSpanProperty, 2);
                // Touch taps and pointer clicks are routed to the same handler. Both Tapped and
                // Clicked are plain EventHandler events, so one method with an (object, EventArgs)
                // signature serves both.
                TapGestureRecognizer tapRecognizer = new TapGestureRecognizer();
                tapRecognizer.SetValue(TapGestureRecognizer.NumberOfTapsRequiredProperty, 1);
                tapRecognizer.Tapped += root.TapGestureRecognizer_Tapped;
                frame.GestureRecognizers.Add(tapRecognizer);
                ClickGestureRecognizer clickRecognizer = new ClickGestureRecognizer();
                clickRecognizer.SetValue(ClickGestureRecognizer.NumberOfClicksRequiredProperty, 1);
                clickRecognizer.Clicked += root.TapGestureRecognizer_Tapped;
                frame.GestureRecognizers.Add(clickRecognizer);

                frameStack.SetValue(StackLayout.OrientationProperty, StackOrientation.Vertical);
                frameStack.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);

                // Shown only when the item's isReply is true. Its label comes from Reply. It runs
                // RepClick with the item's RepCode, where the other buttons pass MessageCode.
                replyButton.SetBinding(Button.TextProperty, new Binding("Reply"));
                replyButton.SetValue(Button.FontSizeProperty, Device.GetNamedSize(NamedSize.Micro, typeof(Button)));
                replyButton.SetValue(Button.FontAttributesProperty, new FontAttributesConverter().ConvertFromInvariantString("Bold"));
                replyButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("isReply"));
                replyButton.SetValue(Button.PaddingProperty, new Thickness(5d, 15d, 5d, 15d));
                replyButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.RepClick", source: messageMenu));
                replyButton.SetBinding(Button.CommandParameterProperty, new Binding("RepCode"));
                replyButton.SetValue(VisualElement.BackgroundColorProperty, Color.FromRgb(199, 218, 191));
                replyButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
                replyButton.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
                replyButton.SetValue(Button.BorderColorProperty, Color.Transparent);
                frameStack.Children.Add(replyButton);

                // The text and background follow FileState and fileColor, so the button can change
                // its appearance while the item updates. It is visible only when isFile is true,
                // and it passes MessageCode to filePre.
                fileButton.SetBinding(Button.TextProperty, new Binding("FileState"));
                fileButton.SetValue(Button.FontSizeProperty, Device.GetNamedSize(NamedSize.Micro, typeof(Button)));
                fileButton.SetValue(Button.FontAttributesProperty, new FontAttributesConverter().ConvertFromInvariantString("Bold"));
                fileButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("isFile"));
                fileButton.SetValue(Button.PaddingProperty, new Thickness(0d, 15d, 0d, 15d));
                fileButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.filePre", source: messageMenu));
                fileButton.SetBinding(Button.CommandParameterProperty, new Binding("MessageCode"));
                fileButton.SetBinding(VisualElement.BackgroundColorProperty, new Binding("fileColor"));
                fileButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
                fileButton.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
                frameStack.Children.Add(fileButton);

                // Two Auto columns size to their content: the reply icon in column 0 and the
                // message stack in column 1.
                ColumnDefinition iconColumn = new ColumnDefinition();
                iconColumn.SetValue(ColumnDefinition.WidthProperty, new GridLengthTypeConverter().ConvertFromInvariantString("Auto"));
                innerGrid.ColumnDefinitions.Add(iconColumn);
                ColumnDefinition messageColumn = new ColumnDefinition();
                messageColumn.SetValue(ColumnDefinition.WidthProperty, new GridLengthTypeConverter().ConvertFromInvariantString("Auto"));
                innerGrid.ColumnDefinitions.Add(messageColumn);
                RowDefinition innerRow = new RowDefinition();
                innerRow.SetValue(RowDefinition.HeightProperty, new GridLengthTypeConverter().ConvertFromInvariantString("Auto"));
                innerGrid.RowDefinitions.Add(innerRow);

                // No Grid.Column is set here, so the button lands in column 0. Its fixed 30-unit
                // width keeps the icon column narrow. It sends the item's MessageCode to replyCom.
                replyIconButton.SetValue(Button.TextProperty, "↶");
                replyIconButton.SetValue(Button.FontSizeProperty, Device.GetNamedSize(NamedSize.Large, typeof(Button)));
                replyIconButton.SetValue(Button.FontAttributesProperty, new FontAttributesConverter().ConvertFromInvariantString("Bold"));
                replyIconButton.SetValue(VisualElement.WidthRequestProperty, 30d);
                replyIconButton.SetValue(Button.BorderColorProperty, Color.Transparent);
                replyIconButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.replyCom", source: messageMenu));
                replyIconButton.SetBinding(Button.CommandParameterProperty, new Binding("MessageCode"));
                replyIconButton.SetValue(VisualElement.BackgroundColorProperty, Color.Transparent);
                replyIconButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
                replyIconButton.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
                innerGrid.Children.Add(replyIconButton);

                messageStack.SetValue(Grid.ColumnProperty, 1);
                messageStack.SetValue(StackLayout.OrientationProperty, StackOrientation.Vertical);
                messageStack.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);

                // The negative top and bottom margins pull the small gray header label tighter
                // against its neighbours in the stack.
                topLabel.SetValue(View.MarginProperty, new Thickness(0d, -3d, 0d, -8d));
                topLabel.SetValue(Label.FontSizeProperty, 9d);
                topLabel.SetBinding(Label.TextProperty, new Binding("TopMessage"));
                topLabel.SetValue(Label.TextColorProperty, Color.Gray);
                topLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.StartAndExpand);
                messageStack.Children.Add(topLabel);

                messageLabel.SetValue(Label.FontSizeProperty, Device.GetNamedSize(NamedSize.Small, typeof(Label)));
                messageLabel.SetBinding(Label.TextProperty, new Binding("Message"));
                messageLabel.SetValue(Label.TextColorProperty, Color.Black);
                messageLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.CenterAndExpand);
                messageStack.Children.Add(messageLabel);

                // Progress is expected as a fraction, so a PercentDouble of 0.25 shows a
                // quarter-filled bar. The bar only appears while isSending is true.
                progressBar.SetValue(VisualElement.HeightRequestProperty, 10d);
                progressBar.SetBinding(ProgressBar.ProgressProperty, new Binding("PercentDouble"));
                progressBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("isSending"));
                messageStack.Children.Add(progressBar);

                infoStack.SetValue(StackLayout.OrientationProperty, StackOrientation.Horizontal);
                infoStack.SetValue(View.HorizontalOptionsProperty, LayoutOptions.StartAndExpand);

                // The time and delivery labels sit side by side in a horizontal stack, both
                // aligned to the end vertically.
                timeLabel.SetBinding(Label.TextProperty, new Binding("Time"));
                timeLabel.SetValue(Label.FontSizeProperty, 10d);
                timeLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.EndAndExpand);
                infoStack.Children.Add(timeLabel);

                // The label is registered as "del" in this row's scope, and its AutomationId
                // carries the message code. Code can therefore locate it by name within the row
                // and match it to a message by AutomationId.
                deliveryLabel.SetBinding(Element.AutomationIdProperty, new Binding("MessageCode"));
                deliveryLabel.SetBinding(Label.TextProperty, new Binding("Delivery"));
                deliveryLabel.SetValue(Label.FontSizeProperty, 10d);
                deliveryLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.EndAndExpand);
                infoStack.Children.Add(deliveryLabel);
                messageStack.Children.Add(infoStack);

                // IsVisible is fixed to false, so this button appears only if other code changes
                // it, for example after finding it under the name "butT". isText only controls
                // whether it is a tab stop. When invoked it sends the message text itself, not a
                // code, to mesMenu.
                menuButton.SetBinding(VisualElement.IsTabStopProperty, new Binding("isText"));
                menuButton.SetValue(VisualElement.IsVisibleProperty, false);
                menuButton.SetValue(VisualElement.BackgroundColorProperty, Color.Transparent);
                menuButton.SetValue(VisualElement.HeightRequestProperty, 15d);
                menuButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
                menuButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.mesMenu", source: messageMenu));
                menuButton.SetBinding(Button.CommandParameterProperty, new Binding("Message"));
                menuButton.SetValue(Button.BorderColorProperty, Color.Transparent);
                messageStack.Children.Add(menuButton);

                // This button follows the same hidden pattern as the one above, under the name
                // "butF". Its tab stop follows isFile, and it passes MessageCode to mesFileMenu.
                fileMenuButton.SetBinding(VisualElement.IsTabStopProperty, new Binding("isFile"));
                fileMenuButton.SetValue(VisualElement.IsVisibleProperty, false);
                fileMenuButton.SetValue(VisualElement.BackgroundColorProperty, Color.Transparent);
                fileMenuButton.SetValue(VisualElement.HeightRequestProperty, 15d);
                fileMenuButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
                fileMenuButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.mesFileMenu", source: messageMenu));
                fileMenuButton.SetBinding(Button.CommandParameterProperty, new Binding("MessageCode"));
                fileMenuButton.SetValue(Button.BorderColorProperty, Color.Transparent);
                messageStack.Children.Add(fileMenuButton);

                // Nesting runs from the inside out: the message stack goes into the inner grid,
                // the inner grid goes below the reply and file buttons, and that stack becomes the
                // frame's content. Because of the frame's 180 degree rotation, this top-to-bottom
                // order appears reversed on screen unless the container is rotated back.
                innerGrid.Children.Add(messageStack);
                frameStack.Children.Add(innerGrid);
                frame.SetValue(ContentView.ContentProperty, frameStack);
                grid.Children.Add(frame);
                // The bindings stay unresolved until the list sets this grid's BindingContext to a
                // message item. They then flow down to every child.
                return grid;
            }
        }
    }
}
