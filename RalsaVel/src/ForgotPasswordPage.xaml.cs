/*
 * Collects an email address, asks AuthService to send a password for it, and reports the outcome
 * in an alert. A loading overlay covers the page while the request is awaited. On success the page
 * pops itself and then raises PasswordRequested with the email it submitted. Cancel simply pops
 * the page.
 */
using System;
using RalsaVel.Service;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForgotPasswordPage : ContentPage
    {
        /// <summary>
        /// Raised only on a successful request, after the page has left the navigation stack.
        /// </summary>
        public event PasswordRequestedEventHandler PasswordRequested;

        public ForgotPasswordPage(string initText)
        {
            InitializeComponent();

            // A null argument leaves whatever text the XAML gives the field.
            if (initText != null)
                txtEmail.Text = initText;
        }

        void ShowLoadingOverlay()
        {
            layoutLoading.IsVisible = true;
            aiLoading.IsRunning = true;
        }

        void HideLoadingOverlay()
        {
            aiLoading.IsRunning = false;
            layoutLoading.IsVisible = false;
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            ShowLoadingOverlay();

            var resultType = await AuthService.RequestPassword(txtEmail.Text);

            HideLoadingOverlay();

            // A result outside these three cases shows no alert and leaves the page open.
            switch (resultType)
            {
                case AuthService.RequestPasswordResultType.SUCCESS:
                    await DisplayAlert("Password Sent", "Email sent! Make sure to check your spam folder if you don't see it.", "Ok");
                    await Navigation.PopAsync();

                    // The event fires only after the user dismisses the alert and the pop
                    // completes.
                    PasswordRequested?.Invoke(this, new PasswordRequestedEventArgs() { email = txtEmail.Text });
                    break;

                case AuthService.RequestPasswordResultType.EMAIL_NOT_FOUND:
                    await DisplayAlert("Email Not Found", "This email address is not in our database.", "Ok");
                    break;

                case AuthService.RequestPasswordResultType.ERROR:
                    await DisplayAlert("Whoops!", "The server is not available right now. Please check your internet connection and try again.", "Ok");
                    break;
            }
        }

        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
    }
}
