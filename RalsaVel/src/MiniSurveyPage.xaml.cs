/*
 * Shows the saved answers of one past survey and lets each answer be changed. On first appearance
 * the page fetches the survey once through the download service and builds one block per answer:
 * the question, the answer as a tappable photo or a text label, and a button that opens a modal
 * edit page. Edits come back through the edit page's event, are written into the answer model, and
 * are pushed into the stored view found by answer uuid in one of two dictionaries. The last scroll
 * offset is kept from the scroll view's events and restored after an edit or a device rotation. A
 * failed fetch offers a retry that rebuilds from nothing, or leaves the page.
 */
using RalsaVel.Converters;
using RalsaVel.Models;
using RalsaVel.Service;
using RalsaVel.Util;
using Newtonsoft.Json;
using Plugin.DeviceOrientation;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Button = Xamarin.Forms.Button;
using Color = Xamarin.Forms.Color;
using ImageSource = Xamarin.Forms.ImageSource;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MiniSurveyPage : ContentPage
    {
        /// <summary>
        /// Supplies the page title and the visit survey uuid used for the fetch.
        /// </summary>
        private PastSurvey pastSurvey;
        /// <summary>
        /// Colour of the separator lines drawn between answer blocks.
        /// </summary>
        private Color linkColor = Color.FromRgb(14, 122, 254);
        /// <summary>
        /// Appearing can run more than once, so this flag limits loading to the first time.
        /// </summary>
        private bool didInit = false;
        /// <summary>
        /// Maps an answer uuid to its image so a changed photo can swap its source without
        /// rebuilding the list; it holds photo answers only, and only the first image for a given
        /// uuid.
        /// </summary>
        public Dictionary<Guid, Image> AnswerImageDict = new Dictionary<Guid, Image>();
        /// <summary>
        /// Text counterpart of the image map: maps an answer uuid to the label that shows it.
        /// </summary>
        public Dictionary<Guid, Label> AnswerLabelDict = new Dictionary<Guid, Label>();

        public MiniSurveyPage(PastSurvey pastSurvey)
        {
            InitializeComponent();

            this.pastSurvey = pastSurvey;
            // When end_datetime is null the title is just the survey name; otherwise the date is
            // appended after " - ".
            Title = pastSurvey.survey_name + (pastSurvey.end_datetime != null ? " - " + pastSurvey.end_datetime.Value.ToString("M/dd/yyyy") : "");
        }

        private async void ContentPage_Appearing(object sender, EventArgs e)
        {
            // The device-wide orientation event is followed only while the page shows, so it does
            // not keep a closed page alive.
            CrossDeviceOrientation.Current.OrientationChanged += Current_OrientationChanged;
            if (!didInit)
            {
                didInit = true;
                // LoadSurvey is async void, so Appearing returns without waiting for the fetch.
                LoadSurvey();
            }
        }

        private async void LoadSurvey()
        {
            // The spinner shows and the content stays hidden until the fetch finishes or fails.
            aiLoading.IsRunning = true;
            aiLoading.IsVisible = true;
            scrollAll.IsVisible = false;

            try
            {
                // Any exception here or while building the blocks falls through to the catch
                // below.
                var ms = await DownloadService.GetInstance().GetMiniSurvey(pastSurvey.ralsavel_visit_survey_uuid);
                aiLoading.IsRunning = false;
                aiLoading.IsVisible = false;

                // If the user left before the fetch finished, no blocks are built and the content
                // stays hidden.
                if (!_disappeared)
                {
                    scrollAll.IsVisible = true;

                    var firstTime = true;
                    foreach (var a in ms.answers)
                    {
                        // Separators go only between blocks, so three answers get two lines.
                        if (!firstTime)
                        {
                            innerStack.Children.Add(new BoxView()
                            {
                                HeightRequest = 1,
                                BackgroundColor = linkColor,
                                Margin = new Thickness(0, 10, 0, 10)
                            });
                        }

                        //display question
                        innerStack.Children.Add(new Label() { Text = a.question_text, FontFamily = "GalanoGrotesque", TextColor = Color.FromHex("#DF5145"), FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) });

                        if (a.is_photo_question)
                        {
                            var image = new Image() { Source = a.image_source, HorizontalOptions = new LayoutOptions() { Alignment = LayoutAlignment.Center } };
                            // The check keeps the first image stored when two answers share a
                            // uuid.
                            if (!AnswerImageDict.ContainsKey(a.uuid))
                            {
                                AnswerImageDict.Add(a.uuid, image);
                            }
                            // A tap opens a photo browser that loads the photo from the server URL
                            // built from the answer uuid.
                            image.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() =>
                            {
                                var photos = new List<Photo>();
                                photos.Add(new Photo() { URL = WebServiceConstants.URL + "api/surveys/GetRalsaVelAnswerPhoto?uuid=" + a.uuid.ToString(), Title = "Question: " + a.question_text
                                });
                                new PhotoBrowser()
                                {
                                    Photos = photos,
                                    ActionButtonPressed = (index) => {
                                        // Action index 0 shares the same server photo, with
                                        // caching off so it is fetched again.
                                        if(index == 0)
                                        {
                                            AppSingleton.Instance.ShareImage(new UriImageSource(){ Uri = new Uri(WebServiceConstants.URL + "api/surveys/GetRalsaVelAnswerPhoto?uuid=" + a.uuid.ToString()), CachingEnabled = false});
                                        }
                                    }
                                }.Show();
                            })});
                            innerStack.Children.Add(image);
                        }
                        else
                        {
                            var answerLabel = new Label() { Text = a.answer_string, FontFamily = "GalanoGrotesque", FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
                            AnswerLabelDict.Add(a.uuid, answerLabel);
                            innerStack.Children.Add(answerLabel);
                        }

                        var setAnswerButton = new Button()
                        {
                            Text = "Change Answer",
                            TextColor = Color.White,
                            FontFamily = "GalanoGrotesque",
                            CornerRadius = 20,
                            BackgroundColor = Color.FromHex("#DF5145"),
                            HorizontalOptions = LayoutOptions.Fill,
                        };

                        // Photo questions get a different button caption; the click handling is
                        // the same.
                        if (a.is_photo_question)
                        {
                            setAnswerButton.Text = "Change Photo";
                        }

                        setAnswerButton.Clicked += async (s, e) =>
                        {
                            // The edit page gets the whole survey and this answer, and reports
                            // changes through OnAnswerUpdated.
                            var pageToGo = new ChangeAnswerPage(ms, a);
                            pageToGo.OnAnswerUpdated += (se, ar) =>
                            {
                                // The location and answer flags are checked separately, so one
                                // callback can update both.
                                if (ar.LocationUpdated)
                                {
                                    a.adjusted_lat = ar.Lat;
                                    a.adjusted_lon = ar.Lon;
                                }

                                if (ar.AnswerUpdated)
                                {
                                    // A non-empty base64 image marks a photo answer; otherwise the
                                    // new answer string is taken as text.
                                    if (!String.IsNullOrEmpty(ar.Base64Image))
                                    {
                                        ImageSource imageSource = RalsaVel.Util.ImageUtil.ImageSourceFromBase64(ar.Base64Image);
                                        a.image_source = imageSource;
                                        a.base_64_image = ar.Base64Image;

                                        if (AnswerImageDict.ContainsKey(a.uuid))
                                        {
                                            // View updates are posted to the main thread.
                                            Device.BeginInvokeOnMainThread(async () =>
                                            {
                                                // The Scrolled handler is detached while the source
                                                // is swapped, so a scroll raised by the swap does
                                                // not change scrollY; after a 100 ms pause the view
                                                // scrolls back to the saved offset.
                                                scrollAll.Scrolled -= scrollAll_Scrolled;
                                                AnswerImageDict[a.uuid].Source = imageSource;
                                                scrollAll.Scrolled += scrollAll_Scrolled; ;
                                                await Task.Delay(100);
                                                await scrollAll.ScrollToAsync(0, scrollY, false);
                                            });
                                        }
                                    }
                                    else
                                    {
                                        a.answer_string = ar.AnswerString;

                                        if (AnswerLabelDict.ContainsKey(a.uuid))
                                        {
                                            Device.BeginInvokeOnMainThread(async () =>
                                            {
                                                scrollAll.Scrolled -= scrollAll_Scrolled;
                                                var l = AnswerLabelDict[a.uuid];
                                                // A null answer string is shown as empty text.
                                                l.Text = ar.AnswerString ?? "";
                                                l.FontFamily = "GalanoGrotesque";
                                                scrollAll.Scrolled += scrollAll_Scrolled; ;
                                                await Task.Delay(100);
                                                await scrollAll.ScrollToAsync(0, scrollY, false);
                                            });
                                        }
                                    }
                                }
                            };

                            // The edit page is pushed modally on top of this page.
                            await Navigation.PushModalAsync(pageToGo);
                        };
                        innerStack.Children.Add(setAnswerButton);

                        firstTime = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Try Again clears what the failed pass built and calls LoadSurvey again;
                // Nevermind leaves the page.
                if (await DisplayAlert("Whoops!", "There was an issue getting this checklist. It may be an internet connection issue. Do you want to try again?", "Try Again", "Nevermind") == true)
                {
                    // What the failed pass built is cleared, so the retry starts afresh.
                    innerStack.Children.Clear();
                    AnswerImageDict.Clear();
                    AnswerLabelDict.Clear();
                    LoadSurvey();
                }
                else
                {
                    // Pops this page off the navigation stack.
                    await Navigation.PopAsync();
                }
            }
        }

        /// <summary>
        /// Set when the page disappears and never reset here, so a fetch that finishes later builds
        /// nothing.
        /// </summary>
        private bool _disappeared = false;
        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            _disappeared = true;
            CrossDeviceOrientation.Current.OrientationChanged -= Current_OrientationChanged;
        }

        /// <summary>
        /// Last offset reported by the scroll view; it is the target when the scroll position is
        /// restored.
        /// </summary>
        private double scrollY;
        private void scrollAll_Scrolled(object sender, ScrolledEventArgs e)
        {
            scrollY = e.ScrollY;
        }

        private async void Current_OrientationChanged(object sender, Plugin.DeviceOrientation.Abstractions.OrientationChangedEventArgs e)
        {
            // The steps run in order: detach the handler, wait 100 ms for the new layout, scroll
            // back without animation, then reattach, so the restoring scroll does not overwrite
            // scrollY.
            scrollAll.Scrolled -= scrollAll_Scrolled;
            await Task.Delay(100);
            await scrollAll.ScrollToAsync(0, scrollY, false);
            scrollAll.Scrolled += scrollAll_Scrolled;
        }
    }
}
