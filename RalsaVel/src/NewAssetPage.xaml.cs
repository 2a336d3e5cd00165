/*
 * Builds a form for recording a new asset against one survey_po. It loads the customer group's
 * asset properties, adds three photo slots, and creates a PropertyStackLayout per property whose
 * controls keep Answer and Answered up to date. Choice lists and default values may carry rules
 * written as "{parent|value}child". The constructor parses these rules into relationship lists and
 * defaultValueDict, and picker changes then refill, clear and default other properties through
 * SetDependentDefaultPropertyValues and ClearChildPropertiesForParentProperty. On submit, the
 * answers are checked and written to a JSON file in the asset's photo directory, which is zipped
 * and recorded as a new_asset row. If an answer matches a survey, the page can start it through
 * BeginSurvey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Geolocator.Abstractions;

using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;
using System.ComponentModel;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;
using RalsaVel.Controls;
using RalsaVel.DataRepositories;
using Newtonsoft.Json;
using RalsaVel.Util;

namespace RalsaVel
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class NewAssetPage : ContentPage
    {
        /// <summary>
        /// The row is loaded once in the constructor. Its customer_group_id picks the properties,
        /// and its id and project_id are used again on submit.
        /// </summary>
        private Models.survey_po _survey_po;

        /// <summary>
        /// Holds every layout in build order. Cascades find entries by PropertyName or LineNo and
        /// take the first match; submit walks the whole list.
        /// </summary>
        List<PropertyStackLayout> AnswerLayouts = new List<PropertyStackLayout>();

        /// <summary>
        /// The page-level id names the asset's photo directory, JSON file and zip, and is sent as
        /// the new_asset uuid. Each layout has its own UUID, which names its photo file.
        /// </summary>
        Guid UUID;

        /// <summary>
        /// One parsed default rule: when the property named parent_name is answered with
        /// parent_value, the property that owns the rule is given child_value.
        /// </summary>
        private class DefaultValueParentChild
        {
            public string parent_name { get; set; }
            public string parent_value { get; set; }
            public string child_value { get; set; }
        }

        //For defaults set from another answer
        Dictionary<int, List<DefaultValueParentChild>> defaultValueDict = new Dictionary<int, List<DefaultValueParentChild>>();
        /// <summary>
        /// Each pair is (child property name, parent property name). Item1 is the child and Item2
        /// the parent, and the same pair is never added twice.
        /// </summary>
        private List<Tuple<string, string>> childCascadedRelationships = new List<Tuple<string, string>>();
        /// <summary>
        /// Each pair has the same shape, built from default-value rules instead of cascading
        /// choices.
        /// </summary>
        private List<Tuple<string, string>> defaultValueRelationships = new List<Tuple<string, string>>();

        /// <summary>
        /// This is the size passed to ResizeImage for every preview.
        /// </summary>
        private const int MAX_IMG_DIM = 800;
        /// <summary>
        /// The preview container starts as a square of this size and is resized once a photo is
        /// loaded.
        /// </summary>
        private const int MAX_IMG_VIEW_DIM = 400;
        /// <summary>
        /// The size of the rotate button over the preview.
        /// </summary>
        private const int ROTATE_DIM = 60;

        /// <summary>
        /// Holds the group's properties plus the three added photo entries, sorted by line_no in
        /// the constructor.
        /// </summary>
        List<Models.customer_group_asset_property> cgProps = new List<Models.customer_group_asset_property>();

        /// <summary>
        /// Updated by scrollAll_Scrolled and used to scroll back after a preview resize.
        /// </summary>
        double scrollY;
        /// <summary>
        /// These values match property_type_id. Any id without a layout of its own, including
        /// integer, decimal and currency, falls to the numeric entry.
        /// </summary>
        public enum PropertyType
        {
            INTEGER = 1,
            DECIMAL = 2,
            CHECKBOX = 3,
            CHOICE = 4,
            SINGLE_LINE_OF_TEXT = 5,
            MULTIPLE_LINES_OF_TEXT = 6,
            DATE_AND_TIME = 7,
            DATE_ONLY = 8,
            CURRENCY = 9,
            MULTI_CHOICE = 10,
            IMAGE = 11,
        }

        /// <summary>
        /// Each layout is both the visual block for one property and the holder of its answer
        /// state. Answered raises PropertyChanged so the bound asterisk can hide. Only the choice,
        /// multi-line, single-line and numeric branches set ClearAnswerAction and SetAnswerAction;
        /// for other types ClearAnswer does nothing and SetAnswer returns false.
        /// </summary>
        class PropertyStackLayout : StackLayout, INotifyPropertyChanged
        {
            private bool _answered;

            public Guid UUID { get; set; }
            public string PropertyName { get; set; }
            public int LineNo { get; set; }
            public bool Required { get; set; }

            /// <summary>
            /// Set only by the image handlers. It points at the file that the JSON answer refers to
            /// and that is deleted after zipping.
            /// </summary>
            public string PhotoPath { get; set; }
            public int? PhotoOrientation { get; set; }

            /// <summary>
            /// The format depends on the type: choice text, ";"-joined checks, "YES" or "NO",
            /// DateTime.ToString output, or raw entry text.
            /// </summary>
            public string Answer { get; set; }

            /// <summary>
            /// Holds the base picker items: a leading "" followed by the plain choices, with
            /// cascading entries removed.
            /// </summary>
            public List<String> Choices { get; set; }

            public List<CascChoice> CascChoices { get; set; }

            public Picker Picker { get; set; }

            public Editor Editor { get; set; }

            public Entry Entry { get; set; }
            public string DefaultAnswer { get; set; }
            public int? PropertyType { get; set; }

            //Clear Answer
            public Action ClearAnswerAction;

            //Set Answer
            public Func<string, bool> SetAnswerAction;

            /// <summary>
            /// The event is raised only on a real change, so setting the same value twice leaves
            /// the bound asterisk alone.
            /// </summary>
            public bool Answered
            {
                get { return _answered; }
                set
                {
                    if (_answered != value)
                    {
                        _answered = value;
                        RaisePropertyChanged("Answered");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public void ClearAnswer()
            {
                ClearAnswerAction?.Invoke();
            }

            public bool SetAnswer(string answer)
            {
                // Returns false when no setter was installed, which tells the caller that the
                // control was not updated.
                return SetAnswerAction?.Invoke(answer) ?? false;
            }
        }

        /// <summary>
        /// Holds one cascading picker entry: child_value becomes an extra item while the property
        /// named parent_name has the answer parent_value.
        /// </summary>
        class CascChoice
        {
            public string parent_name { get; set; }
            public string parent_value { get; set; }
            public string child_value { get; set; }
        }

        /// <summary>
        /// Builds a divider, a heading (with an asterisk when the property is required) and a
        /// control chosen by property_type_id, then wires the control's events into the layout's
        /// answer. defaultAnswer is used only by the choice, multi-line, single-line, checkbox and
        /// numeric branches. The new layout is not in AnswerLayouts yet while it is built.
        /// </summary>
        PropertyStackLayout GetLayoutForProperty(Models.customer_group_asset_property prop, string defaultAnswer = null)
        {
            PropertyStackLayout sl = new PropertyStackLayout
            {
                UUID = Guid.NewGuid(),
                PropertyName = prop.name,
                LineNo = prop.line_no,
                Required = prop.required_to_save,
                Orientation = StackOrientation.Vertical,
                Answered = false,
                PropertyType = prop.property_type_id,
                DefaultAnswer = defaultAnswer,
                HorizontalOptions = new LayoutOptions { Alignment = LayoutAlignment.Fill }
            };

            sl.Children.Add(new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromHex("#473293"),
            });

            //Question Heading
            StackLayout qHeadingLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            // The asterisk's visibility is bound to the inverted Answered, so it shows only while
            // the question is unanswered.
            if (sl.Required)
            {
                var requiredLabel = new Label
                {
                    TextColor = Color.Red,
                    Text = "*",
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
                };

                requiredLabel.BindingContext = sl;
                requiredLabel.SetBinding(Label.IsVisibleProperty, "Answered", BindingMode.Default, new Converters.BoolToOppositeConverter());

                qHeadingLayout.Children.Add(requiredLabel);
            }

            qHeadingLayout.Children.Add(new Label
            {
                Text = prop.name.Trim(),
                FontFamily = "GalanoGrotesque",
                TextColor = Color.FromHex("#DF5145"),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            });

            sl.Children.Add(qHeadingLayout);

            // For photos, the layout shows camera, sketch and file buttons spaced by expanding box
            // views, then a preview with a rotate button over it. All three buttons save to the
            // same file named by the layout's UUID.
            if (prop.property_type_id == (int)PropertyType.IMAGE)
            {
                //Image property

                var statusLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };

                statusLayout.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.StartAndExpand });

                ActionButton actionButton = new ActionButton
                {
                    Text = '\uF030'.ToString(),
                    FontSize = 25,
                    WidthRequest = 55,
                    HeightRequest = 55,
                    RoundedCornerRadius = 30,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                };
                statusLayout.Children.Add(actionButton);

                statusLayout.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.StartAndExpand });

                ActionButton scribbleButton = new ActionButton
                {
                    Text = '\uF044'.ToString(),
                    FontSize = 25,
                    WidthRequest = 55,
                    HeightRequest = 55,
                    RoundedCornerRadius = 30,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                };
                statusLayout.Children.Add(scribbleButton);

                statusLayout.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.StartAndExpand });

                ActionButton libButton = new ActionButton
                {
                    Text = '\uF15B'.ToString(),
                    FontSize = 25,
                    WidthRequest = 55,
                    HeightRequest = 55,
                    RoundedCornerRadius = 30,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                };
                statusLayout.Children.Add(libButton);

                statusLayout.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.StartAndExpand });
                sl.Children.Add(statusLayout);

                // The image fills the container, and the rotate button is placed from the image's
                // own size so it stays in the image's bottom-right corner.
                RelativeLayout rl = new RelativeLayout
                {
                    WidthRequest = MAX_IMG_VIEW_DIM,
                    HeightRequest = MAX_IMG_VIEW_DIM
                };

                Image img = new Image
                {
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = new LayoutOptions { Alignment = LayoutAlignment.Center }
                };

                rl.Children.Add(img, Constraint.RelativeToParent((parent) => 0), Constraint.RelativeToParent((parent) => 0),
                    Constraint.RelativeToParent((parent) => parent.Width), Constraint.RelativeToParent((parent) => parent.Height));

                // PhotoPath is still null for a new layout, so the button starts hidden and is
                // shown by the handlers once a photo exists.
                RoundedCornerLabel rotateAction = new RoundedCornerLabel
                {
                    IsVisible = ((sl.PhotoPath != null)),
                    Style = (Xamarin.Forms.Style)Xamarin.Forms.Application.Current.Resources["buttonIcon"],
                    Text = FontAwesomeUnicodeValues.sync_alt,
                    HeightRequest = ROTATE_DIM,
                    WidthRequest = ROTATE_DIM,
                    VerticalOptions = new LayoutOptions { Alignment = LayoutAlignment.End },
                    HorizontalOptions = new LayoutOptions { Alignment = LayoutAlignment.End },
                };

                // For an image laid out at 400×300, the button sits at x 340 and y 240 with a size
                // of 60×60.
                rl.Children.Add(rotateAction, Constraint.RelativeToView(img, (parent, sibling) => {
                    return sibling.Width - ROTATE_DIM;
                }), Constraint.RelativeToView(img, (parent, sibling) => {
                    return sibling.Height - ROTATE_DIM;
                }), Constraint.RelativeToView(img, (parent, sibling) => {
                    return ROTATE_DIM;
                }), Constraint.RelativeToView(img, (parent, sibling) => {
                    return ROTATE_DIM;
                }));


                // Sizes the container and image to half the resized image's dimensions; for
                // example, 800×600 gives 400×300. The scroll handler is detached so the relayout
                // cannot overwrite scrollY, and the page is scrolled back without animation after
                // 100 ms. Because the async lambda is stored as an Action, callers carry on
                // without waiting for the scroll to finish.
                Action<int, int> resizeContainers = (async (int w, int h) =>
                {
                    scrollAll.Scrolled -= scrollAll_Scrolled;

                    int divby = 2;

                    rl.WidthRequest = w / divby;
                    rl.HeightRequest = h / divby;

                    img.WidthRequest = w / divby;
                    img.HeightRequest = h / divby;

                    await Task.Delay(100);

                    await scrollAll.ScrollToAsync(0, scrollY, false);

                    scrollAll.Scrolled += scrollAll_Scrolled;

                });

                // If the file cannot be read or resized, the placeholder image is shown instead.
                if (sl.PhotoPath != null)
                {
                    try
                    {
                        byte[] inputFileByte = AppSingleton.Instance.FileToByteArray(sl.PhotoPath);

                        ResizeImageResult compressedImg = AppSingleton.Instance.ResizeImage(inputFileByte, MAX_IMG_DIM);
                        resizeContainers(compressedImg.width, compressedImg.height);
                        img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));
                    }
                    catch (Exception exc)
                    {
                        img.Source = "placeholder.png";
                    }
                }
                else
                {
                    img.Source = "placeholder.png";
                }

                rotateAction.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() =>
                    {
                        // A tap before any photo exists is ignored.
                        if (string.IsNullOrEmpty(sl.PhotoPath))
                        {
                            return;
                        }

                        // Rotates the stored file itself 90 degrees clockwise and saves it over
                        // the same path as JPEG, then rebuilds the preview from that file.
                        string fixedPath = AppSingleton.Instance.FixLibraryPathiOS(sl.PhotoPath);

                        using SKBitmap src = SKBitmap.Decode(fixedPath);
                        using SKBitmap rotated = Rotate(src, 90); //Rotate CW

                        AppSingleton.Instance.SaveSKBitmapToPath(rotated, SKEncodedImageFormat.Jpeg, fixedPath);

                        byte[] inputFileByte = AppSingleton.Instance.FileToByteArray(sl.PhotoPath);

                        ResizeImageResult compressedImg = AppSingleton.Instance.ResizeImage(inputFileByte, MAX_IMG_DIM);
                        resizeContainers(compressedImg.width, compressedImg.height);

                        img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));
                    })
                });

                sl.Children.Add(rl);

                // The camera writes full size at quality 100, into the page's relative photo
                // directory, under the layout's UUID. A retake therefore targets the same name.
                actionButton.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        try
                        {
                            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                            {
                                Directory = AppSingleton.Instance.GetRelativePhotoDirectory(UUID.ToString()),
                                Name = sl.UUID.ToString() + ".jpg",
                                CompressionQuality = 100,
                                PhotoSize = PhotoSize.Full,
                            });

                            if (file != null)
                            {
                                string photoPath = file.Path;
                                // On Android the capture is moved into the absolute photo
                                // directory. Any earlier photo at the target is deleted first, and
                                // the camera's copy is deleted afterwards.
                                if (Device.RuntimePlatform == Device.Android)
                                {
                                    //Copy to private external storage and delete original 
                                    string absDir = AppSingleton.Instance.GetAbsolutePhotoDirectory(UUID.ToString());
                                    string absPath = Path.Combine(absDir, sl.UUID.ToString() + ".jpg");

                                    AppSingleton.Instance.DeleteFile(absPath);
                                    AppSingleton.Instance.CopyFile(file.Path, absPath);
                                    photoPath = absPath;

                                    AppSingleton.Instance.DeleteFile(file.Path);
                                }

                                sl.PhotoPath = photoPath;
                                // The orientation is read from the saved file and later sent with
                                // the answer.
                                sl.PhotoOrientation = AppSingleton.Instance.GetImageOrientation(photoPath);
                                sl.Answered = true;

                                byte[] inputFileByte = AppSingleton.Instance.FileToByteArray(photoPath);

                                ResizeImageResult compressedImg = AppSingleton.Instance.ResizeImage(inputFileByte, MAX_IMG_DIM);

                                resizeContainers(compressedImg.width, compressedImg.height);

                                img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));

                                sl.PhotoPath = photoPath;
                                rotateAction.IsVisible = true;
                            }
                        }
                        catch (TaskCanceledException) { }
                        catch (MediaPermissionException)
                        {
                            await DisplayAlert("Camera Permission Required", "Whoops! It looks like this app doesn't have permission to use your camera. Please go to Settings on your device and allow this app to use your camera. Otherwise, you can take a picture with the regular camera app, and use the File button to load it into the checklist.", "Ok");
                        }
                        catch (Exception exc)
                        {
                            throw exc;
                        }
                    })
                });

                // The sketch starts from the current photo when there is one; otherwise it starts
                // blank.
                scribbleButton.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        SketchPage sp = null;

                        if (sl.PhotoPath != null)
                        {
                            sp = new SketchPage(sl.PhotoPath);
                        }
                        else
                        {
                            sp = new SketchPage((string)null);
                        }

                        // When the sketch is saved, its bytes are written over this layout's photo
                        // file in the absolute directory, and the orientation is recorded as 0.
                        SketchSavedEventHandler sketch_handler = (async (s, a) =>
                        {
                            string absDir = AppSingleton.Instance.GetAbsolutePhotoDirectory(UUID.ToString());

                            string photoName = sl.UUID.ToString() + ".jpg";

                            string absPath = Path.Combine(absDir, photoName);

                            AppSingleton.Instance.DeleteFile(absPath);
                            AppSingleton.Instance.SaveBytesToPath(a.data, absPath);

                            string photoPath = absPath;

                            sl.PhotoPath = photoPath;
                            sl.Answered = true;

                            byte[] inputFileByte = AppSingleton.Instance.FileToByteArray(photoPath);

                            ResizeImageResult compressedImg = AppSingleton.Instance.ResizeImage(inputFileByte, MAX_IMG_DIM);

                            resizeContainers(compressedImg.width, compressedImg.height);

                            img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));

                            sl.PhotoPath = photoPath;
                            sl.PhotoOrientation = 0;
                            rotateAction.IsVisible = true;
                        });

                        // Each tap builds a new SketchPage, so each page has exactly one handler.
                        sp.SketchSaved += sketch_handler;

                        await Navigation.PushModalAsync(sp);
                    })
                });

                // Asks the photo picker to rotate the picked image, then copies the result into
                // the asset's directory under the layout's UUID.
                libButton.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        try
                        {
                            MediaFile file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                            {
                                RotateImage = true
                            });

                            if (file != null)
                            {
                                // The orientation is read from the picked file before the copy.
                                var imageOrientation = AppSingleton.Instance.GetImageOrientation(file.Path);

                                string absDir = AppSingleton.Instance.GetAbsolutePhotoDirectory(UUID.ToString());

                                string photoName = sl.UUID.ToString() + ".jpg";

                                string absPath = Path.Combine(absDir, photoName);

                                AppSingleton.Instance.DeleteFile(absPath);
                                AppSingleton.Instance.CopyFile(file.Path, absPath);

                                string photoPath = absPath;

                                sl.PhotoPath = photoPath;
                                sl.PhotoOrientation = imageOrientation;
                                sl.Answered = true;

                                byte[] inputFileByte = AppSingleton.Instance.FileToByteArray(photoPath);

                                ResizeImageResult compressedImg = AppSingleton.Instance.ResizeImage(inputFileByte, MAX_IMG_DIM);

                                resizeContainers(compressedImg.width, compressedImg.height);

                                img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));

                                sl.PhotoPath = photoPath;
                                rotateAction.IsVisible = true;
                            }
                        }
                        catch (Exception exc)
                        {
                            throw exc;
                        }
                    })
                });
            }
            else if (prop.property_type_id == (int)PropertyType.CHOICE)
            {
                // The leading "" lets index 0 mean "no answer". For example,
                // "A;B;{Type|Pump}Impeller" becomes ["", "A", "B", "{Type|Pump}Impeller"] before
                // the cascading entries are separated out.
                List<String> choices = new List<String>() { "" };

                choices.AddRange(prop.choices.Split(';').ToList<String>());

                // An entry counts as cascading only if it contains "{", "}" and "|". In the
                // example, "{Type|Pump}Impeller" gives parent Type, value Pump and child Impeller,
                // and it is removed from the plain list.
                List<String> cascChoices = choices.Where((c) => c.Contains("{") && c.Contains("}") && c.Contains("|")).ToList();

                sl.CascChoices = new List<CascChoice>();

                foreach (var cc in cascChoices)
                {
                    int i1 = cc.IndexOf("{");
                    int i2 = cc.IndexOf("}");

                    // The text between the braces is split on "|": part 0 is the parent's name and
                    // part 1 the value it must have. The text after "}" is the item to add.
                    string[] parent_info = cc.Substring(i1 + 1, i2 - (i1 + 1)).Split('|');

                    string parent_col = parent_info[0];
                    string parent_value = parent_info[1];

                    string child_value = cc.Substring(i2 + 1);

                    sl.CascChoices.Add(new CascChoice
                    {
                        parent_name = parent_col,
                        parent_value = parent_value,
                        child_value = child_value
                    });

                    // Remove drops the first equal string, which is this entry.
                    choices.Remove(cc);
                }

                sl.Choices = choices;

                sl.Picker = new Picker
                {
                    Title = "Tap to Answer"
                };

                sl.Picker.ItemsSource = choices;
                // Each selection stores the item and marks the question answered when the item is
                // not empty. A non-empty answer refills every other choice picker that has entries
                // keyed on this property.
                sl.Picker.SelectedIndexChanged += (s, a) =>
                {
                    string item = (string)sl.Picker.SelectedItem;
                    sl.Answer = item;
                    sl.Answered = !string.IsNullOrEmpty(sl.Answer);

                    if (sl.Answered)
                    {
                        //For each question currently being populated that is choice AND cascading for this question, repopulate
                        var cascadablePickers = AnswerLayouts.Where((c) => (c.UUID != sl.UUID) && (c.PropertyType == (int)PropertyType.CHOICE)).ToList();

                        foreach (var cPicker in cascadablePickers)
                        {
                            //Does this picker have a choice that goes with the one just selected???
                            var choicesForThatPicker = cPicker.CascChoices.Where((c) => (c.parent_name == prop.name)).ToList();

                            if (choicesForThatPicker.Any())
                            {
                                //Choices for the cascadable picker
                                var initialChoices = cPicker.Choices.ToList();

                                //Filtered for the correct value of the referenced property
                                var secondChoices = choicesForThatPicker.Where((c) => (c.parent_name == prop.name) && (c.parent_value == sl.Answer)).Select((c) => c.child_value).ToList();

                                initialChoices.AddRange(secondChoices);

                                cPicker.Picker.ItemsSource = initialChoices;
                            }
                        }
                    }

                    // This runs for empty answers too, so clearing the picker also resets
                    // dependent defaults and cascaded children.
                    SetDependentDefaultPropertyValues(sl.PropertyName, sl.Answer);
                    ClearChildPropertiesForParentProperty(sl.PropertyName);
                };

                sl.Children.Add(sl.Picker);

                // A default is used only if it matches a choice exactly. Setting SelectedItem
                // raises the handler above, so the default becomes the answer and cascades to
                // layouts built earlier.
                if (!string.IsNullOrEmpty(defaultAnswer))
                {
                    if (choices.Any(c => c == defaultAnswer))
                    {
                        sl.Picker.SelectedItem = choices.First(c => c == defaultAnswer);
                    }
                }

                // Clearing selects index 0 (""), and through the handler this also clears the
                // question's dependents.
                sl.ClearAnswerAction = () =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        sl.Picker.SelectedIndex = 0;
                    });
                };

                sl.SetAnswerAction = (answer) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        sl.Picker.SelectedItem = answer;
                    });

                    return true;
                };
            }
            else if (prop.property_type_id == (int)PropertyType.MULTI_CHOICE)
            {
                // For multi-choice, one checkbox is created per ";"-separated value. This type has
                // no default and no Clear or Set action.
                string[] valuesList = prop.choices.Split(';');

                var checkboxes = new List<Checkbox>();

                // Joins checked boxes in list order. For example, with B and C checked, the loop
                // gives ";B;C" and the Substring gives "B;C". With none checked the answer is ""
                // and the question is unanswered.
                Action dataChanged = () =>
                {
                    string answer = "";
                    foreach (var cb in checkboxes.Where((z) => z.IsChecked))
                    {
                        answer = answer + ";" + cb.Text;
                    }

                    if (answer != "")
                    {
                        answer = answer.Substring(1);
                    }

                    sl.Answer = answer;
                    sl.Answered = !string.IsNullOrEmpty(sl.Answer);
                };

                foreach (var value in valuesList)
                {
                    Checkbox cb = new Checkbox
                    {
                        Text = value,
                        IsChecked = false
                    };

                    checkboxes.Add(cb);
                    cb.CheckedChanged += (s, a) =>
                    {
                        dataChanged();
                    };

                    sl.Children.Add(cb);
                }
            }
            else if (prop.property_type_id == (int)PropertyType.MULTIPLE_LINES_OF_TEXT)
            {
                Editor e = new Editor
                {
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Editor)),
                    HeightRequest = 100,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                sl.Editor = e;

                e.TextChanged += (s, a) =>
                {
                    sl.Answer = e.Text;
                    sl.Answered = !string.IsNullOrEmpty(sl.Answer);
                };

                sl.Children.Add(e);

                sl.Answer = "";
                sl.Answered = false;

                if (!string.IsNullOrEmpty(defaultAnswer))
                {
                    e.Text = defaultAnswer;
                }

                sl.ClearAnswerAction = () =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        e.Text = "";
                    });
                };

                sl.SetAnswerAction = (answer) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        e.Text = answer;
                    });

                    return true;
                };
            }
            else if (prop.property_type_id == (int)PropertyType.DATE_AND_TIME)
            {
                // The date and time type starts answered as today at 12:00:00, so a required date
                // never blocks submit.
                DatePicker dp = new DatePicker
                {
                    HorizontalOptions = LayoutOptions.Start
                };

                TimePicker tp = new TimePicker
                {
                    HorizontalOptions = LayoutOptions.Start,

                };

                DateTime d = DateTime.Today;
                sl.Answer = new DateTime(d.Year, d.Month, d.Day, 12, 0, 0).ToString();
                sl.Answered = true;

                // Parses the string just written with the same culture, then splits it into the
                // two pickers.
                DateTime initialDt = DateTime.Parse(sl.Answer);

                dp.Date = initialDt.Date;
                tp.Time = initialDt.TimeOfDay;

                // Combines the picked date with the picked time of day and stores the result via
                // ToString. For example, a date of 2 March with a time of 14:30 gives 2 March
                // 14:30.
                Action AnswerChanged = () =>
                {
                    DateTime dt = dp.Date;

                    dt = dt.Add(tp.Time);

                    sl.Answer = dt.ToString();
                    sl.Answered = !string.IsNullOrEmpty(sl.Answer);
                };

                dp.DateSelected += (s, a) =>
                {
                    AnswerChanged();
                };

                // A change of time is caught through PropertyChanged on TimeProperty.
                tp.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == TimePicker.TimeProperty.PropertyName)
                    {
                        AnswerChanged();
                    }
                };

                sl.Children.Add(dp);
                sl.Children.Add(tp);
            }
            else if (prop.property_type_id == (int)PropertyType.DATE_ONLY)
            {
                DatePicker dp = new DatePicker
                {
                    HorizontalOptions = LayoutOptions.Center
                };
                
                // The date-only type starts answered as today at midnight. Each selection stores
                // the new date's ToString.
                DateTime d = DateTime.Today;
                sl.Answer = d.ToString();
                sl.Answered = true;

                dp.Date = d.Date;
                
                dp.DateSelected += (s, a) =>
                {
                    sl.Answer = a.NewDate.ToString();
                    sl.Answered = !string.IsNullOrEmpty(sl.Answer);
                };

                sl.Children.Add(dp);
            }
            else if (prop.property_type_id == (int)PropertyType.SINGLE_LINE_OF_TEXT)
            {
                // The handler is attached before the default text is set, so assigning the default
                // raises TextChanged and makes it the answer.
                Entry e = new Entry
                {
                    Text = "",
                    FontFamily = "GalanoGrotesque",
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Entry)),
                    Margin = new Thickness(0, 0, 0, 0)

                };
                sl.Entry = e;

                e.TextChanged += (s, a) =>
                {
                    sl.Answer = e.Text;
                    sl.Answered = !string.IsNullOrEmpty(sl.Answer);
                };

                sl.Children.Add(e);

                // The answer is reset here and is then replaced only if a default or user text
                // follows.
                sl.Answer = "";
                sl.Answered = false;

                if (!string.IsNullOrEmpty(defaultAnswer))
                {
                    e.Text = defaultAnswer;
                }

                sl.ClearAnswerAction = () =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        e.Text = "";
                    });
                };

                sl.SetAnswerAction = (answer) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        e.Text = answer;
                    });

                    return true;
                };
            }
            else if (prop.property_type_id == (int)PropertyType.CHECKBOX)
            {
                // Two checkboxes act as a Yes/No pair, centred by expanding spacers.
                StackLayout radiogroup = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };

                radiogroup.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.StartAndExpand });
                var cbYes = new Checkbox { Text = "Yes", FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
                radiogroup.Children.Add(cbYes);
                radiogroup.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.StartAndExpand });
                var cbNo = new Checkbox { Text = "No", FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
                radiogroup.Children.Add(cbNo);
                radiogroup.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.StartAndExpand });

                // Each box sets the other to its opposite, so unchecking Yes checks No and the
                // reverse. After any change the answer is "YES" or "NO" and the question counts as
                // answered.
                cbYes.CheckedChanged += (s, a) =>
                {
                    cbNo.IsChecked = !a.IsChecked;

                    sl.Answer = (cbYes.IsChecked ? "YES" : "NO");
                    sl.Answered = true;
                };
                cbNo.CheckedChanged += (s, a) =>
                {
                    cbYes.IsChecked = !a.IsChecked;

                    sl.Answer = (cbYes.IsChecked ? "YES" : "NO");
                    sl.Answered = true;
                };

                sl.Children.Add(radiogroup);

                // Stays unanswered until a box is ticked. A default of yes or true, or of no or
                // false, in any case, ticks one box and answers it; any other default leaves it
                // unanswered.
                sl.Answer = "";
                sl.Answered = false;

                //defaultAnswer 
                if (!string.IsNullOrEmpty(sl.DefaultAnswer))
                {
                    if (sl.DefaultAnswer.Equals("yes", StringComparison.OrdinalIgnoreCase) || sl.DefaultAnswer.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        cbYes.IsChecked = true;
                    }
                    else if(!string.IsNullOrEmpty(sl.DefaultAnswer) && (sl.DefaultAnswer.Equals("no", StringComparison.OrdinalIgnoreCase) || sl.DefaultAnswer.Equals("false", StringComparison.OrdinalIgnoreCase)))
                    {
                        cbNo.IsChecked = true;
                    }
                    // IsChecked raises no CheckedChanged, so a ticked default is made the answer here.
                    sl.Answered = cbYes.IsChecked || cbNo.IsChecked;
                    sl.Answer = sl.Answered ? (cbYes.IsChecked ? "YES" : "NO") : "";
                }
            }
            else
            {
                // Numeric fallback: any type not matched above, including integer, decimal and
                // currency, gets a numeric-keyboard entry. It behaves like the single-line entry:
                // the default is written through TextChanged, and Clear and Set change the text on
                // the main thread.
                Entry e = new Entry
                {
                    Text = "",
                    FontFamily = "GalanoGrotesque",
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Entry)),
                    Keyboard = Keyboard.Numeric,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                sl.Entry = e;

                e.TextChanged += (s, a) =>
                {
                    sl.Answer = e.Text;
                    sl.Answered = !string.IsNullOrEmpty(sl.Answer);
                };

                sl.Children.Add(e);

                sl.Answered = false;
                sl.Answer = "";

                //defaultAnswer
                if (!string.IsNullOrEmpty(defaultAnswer))
                {
                    e.Text = defaultAnswer;
                }

                sl.ClearAnswerAction = () =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        e.Text = "";
                    });
                };

                sl.SetAnswerAction = (answer) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        e.Text = answer;
                    });

                    return true;
                };
            }

            return sl;
        }

        /// <summary>
        /// Clears every child whose cascading choices refer to this parent, then repeats for each
        /// child's own children. For example, with pairs (Model, Make) and (Part, Model), clearing
        /// Make clears Model and then Part. The child's default dependents are cleared too.
        /// </summary>
        void ClearChildPropertiesForParentProperty(string parent_property_name)
        {
            if (childCascadedRelationships.Any(c => c.Item2 == parent_property_name))
            {
                //This is a parent cascadable
                var childProperties = new List<string>();

                foreach (var r in childCascadedRelationships.Where(c => c.Item2 == parent_property_name).ToList())
                {
                    var s = AnswerLayouts.FirstOrDefault(c => c.PropertyName == r.Item1);

                    if (s != null)
                    {
                        s.Answer = "";
                        s.Answered = false;
                        s.ClearAnswer();
                        SetDependentDefaultPropertyValues(s.PropertyName, null);
                    }

                    childProperties.Add(r.Item1);
                }

                foreach (var child in childProperties)
                {
                    ClearChildPropertiesForParentProperty(child);
                }
            }
        }

        /// <summary>
        /// Clears properties whose defaults depend on this parent, repeating down the chain, then
        /// fills each dependent whose rule matches. A null value is matched as "".
        /// </summary>
        void SetDependentDefaultPropertyValues(string parent_name, string parent_value)
        {
            // Treating null as "" means a rule such as "{Type|}X" applies when Type is cleared.
            if (parent_value == null)
                parent_value = "";

            //Clears values of dependent properties
            var defaultValuePropertyRelationships = defaultValueRelationships.Where(c => c.Item2 == parent_name).ToList();

            // Every dependent is cleared first, even when it has no rule for the new value, so a
            // stale default never survives a parent change.
            foreach (var r in defaultValuePropertyRelationships)
            {
                var pStack = AnswerLayouts.FirstOrDefault(c => c.PropertyName == r.Item1);

                if (pStack != null)
                {
                    pStack.Answer = "";
                    pStack.Answered = false;
                    pStack.ClearAnswer();
                    SetDependentDefaultPropertyValues(pStack.PropertyName, null);
                }
            }

            // For each property that has rules, the first rule matching both the parent's name and
            // its value wins. The property is found by the line_no key, not by name.
            foreach (var dv in defaultValueDict)
            {
                if (dv.Value.Any(c => c.parent_name == parent_name && c.parent_value == parent_value))
                {
                    var dVR = dv.Value.First(c => c.parent_name == parent_name && c.parent_value == parent_value);

                    var pStack = AnswerLayouts.FirstOrDefault(c => c.LineNo == dv.Key);

                    if (pStack != null)
                    {
                        // Answer and Answered are set directly so the model is current straight
                        // away. The control follows on the main thread, and only for types that
                        // have a SetAnswerAction.
                        pStack.Answer = dVR.child_value;
                        pStack.Answered = true;

                        pStack.SetAnswer(dVR.child_value);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the survey_po, which must exist because First throws otherwise, along with the
        /// group's properties. It then parses the rules and builds one layout per property, in line
        /// order.
        /// </summary>
        public NewAssetPage (int survey_po_id)
        {
            InitializeComponent ();

            lock (SQLiteRepository.DbLockObject)
            {
                _survey_po = AppSingleton.Instance.SQLiteDB.conn.Table<Models.survey_po>().Where(c => c.id == survey_po_id).First();
            }

            UUID = Guid.NewGuid();

            lock (SQLiteRepository.DbLockObject)
            {
                cgProps = AppSingleton.Instance.SQLiteDB.conn.Table<Models.customer_group_asset_property>().Where(c => c.customer_group_id == _survey_po.customer_group_id).ToList();
            }

            //Add and order photo requests
            int i = -4;
            // The loop runs for i = -4, -3 and -2, which adds "Photo #1" to "Photo #3" with those
            // ids and line numbers. Only Photo #1 is required.
            int j = 1;
            while (i < -1)
            {
                cgProps.Add(new Models.customer_group_asset_property
                {
                    id = i,
                    line_no = i,
                    name = "Photo #" + j,
                    customer_group_id = _survey_po.customer_group_id,
                    property_type_id = (int?)PropertyType.IMAGE,
                    required_to_save = i == -4
                });

                j++;
                i++;
            }

            // The negative line numbers put the photo slots ahead of any property with a higher
            // line number.
            cgProps = cgProps.OrderBy(c => c.line_no).ToList();

            //Cascadable Choices
            var cascProps = cgProps.Where((c) => !string.IsNullOrEmpty(c.choices)).Select((c) => new { line_no = c.line_no, name = c.name, choices = c.choices }).ToList();

            // Only properties whose choices contain "{", "}" and "|" are scanned, and each
            // matching entry yields a (child, parent) pair.
            foreach (var propertyCascadingChoice in cascProps)
            {
                if (propertyCascadingChoice.choices.Contains("{") && propertyCascadingChoice.choices.Contains("}") && propertyCascadingChoice.choices.Contains("|"))
                {
                    //Has cascadable choices!
                    foreach(var cc in propertyCascadingChoice.choices.Split(';'))
                    {
                        if (cc.Contains("{") && cc.Contains("}") && cc.Contains("|"))
                        {
                            // A malformed entry is skipped silently. For example, "}x{a|b" puts
                            // "}" before "{", so Substring throws and the entry is ignored.
                            try
                            {
                                int i1 = cc.IndexOf("{");
                                int i2 = cc.IndexOf("}");

                                string[] parent_info = cc.Substring(i1 + 1, i2 - (i1 + 1)).Split('|');

                                string parent_col = parent_info[0];

                                if(!childCascadedRelationships.Any((r) => r.Item1 == propertyCascadingChoice.name && r.Item2 == parent_col))
                                {
                                    //This is a new relationship, add it
                                    childCascadedRelationships.Add(
                                        new Tuple<string, string>(propertyCascadingChoice.name, parent_col));
                                }
                            }
                            catch (Exception exc)
                            {

                            }
                        }
                    }
                }
            }

            //Default Values

            var defaultValues = cgProps.Where((c) => !string.IsNullOrEmpty(c.default_value)).Select((c) => new { line_no = c.line_no, name = c.name, default_value = c.default_value }).ToList();

            Dictionary<int, string> defaultValuesWithoutCascadability = new Dictionary<int, string>();

            // Each default is either a plain value or a set of rules.
            foreach (var propertyDefaultValue in defaultValues)
            {
                // A default containing any one of "{", "}" or "|" takes the rule path. Only
                // segments with all three are parsed, so a value like "a|b" is neither a rule nor
                // a plain default.
                if (propertyDefaultValue.default_value.Contains("{") || propertyDefaultValue.default_value.Contains("}") || propertyDefaultValue.default_value.Contains("|"))
                {
                    //Has default rules!
                    foreach (var dv in propertyDefaultValue.default_value.Split(';'))
                    {
                        if (dv.Contains("{") && dv.Contains("}") && dv.Contains("|"))
                        {
                            try
                            {
                                int i1 = dv.IndexOf("{");
                                int i2 = dv.IndexOf("}");

                                string[] parent_info = dv.Substring(i1 + 1, i2 - (i1 + 1)).Split('|');

                                string parent_col = parent_info[0];
                                string parent_value = parent_info[1];
                                string child_value = dv.Substring(i2 + 1);

                                // Rules are keyed by the owning property's line_no, which
                                // SetDependentDefaultPropertyValues uses to find its layout.
                                if (!defaultValueDict.ContainsKey(propertyDefaultValue.line_no))
                                {
                                    defaultValueDict.Add(propertyDefaultValue.line_no, new List<DefaultValueParentChild>());
                                }

                                defaultValueDict[propertyDefaultValue.line_no].Add(new DefaultValueParentChild
                                {
                                    parent_name = parent_col,
                                    parent_value = parent_value,
                                    child_value = child_value
                                });

                                if (!defaultValueRelationships.Any((r) => r.Item1 == propertyDefaultValue.name && r.Item2 == parent_col))
                                {
                                    //This is a new relationship, add it
                                    defaultValueRelationships.Add(
                                        new Tuple<string, string>(propertyDefaultValue.name, parent_col));
                                }
                            }
                            catch (Exception exc)
                            {

                            }

                        }
                    }
                }
                else
                {
                    // Plain defaults are keyed by line_no, and Add throws if two properties share
                    // one.
                    defaultValuesWithoutCascadability.Add(propertyDefaultValue.line_no, propertyDefaultValue.default_value);
                }
            }

            // Layouts are built in sorted order, each added to AnswerLayouts and then shown.
            foreach (var prop in cgProps)
            {
                string defaultAnswer = null;

                if (defaultValuesWithoutCascadability.ContainsKey(prop.line_no))
                {
                    defaultAnswer = defaultValuesWithoutCascadability[prop.line_no];
                }

                PropertyStackLayout sl = GetLayoutForProperty(prop, defaultAnswer);

                AnswerLayouts.Add(sl);

                layoutSurvey.Children.Add(sl);
            }
        }
        /// <summary>
        /// Draws the bitmap rotated into a new bitmap. For 90 degrees and an 800×600 source, the
        /// target is 600×800. The canvas moves right by 600 and turns clockwise, so the point (x,
        /// y) lands at (600 − y, x), which is inside the target.
        /// </summary>
        private static SKBitmap Rotate(SKBitmap bmp, int degrees)
        {
            // The bitmap that the rotated source is drawn into
            SKBitmap rotatedBitmap = null;

            // Code to account for 90/270 degrees being orthogonal
            if (degrees % 180 != 0)
            {
                rotatedBitmap = new SKBitmap(bmp.Height, bmp.Width, false);
            }
            else
            {
                rotatedBitmap = new SKBitmap(bmp.Width, bmp.Height, false);
            }

            using (var surface = new SKCanvas(rotatedBitmap))
            {
                // Code to account for 90/270 degrees being orthogonal
                if (degrees % 180 != 0)
                    // Translate so that the new image will draw in bounds
                    surface.Translate(rotatedBitmap.Width, 0);

                // Rotate the original image
                surface.RotateDegrees(degrees);

                // Draw the original image onto the new one
                surface.DrawBitmap(bmp, 0, 0);
            }

            return rotatedBitmap;
        }

        /// <summary>
        /// Records the offset that resizeContainers scrolls back to.
        /// </summary>
        void scrollAll_Scrolled(object sender, ScrolledEventArgs e)
        {
            scrollY = e.ScrollY;
        }

        /// <summary>
        /// Validates the form and packages the answers and photos into a zip with a new_asset row.
        /// It then offers a matching survey or returns to the previous page.
        /// </summary>
        private async void btnSubmit_Clicked(object sender, EventArgs e)
        {
            bool req_failed = false;

            foreach (var al in AnswerLayouts)
            {
                // A hidden layout never blocks submit, even when it is required and unanswered.
                if (!al.Answered && al.Required && al.IsVisible)
                {
                    req_failed = true;
                    break;
                }
            }

            if (req_failed)
            {
                await DisplayAlert("Whoops!", "You must answer all the required questions. They are marked with a red asterisk.", "Ok");
                return;
            }

            // create_time is in milliseconds since the epoch and is shared with the JSON copy.
            Models.new_asset n_asset = new Models.new_asset
            {
                uuid = UUID.ToString(),
                customer_group_id = _survey_po.customer_group_id,
                create_time = DateTimeUtil.GetMillisSinceEpoch(),
                survey_po_id = _survey_po.id
            };

            // The email comes from the single stored user row.
            var serialized_new_asset = new serialized_new_asset
            {
                uuid = UUID.ToString(),
                email = AppSingleton.Instance.SQLiteDB.GetUser().email,
                customer_group_id = _survey_po.customer_group_id,
                create_time = n_asset.create_time,
                answers = new List<serialized_new_asset_answer>(),
                survey_po_id = _survey_po.id,
            };

            // On any other platform, platform is left unset.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    serialized_new_asset.platform = "iOS";
                    break;

                case Device.Android:
                    serialized_new_asset.platform = "Android";
                    break;
            }

            // Only answered layouts are serialised, each carrying its own UUID, line number, photo
            // path, orientation and answer text.
            foreach (var al in AnswerLayouts.Where(c => c.Answered).ToList())
            {
                var serialAnswer = new serialized_new_asset_answer
                {
                    uuid = al.UUID.ToString(),
                    line_no = al.LineNo,
                    photo_path = al.PhotoPath,
                    photo_orientation = al.PhotoOrientation,
                    answer_string = al.Answer
                };

                serialized_new_asset.answers.Add(serialAnswer);
            }

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(serialized_new_asset);

            // The JSON goes into the same per-asset directory as the photos, and it must be
            // written before compression so the zip includes it.
            string jsonFilePath = System.IO.Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(UUID.ToString()), UUID.ToString() + ".json");

            AppSingleton.Instance.WriteJsonFile(json, jsonFilePath);

            // The zip is named after the page UUID and placed in the photo root, and that path is
            // stored on the row.
            AppSingleton.Instance.CompressFolder(AppSingleton.Instance.GetAbsolutePhotoDirectory(UUID.ToString()), System.IO.Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(""), UUID.ToString() + ".zip"));
            

            n_asset.zip_path = System.IO.Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(""), UUID.ToString() + ".zip");

            AppSingleton.Instance.SQLiteDB.conn.InsertSafe(n_asset);

            //Remove temporary image files
            var tempImgPaths = serialized_new_asset.answers.Where((c) => !string.IsNullOrEmpty(c.photo_path)).Select((c) => c.photo_path).ToList();

            // The photo files are deleted only after zipping, so the zip keeps its copies.
            foreach (var filePath in tempImgPaths)
            {
                string fixedLibraryPath = AppSingleton.Instance.FixLibraryPathiOS(filePath);
                AppSingleton.Instance.DeleteFile(fixedLibraryPath);
            }

            //Find survey_id from project_asset_id
            List<Models.project_asset_property_value_survey> avs = null;
            // Finds rows for this project that link a property's value to a survey.
            lock (SQLiteRepository.DbLockObject)
            {
                avs = AppSingleton.Instance.SQLiteDB.conn.Table<Models.project_asset_property_value_survey>().Where(c => c.project_id == _survey_po.project_id).ToList();
            }

            int survey_id = 0;

            // Layouts are checked in order, and the first answer whose line number and exact value
            // match a row gives the survey_id. A survey_id of 0 means no match.
            foreach (var answer in AnswerLayouts.Where((c) => !string.IsNullOrEmpty(c.Answer)).ToList())
            {
                var customer_group_value = avs.FirstOrDefault((c) => c.customer_group_asset_property_line_no == answer.LineNo && c.value == answer.Answer);

                if(customer_group_value != null)
                {
                    survey_id = customer_group_value.survey_id;
                    break;
                }
            }

            Models.survey s = null;
            if (survey_id > 0)
            {
                lock (SQLiteRepository.DbLockObject)
                {
                    s = AppSingleton.Instance.SQLiteDB.conn.Table<Models.survey>().Where(z => z.id == survey_id).FirstOrDefault();
                }
            }

            if (s != null)
            {
                var continueToSurvey = await DisplayAlert("Thank you!", "Thank you for adding this asset. Your response indicates this asset may require a " + s.name + " response. Do you want to start this checklist now?", "Yes", "No");

                if (continueToSurvey)
                {
                    await BeginSurvey(_survey_po, s.id.Value, UUID.ToString());
                }
                else
                {
                    // Uploads start and the page is popped only when no survey is started.
                    // BeginSurvey replaces the main page instead.
                    await Service.UploadService.StartUploads();
                    await Navigation.PopAsync();
                }
            }
            else
            {
                await DisplayAlert("Thank you!", "Thank you for adding this asset!", "Ok");
                await Service.UploadService.StartUploads();
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Creates the visit and one answer per question, using each question's default; "[today]"
        /// is resolved by format. This replaces the main page, so this page is not popped and
        /// uploads are not started here. AssetPage begins a listed asset's checklist through it
        /// with the asset's line number.
        /// </summary>
        internal static async Task BeginSurvey(Models.survey_po survey_po, long survey_id, string new_asset_uuid, int? asset_line_no = null)
        {
            // First throws if the survey row does not exist.
            Models.survey selected_survey = null;
            lock (SQLiteRepository.DbLockObject)
            {
                selected_survey = AppSingleton.Instance.SQLiteDB.conn.Table<Models.survey>().Where(c => c.id == survey_id).First();
            }

            //First, create survey 
            Position l = Service.LocationService.LastKnownPosition;

            // If no position is known yet, l is null and both start coordinates are stored as
            // null.
            Models.ralsavel_visit_survey visitSurvey = new Models.ralsavel_visit_survey()
            {
                uuid = System.Guid.NewGuid().ToString(),
                survey_po_id = survey_po.id,
                survey_id = selected_survey.id.Value,
                survey_name = selected_survey.name,

                install_city = survey_po.install_city,
                install_state = survey_po.install_state,
                formatted_address = survey_po.formatted_address,

                start_datetime = DateTimeUtil.GetMillisSinceEpoch(),
                start_lat = (decimal?)l?.Latitude,
                start_lon = (decimal?)l?.Longitude,
                total_questions = selected_survey.question_count,
                is_cancelled = false,
                location_id = survey_po.location_id,
                new_asset_uuid = new_asset_uuid,
                asset_line_no = asset_line_no
            };

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    visitSurvey.platform = "iOS";
                    break;

                case Device.Android:
                    visitSurvey.platform = "Android";
                    break;
            }

            // The visit row is inserted before its answers, which refer to it by uuid.
            AppSingleton.Instance.SQLiteDB.conn.InsertSafe(visitSurvey);


            List<Models.survey_question> selected_questions = null;
            lock (SQLiteRepository.DbLockObject)
            {
                selected_questions = AppSingleton.Instance.SQLiteDB.conn.Table<Models.survey_question>().Where(c => c.survey_id == selected_survey.id).ToList();
            }

            foreach (Models.survey_question sq in selected_questions)
            {
                Models.ralsavel_visit_survey_answer visitAnswer = new Models.ralsavel_visit_survey_answer()
                {
                    uuid = System.Guid.NewGuid().ToString(),
                    ralsavel_visit_survey_uuid = visitSurvey.uuid,
                    survey_question_id = sq.id.Value,
                    seq_num = sq.seq_num,
                    question_text = sq.text,
                };

                // "[today]" becomes today's date at midnight for DateOnly questions and the
                // current time for DateTime questions. Any other default is copied as is.
                if (sq.format == "DateOnly" && sq.default_answer == "[today]")
                {
                    visitAnswer.answer_string = DateTime.Today.ToString();
                }
                else if (sq.format == "DateTime" && sq.default_answer == "[today]")
                {
                    visitAnswer.answer_string = DateTime.Now.ToString();
                }
                else
                {
                    // A null default is stored as "", so every question has an answer row.
                    visitAnswer.answer_string = sq.default_answer ?? "";
                }

                AppSingleton.Instance.SQLiteDB.conn.InsertSafe(visitAnswer);
            }

            // The new root shows the survey menu in the flyout and the survey page as detail, both
            // built from the same visit uuid.
            var nav = new NavigationPage(new MainFlyoutPage(new SurveyMenuItemPage(visitSurvey.uuid),
                 new SurveyPage(new SurveyMenuItemPage(visitSurvey.uuid), visitSurvey, selected_survey, survey_po), selected_survey.name, "slideout.png"));

            App.Instance.SetMainPage(nav);
        }
    }
}
