/*
 * A page that runs the app's data preload once, showing incoming progress messages in a label.
 * After each failed attempt it shows an alert and tries again. On success it stops listening for
 * progress, stores the PreloadData setting as "Y" and hands control to the first page.
 */
using Microsoft.AppCenter.Analytics;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalsaVel.Models;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InitialLoadPage : ContentPage
    {
        /// <summary>
        /// Stops repeat Appearing events from starting a second preload loop.
        /// </summary>
        bool didInit = false;

        public InitialLoadPage()
        {
            InitializeComponent();
        }

        private async void ContentPage_Appearing(object sender, EventArgs e)
        {
            if (didInit)
            {
                return;
            }

            didInit = true;

            Analytics.TrackEvent("Starting data preload");

            MessagingCenter.Instance.Subscribe<PreloadDataProgress>(this, "UploadProgress", (pdp) =>
            {
                // Progress can arrive off the UI thread, so the label update is sent to the main
                // thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.lblDescription.Text = pdp.Message;
                });
            });

            bool succeeded = false;
            // Repeats until a preload reports success, with no limit on attempts.
            while (!succeeded)
            {
                PreloadDataResult result;

                result = await AppSingleton.Instance.PreloadData();
                succeeded = result.Result;
                if (!succeeded)
                {
                    if (result.Message is null)
                    {
                        result.Message = "No message.";
                    }

                    // Long failure messages are cut to their first 200 characters before they go
                    // into the alert.
                    if (result.Message.Length > 200)
                    {
                        result.Message = result.Message.Substring(0, 200);
                    }

                    await DisplayAlert("Whoops!", $"Something went wrong. Please make sure you have an internet connection and try again. Message: {result.Message}", "Try Again");
                    continue;
                }

                Analytics.TrackEvent("Data preload successful");

                MessagingCenter.Instance.Unsubscribe<PreloadDataProgress>(this, "UploadProgress");
                app_settings.SetValue("PreloadData", "Y");
                App.Instance.StartFirstPage();
            }
        }

        void ContentPage_Disappearing(object sender, EventArgs e)
        {
        }
    }
}
