using RalsaVel.Controls;
using RalsaVel.Helper;
using Plugin.Geolocator;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartSurvey : ContentPage
    {
        private int _originalPixelHeight;
        private string _col1Width = "0.5*", _col2Width = "0.5*", _col3Height = "0.5*", _col4Height = "0.5*";

        public StartSurvey()
        {
            InitializeComponent();

            // Each list gets its own template instance so taps in either orientation reach
            // Handle_ItemTapped.
            BindableLayout.SetItemTemplate(listOfChecklists_portrait, CreateChecklistTemplate());
            BindableLayout.SetItemTemplate(listOfChecklists_landscape, CreateChecklistTemplate());

            this.SizeChanged += (sender, e) =>
            {
                // Height greater than width is treated as portrait; a square page falls into the
                // landscape branch.
                if (this.Height > this.Width)
                {
                    _col1Width = "0.5*";
                    _col2Width = "0.5*";
                    _col3Height = "0.5*";
                    _col4Height = "0.5*";
                    lblInstructions.Text = "";
                    // Clearing both lists on every size change drops the old rows before the item
                    // source is rebound for the new orientation.
                    listOfChecklists_portrait.Children.Clear();
                    listOfChecklists_landscape.Children.Clear();
                }
                else
                {
                    _col1Width = "*";
                    _col2Width = "0*";
                    _col3Height = "*";
                    _col4Height = "0*";
                    lblInstructions2.Text = "";
                    listOfChecklists_portrait.Children.Clear();
                    listOfChecklists_landscape.Children.Clear();
                }

                UpdateGrid();
                // Each size change records the new height in pixels, so origHeight passed to the
                // subset binding reflects the latest layout, not only the first.
                _originalPixelHeight = this.GetHeightInPixels();
            };
        }

        private DataTemplate CreateChecklistTemplate()
        {
            return new DataTemplate(() =>
            {
                object style;
                // The page's own "blackText" style wins; the application-wide one is used only
                // when the page has none.
                if (!Resources.TryGetValue("blackText", out style))
                    Application.Current.Resources.TryGetValue("blackText", out style);

                var label = new Label();
                label.SetBinding(Label.TextProperty, "name");
                label.Style = (Style)style;
                label.HorizontalOptions = LayoutOptions.StartAndExpand;
                label.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                label.Padding = new Thickness(0, 10, 0, 10);

                var tapGesture = new TapGestureRecognizer();
                tapGesture.Tapped += Handle_ItemTapped;
                // The tapped row's Checklist is passed through CommandParameter, which
                // Handle_ItemTapped casts back.
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                tapGesture.NumberOfTapsRequired = 1;
                label.GestureRecognizers.Add(tapGesture);

                return label;
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Zero means no size change has run yet, so the height is captured once here as a
            // fallback.
            if (_originalPixelHeight == 0)
                _originalPixelHeight = this.GetHeightInPixels();
        }

        private void UpdateGrid()
        {
            if (this.Height > this.Width)
            {
                layoutPortrait.IsVisible = true;
                layoutLandscape.IsVisible = false;
            }
            else
            {
                layoutPortrait.IsVisible = false;
                layoutLandscape.IsVisible = true;
            }

            this.UpdateNativeFont();
        }

        private void ActionLbl_Tapped(object sender, EventArgs e)
        {
            ActionButton l = (ActionButton)sender;
            if (l.Id == lblQuickAdd.Id)  //quick add
            {
                
            }
            else if (l.Id == lblEmail.Id)  // email
            {
                SurveyData.OpenEmail(null);
            }
            else if (l.Id == lblPhone.Id)  // phone call
            {
                SurveyData.OpenPhone();
            }
            else if (l.Id == lblLaunchMap.Id)  
            {
                App.Instance.MainView.EnterMap();
            }
        }

        private void UpdateNativeFont()
        {
            try
            {
                // This decides the layout by the Orientation property, while UpdateGrid decides by
                // height against width; both set the same visibility.
                if (Orientation == DeviceOrientation.Portrait)
                {
                    layoutPortrait.IsVisible = true;
                    layoutLandscape.IsVisible = false;

                    WorkoutList(layoutPortrait);

                    listOfChecklists_portrait.BindingContext = new {
                        name = Services.Helper.GetNativeLanguageTextOrDefault("STATIC_37", "Select the Checklist you wish to use:"),
                        titles = App.Instance.Active_Survey.Checklists
                    };
                    listOfChecklists_landscape.BindingContext = new
                    {
                        name = Services.Helper.GetNativeLanguageTextOrDefault("STATIC_37", "Select the Checklist you wish to use:"),
                        titles = App.Instance.Active_Survey.Checklists
                    };
                }
                else if (Orientation == DeviceOrientation.Landscape)
                {
                    layoutPortrait.IsVisible = false;
                    layoutLandscape.IsVisible = true;
                    
                    WorkoutList(layoutLandscape);

                   
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user only on UWP and are swallowed silently on other
                // platforms.
                if (Device.RuntimePlatform == Device.UWP)
                {
                    this.DisplayAlert("Error", $"{ex.Message} - {ex.StackTrace}", "Ok");
                }
            }
        }

        private void WorkoutList(Layout layout)
        {
            // A layout not yet measured reports a negative height, so nothing is sized until a
            // real height arrives.
            if (layout.Height < 0) return;

            double actionLblHeight = this.lblQuickAdd.Height;
            lblInstructions.Text = Services.Helper.GetNativeLanguageTextOrDefault("STATIC_37", "Select the Checklist you wish to use:");
            int itemToInclude = App.Instance.Active_Survey.Checklists.Length - 1;
            // Room left for checklists is the layout height minus three action-button heights and
            // the instruction label with its top and bottom margins.
            double availableRoom = layout.Height - (actionLblHeight * 3) - this.lblInstructions.Height - (this.lblInstructions.Margin.Top + this.lblInstructions.Margin.Bottom);
            // Per-row height is 10 of label padding plus about 40 of text, slightly different on
            // UWP. Example: 6 checklists on Android give 6 × 49.99 = 299.94 against the available
            // room.
            double checklistHeights = (Device.RuntimePlatform == Device.UWP ? (10 + 40.01) : (10 + 39.99)) * App.Instance.Active_Survey.Checklists.Length;
            if (checklistHeights > availableRoom)
            {
                lblInstructions.Text = Services.Helper.GetNativeLanguageTextOrDefault("STATIC_38", "Only those checklists that fit on the screen are shown:");
                // we need to fit in the checklists
                itemToInclude = -1;
                int perRowCount = Device.RuntimePlatform == Device.UWP ? 40 : 40;
                for (int i = 0; i < App.Instance.Active_Survey.Checklists.Length; i++)
                {
                    // Counts rows while i+1 rows of 40 still leave room strictly above zero, so
                    // itemToInclude ends as the last index that fits. Example: 130 of room gives
                    // rows at 40, 80 and 120, so index 2 and three checklists are shown.
                    if (availableRoom - ((i + 1) * perRowCount) > 0)
                    {
                        itemToInclude = i;
                    }
                }
            }

            // now we have an index for use.  -1 will just be a blank screen
            if (itemToInclude >= (App.Instance.Active_Survey.Checklists.Length - 1)) // everything fits
            {
                lblInstructions.Text = "";
                // Portrait is told apart from landscape only by comparing heights; a landscape
                // layout of the same height would be treated as portrait.
                if (layout.Height == layoutPortrait.Height)
                    listOfChecklists_portrait.BindingContext = new
                    {
                        name = Services.Helper.GetNativeLanguageTextOrDefault("STATIC_37", "Select the Checklist you wish to use:"),
                        titles = App.Instance.Active_Survey.Checklists
                    };
                else
                {
                    lblInstructions2.Text = "";
                    listOfChecklists_landscape.BindingContext = new
                    {
                        name = Services.Helper.GetNativeLanguageTextOrDefault("STATIC_37", "Select the Checklist you wish to use:"),
                        titles = App.Instance.Active_Survey.Checklists
                    };
                }
            }
            else if (itemToInclude >= 0)
            {
                // Takes the first itemToInclude+1 checklists in their original order; later ones
                // are dropped, not reordered.
                Checklist[] subset = new Checklist[itemToInclude + 1];
                for (int i = 0; i <= itemToInclude; i++)
                    subset[i] = App.Instance.Active_Survey.Checklists[i];
                if (layout.Height == layoutPortrait.Height)
                    listOfChecklists_portrait.BindingContext =
                        new { name = Services.Helper.GetNativeLanguageTextOrDefault("STATIC_37", "Select the Checklist you wish to use:"), titles = subset, origHeight = _originalPixelHeight };
                else
                {
                    lblInstructions2.Text = "Select the Checklist you wish to use:";
                    listOfChecklists_landscape.BindingContext =
                        new { name = Services.Helper.GetNativeLanguageTextOrDefault("STATIC_37", "Select the Checklist you wish to use:"), titles = subset, origHeight = _originalPixelHeight };
                }
            }
        }

        public void Handle_ItemTapped(object sender, System.EventArgs e)
        {
            var tappedGesture = (TapGestureRecognizer)sender;
            // The selection must be stored before the title and page name are built, since both
            // read SelectedChecklist.
            App.Instance.Active_Survey.SelectedChecklist = (Checklist)tappedGesture.CommandParameter;


            App.Instance.MainView.Title = Services.Helper.GetNativeLanguageText(App.Instance.Active_Survey.SelectedChecklist.ChecklistName);

            SubMenu.Title = App.Instance.MainView.Title;
            PageName = "Checklist_" + App.Instance.Active_Survey.SelectedChecklist.ChecklistName;

            // The form is built before the page is popped so the checklist page is ready when it
            // shows.
            SurveyForm.BuildSurveyForm();

            Navigation.PopAsync(false);
        }
    }
}
