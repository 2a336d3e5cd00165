/*
 * Drives the login screen. The constructor adjusts two sync timestamps, prefills saved credentials
 * from the local SQLite user table and wires the button handlers. Submitting authenticates through
 * AuthService and stores the user. It then either swaps this page for the initial load page when
 * no preload data is recorded, or downloads fresh survey, site and relationship data before
 * swapping in the main flyout page and enabling sync. On any failure the stored password is
 * cleared, a message is shown and the button is re-enabled. The progress subscription made during
 * the downloads is removed in the finally block.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalsaVel.Service;
using RalsaVel.Util;
using RalsaVel.Models;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using System.Linq;
using RalsaVel.DataRepositories;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();

            LastSyncTimeUtil.SetLastSyncTimeForType("pos", 0);

            // .Result blocks the constructor until the async read finishes, since a constructor
            // cannot await; the value is then copied under the other key.
            var lastSyncTime = LastSyncTimeUtil.GetLastSyncTimeForType("orig_survey_asset_relationships").Result;
            LastSyncTimeUtil.SetLastSyncTimeForType("survey_asset_relationships", lastSyncTime);

            //set saved default email if any:
            user u = null;
            // The shared DbLockObject serializes use of the single SQLite connection with any
            // other code that takes the same lock; only the first user row is read.
            lock (SQLiteRepository.DbLockObject)
            {
                u = AppSingleton.Instance.SQLiteDB.conn.Table<user>()
                     .FirstOrDefault();
            }

            if (u != null)
            {
                txtEmail.Text = u.email;
                // A null password means none is saved, as happens after the failure paths in
                // BtnSubmit_Clicked clear it, so only the email is prefilled.
                if (u.password != null)
                {
                    txtPassword.Text = AppSingleton.Instance.DecryptString(u.password);
                }
            }

            btnSubmit.Clicked += BtnSubmit_Clicked;
            btnForgotPassword.Clicked += BtnForgotPassword_Clicked;
            btnSupportEmail.Clicked += BtnSupportEmail_Clicked;

            // Pressing return in the email field moves focus straight to the password field.
            txtEmail.Completed += (s, e) =>
            {
                txtPassword.Focus();
            };
        }

        private async void BtnSupportEmail_Clicked(object sender, EventArgs e)
        {
            SupportPage supportPage = new SupportPage(null, txtEmail.Text);
            await Navigation.PushAsync(supportPage);
        }

        private async void BtnForgotPassword_Clicked(object sender, EventArgs e)
        {
            var forgotPasswordPage = new ForgotPasswordPage(txtEmail.Text);

            // When the forgot-password page raises PasswordRequested, the email entered there is
            // copied back into this page's email field.
            forgotPasswordPage.PasswordRequested += (s, a) =>
            {
                txtEmail.Text = a.email;
            };

            await Navigation.PushAsync(forgotPasswordPage);
        }

        private async void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            // Empty input returns before the button is disabled, so the user can correct the
            // fields and submit again.
            if (String.IsNullOrEmpty(txtEmail.Text) || String.IsNullOrEmpty(txtPassword.Text))
            {
                this.lblProgress.Text = "Please enter your email and password!";
                this.lblProgress.FontAttributes = FontAttributes.Bold;
                return;
            }
            // Disabling the button keeps a second tap from starting another login while this one
            // awaits; each failure path re-enables it.
            btnSubmit.IsEnabled = false;

            Device.BeginInvokeOnMainThread(() =>
            {
                this.lblProgress.TextColor = Color.FromHex("ff6249");
                this.lblProgress.Text = "Logging in…";
                this.lblProgress.FontAttributes = FontAttributes.None;
            });
            // Declared outside the try so the finally block can read it.
            bool needsPreload = false;
            try
            {
                AuthService authSrv = AuthService.GetInstance();
                string token = await authSrv.GetAuthTokenAsync(txtEmail.Text, txtPassword.Text);
                var getNameResult = await authSrv.GetNameForEmail(token, txtEmail.Text);

                AppSingleton.Instance.SQLiteDB.UpdateUser(new user()
                {
                    first_name = getNameResult.firstName,
                    last_name = getNameResult.lastName,
                    email = txtEmail.Text,
                    password = txtPassword.Text,
                });

                // Preload is needed when the "PreloadData" setting is null or empty: for null,
                // ?.Length gives null, ?? turns it into 0, and 0 == 0 is true.
                needsPreload = (app_settings.GetValue("PreloadData")?.Length ?? 0) == 0;

                if (needsPreload)
                {
                    // Inserting the next page beneath this one and then popping replaces the login
                    // page, so back navigation cannot return to it. The return skips the
                    // downloads, and the finally block then skips unsubscribing because nothing
                    // was subscribed.
                    this.Navigation.InsertPageBefore(new InitialLoadPage(), this);
                    await this.Navigation.PopAsync();
                    return;
                }

                DownloadService downSrv = DownloadService.GetInstance();

                Device.BeginInvokeOnMainThread(() =>
                {
                    this.lblProgress.TextColor = Color.FromHex("ff6249");
                    this.lblProgress.Text = "One sec… getting some quick updates…";
                });

                // Each "UploadProgress" message sent during the downloads below replaces the label
                // text on the main thread.
                MessagingCenter.Instance.Subscribe<PreloadDataProgress>(this, "UploadProgress", (pdp) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.lblProgress.Text = pdp.Message;
                    });
                });
                await downSrv.GetAllSurveysAsync();

                Device.BeginInvokeOnMainThread(() =>
                {
                    this.lblProgress.Text = "Retrieving updated site list";
                });
                await downSrv.GetAllPOsAsync();

                Device.BeginInvokeOnMainThread(() =>
                {
                    this.lblProgress.Text = "Retrieving updated site asset list";
                });
                // The app mode decides whether relationship data is fetched together with its
                // assets or without them.
                if (AppSingleton.Instance.AppMode == AppModeType.RalsaVel)
                {
                    await downSrv.GetSurveyAssetRelationshipsAsync();
                }
                else
                {
                    await downSrv.GetSurveyAssetRelationshipsWithoutAssetsAsync();
                }

                // Uses the same insert-then-pop replacement, and sync is enabled only after the
                // main page is in place.
                this.Navigation.InsertPageBefore(new MainFlyoutPage(new POMenuItemPage(), new POsPage(), "Vantage Point - Site List", "slideout.png"), this);
                await this.Navigation.PopAsync();
                App.Instance.EnableSync(true);
            }
            catch (AuthService.ConnectionException cex)
            {
                // On a connection failure the saved password is cleared so it is not prefilled
                // next time, and the exception's own message is shown. Errors while clearing it
                // are swallowed so the label and button are still reset.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        user u = null;
                        lock (SQLiteRepository.DbLockObject)
                        {
                            u = AppSingleton.Instance.SQLiteDB.conn.Table<user>()
                                 .FirstOrDefault();
                        }

                        if (u != null)
                        {
                            u.password = null;
                            AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(u);
                        }
                    }
                    catch (Exception) { }

                    lblProgress.Text = cex.Message;
                    btnSubmit.IsEnabled = true;
                });
            }
            catch (AuthService.AuthFailedException ex)
            {
                // An authentication failure also empties the password field and focuses it for
                // re-entry. The return below still runs the finally block.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        user u = null;
                        lock (SQLiteRepository.DbLockObject)
                        {
                            u = AppSingleton.Instance.SQLiteDB.conn.Table<user>()
                                 .FirstOrDefault();
                        }

                        if (u != null)
                        {
                            u.password = null;
                            AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(u);
                        }
                    }
                    catch (Exception) { }
                    this.lblProgress.Text = ex.Message;
                    txtPassword.Text = "";

                    //focus on password control now
                    txtPassword.Focus();
                    btnSubmit.IsEnabled = true;
                });
                return;
            }
            catch (Exception ex)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Unexpected errors are logged before the stored password is cleared and a
                    // fixed message is shown.
                    await IAppSingleton.CreateLog("LoginPage_BtnSubmit_Clicked", ex.ToString(), ex.StackTrace);

                    try
                    {
                        user u = null;
                        lock (SQLiteRepository.DbLockObject)
                        {
                            u = AppSingleton.Instance.SQLiteDB.conn.Table<user>()
                                 .FirstOrDefault();
                        }

                        if (u != null)
                        {
                            u.password = null;
                            AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(u);
                        }
                    }
                    catch (Exception) { }
                    this.lblProgress.TextColor = Color.FromHex("ff6249");
                    this.lblProgress.Text = "Error logging in. Please try again momentarily. If this issue persists, please notify your contact at Brightline.";
                    this.lblProgress.FontAttributes = FontAttributes.None;
                    btnSubmit.IsEnabled = true;
                });
            }
            finally
            {
                // Runs on every path. Unsubscribing is skipped only after needsPreload was set
                // true, and in that case no subscription was ever made.
                if (!needsPreload)
                {
                    MessagingCenter.Instance.Unsubscribe<PreloadDataProgress>(this, "UploadProgress");
                }
            }
        }
    }
}
