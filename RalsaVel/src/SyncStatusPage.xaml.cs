/*
 * Shows a status page with the state of the current download sync and a list of pending uploads:
 * surveys, new assets and support emails. While the page is visible it subscribes to sync and
 * upload messages. Each message, whatever its payload, redraws both the sync label and the upload
 * list on the main thread. UpdateSyncLabel reads App.Instance.CurrentSync and NextSyncTime.
 * UpdateUploadLabels rebuilds the list from the three pending-upload dictionaries. Long texts are
 * cut short, and a button shows the full text in an alert.
 */
using RalsaVel.Models;
using RalsaVel.Service;
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SyncStatusPage : ContentPage
    {
        /// <summary>
        /// The handlers are kept in fields so the same delegate instance can be passed to several
        /// Subscribe calls. The sync handler is shared by four message names, and each
        /// upload-status handler by three.
        /// </summary>
        private Action<download_sync> SyncStatusChanged = null;
        private Action<ralsavel_visit_survey> UploadStatusChangedFromSurvey = null;
        private Action<new_asset> UploadStatusChangedFromAsset = null;
        private Action<support_email> UploadStatusChangedFromSupportEmail = null;
        private Action<ralsavel_visit_survey> SurveyBytesSent = null;
        private Action<new_asset> AssetBytesSent = null;
        private Action<support_email> SupportEmailBytesSent = null;
        /// <summary>
        /// Re-entry guard for UpdateUploadLabels, so a rebuild that is already running is not
        /// started again while the layout is half cleared.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// Full, untruncated sync text for btnSyncShowMore. It is only written when the sync text
        /// is over 200 characters, which is the only time that button is visible.
        /// </summary>
        string fullMessage = "";

        public SyncStatusPage()
        {
            InitializeComponent();

            // Draws both areas once at construction, so the page shows the current state before
            // any message arrives.
            UpdateSyncLabel();
            UpdateUploadLabels();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The download_sync payload is ignored. The handler re-reads everything from
            // App.Instance, so a missed or out-of-order message is corrected by the next one.
            SyncStatusChanged = new Action<download_sync>((download_sync ds) =>
            {
                // Messages may be sent from a background thread. Marshalling onto the main thread
                // keeps label text and layout children changed only on the UI thread.
                Device.BeginInvokeOnMainThread(() => {
                    UpdateSyncLabel();
                    UpdateUploadLabels();
                });
            });

            // Upload handlers redraw the sync label as well as the upload list, so every message
            // refreshes the whole page.
            UploadStatusChangedFromSurvey = new Action<ralsavel_visit_survey>(async (ralsavel_visit_survey ds) =>
            {
                Device.BeginInvokeOnMainThread(() => {
                    UpdateSyncLabel();
                    UpdateUploadLabels();
                });
            });

            UploadStatusChangedFromAsset = new Action<new_asset>(async (new_asset ds) =>
            {
                Device.BeginInvokeOnMainThread(() => {
                    UpdateSyncLabel();
                    UpdateUploadLabels();
                });
            });

            UploadStatusChangedFromSupportEmail = new Action<support_email>(async (support_email ds) =>
            {
                Device.BeginInvokeOnMainThread(() => {
                    UpdateSyncLabel();
                    UpdateUploadLabels();
                });
            });

            // Byte-progress messages use the same full redraw. This is how the percentage shown
            // for a survey upload moves forward.
            SurveyBytesSent = new Action<ralsavel_visit_survey>(async (ralsavel_visit_survey ds) =>
            {
                Device.BeginInvokeOnMainThread(() => {
                    UpdateSyncLabel();
                    UpdateUploadLabels();
                });
            });
            AssetBytesSent = new Action<new_asset>(async (new_asset ds) =>
            {
                Device.BeginInvokeOnMainThread(() => {
                    UpdateSyncLabel();
                    UpdateUploadLabels();
                });
            });
            SupportEmailBytesSent = new Action<support_email>(async (support_email ds) =>
            {
                Device.BeginInvokeOnMainThread(() => {
                    UpdateSyncLabel();
                    UpdateUploadLabels();
                });
            });

            // Subscriptions are made in OnAppearing, not in the constructor, and are paired with
            // the Unsubscribe calls in OnDisappearing. The page therefore only receives messages
            // while it is on screen.
            MessagingCenter.Subscribe<download_sync>(this, "SyncStarted", SyncStatusChanged);
            MessagingCenter.Subscribe<download_sync>(this, "SyncStatusChanged", SyncStatusChanged);
            MessagingCenter.Subscribe<download_sync>(this, "SyncCompleted", SyncStatusChanged);
            MessagingCenter.Subscribe<download_sync>(this, "SyncCompletedWithError", SyncStatusChanged);

            // Survey upload messages are subscribed under the ralsavel_visit_survey sender type.
            // The message name and the sender type must both match what the sender publishes, or
            // the handler is never called.
            MessagingCenter.Subscribe<ralsavel_visit_survey>(this, "UploadStarted", UploadStatusChangedFromSurvey);
            MessagingCenter.Subscribe<ralsavel_visit_survey>(this, "UploadCompleted", UploadStatusChangedFromSurvey);
            MessagingCenter.Subscribe<ralsavel_visit_survey>(this, "UploadCompletedWithError", UploadStatusChangedFromSurvey);
            MessagingCenter.Subscribe<ralsavel_visit_survey>(this, "SurveyBytesSent", SurveyBytesSent);

            MessagingCenter.Subscribe<new_asset>(this, "NewAssetUploadStarted", UploadStatusChangedFromAsset);
            MessagingCenter.Subscribe<new_asset>(this, "NewAssetUploadCompleted", UploadStatusChangedFromAsset);
            MessagingCenter.Subscribe<new_asset>(this, "NewAssetUploadCompletedWithError", UploadStatusChangedFromAsset);
            MessagingCenter.Subscribe<new_asset>(this, "AssetBytesSent", AssetBytesSent);

            MessagingCenter.Subscribe<support_email>(this, "SupportEmailUploadStarted", UploadStatusChangedFromSupportEmail);
            MessagingCenter.Subscribe<support_email>(this, "SupportEmailUploadCompleted", UploadStatusChangedFromSupportEmail);
            MessagingCenter.Subscribe<support_email>(this, "SupportEmailUploadCompletedWithError", UploadStatusChangedFromSupportEmail);
            MessagingCenter.Subscribe<support_email>(this, "SupportEmailBytesSent", SupportEmailBytesSent);

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Each Unsubscribe mirrors one Subscribe above by sender type and message name.
            // OnAppearing subscribes again each time the page is shown, so every name added there
            // needs a matching line here.
            MessagingCenter.Unsubscribe<download_sync>(this, "SyncStarted");
            MessagingCenter.Unsubscribe<download_sync>(this, "SyncStatusChanged");
            MessagingCenter.Unsubscribe<download_sync>(this, "SyncCompleted");
            MessagingCenter.Unsubscribe<download_sync>(this, "SyncCompletedWithError");

            MessagingCenter.Unsubscribe<ralsavel_visit_survey>(this, "UploadStarted");
            MessagingCenter.Unsubscribe<ralsavel_visit_survey>(this, "UploadCompleted");
            MessagingCenter.Unsubscribe<ralsavel_visit_survey>(this, "UploadCompletedWithError");
            MessagingCenter.Unsubscribe<ralsavel_visit_survey>(this, "SurveyBytesSent");

            MessagingCenter.Unsubscribe<new_asset>(this, "NewAssetUploadStarted");
            MessagingCenter.Unsubscribe<new_asset>(this, "NewAssetUploadCompleted");
            MessagingCenter.Unsubscribe<new_asset>(this, "NewAssetUploadCompletedWithError");
            MessagingCenter.Unsubscribe<new_asset>(this, "AssetBytesSent");

            MessagingCenter.Unsubscribe<support_email>(this, "SupportEmailUploadStarted");
            MessagingCenter.Unsubscribe<support_email>(this, "SupportEmailUploadCompleted");
            MessagingCenter.Unsubscribe<support_email>(this, "SupportEmailUploadCompletedWithError");
            MessagingCenter.Unsubscribe<support_email>(this, "SupportEmailBytesSent");
        }

        private void UpdateSyncLabel()
        {
            // Clears the label before rebuilding, so an early exit leaves no stale text.
            this.lblSyncStatus.Text = "";

            var syncString = new StringBuilder();
            App app = App.Instance;

            Color color = Color.Black;
            // A null CurrentSync means no sync run is known. The else branch then reports the next
            // scheduled attempt, or that none is scheduled.
            var currentSync = app.CurrentSync;
            if (currentSync != null)
            {
                // Each status appends its own lines. A status not listed here appends nothing,
                // which leaves the label empty and black.
                switch (currentSync.current_status)
                {
                    case download_sync_status.STARTING:
                        syncString.AppendLine("Starting a new sync now…");
                        break;
                    case download_sync_status.UPDATING_POS:
                        syncString.AppendLine("Updating POs…");
                        break;
                    case download_sync_status.UPDATING_SURVEYS:
                        syncString.AppendLine("Updating checklist definitions…");
                        break;
                    // On failure the text gives the end time, the next attempt if one is
                    // scheduled, and any message carried by the sync record. The text is shown in
                    // dark red.
                    case download_sync_status.COMPLETED_WITH_ERROR:
                        syncString.AppendLine("Sync failed at " + currentSync.end_datetime.ToString());
                        if (app.NextSyncTime.HasValue)
                        {
                            syncString.AppendLine("Next sync attempt: " + app.NextSyncTime.ToString());
                        }
                        if(!string.IsNullOrEmpty(currentSync.message))
                        {
                            syncString.AppendLine(currentSync.message);
                        }
                        color = Color.DarkRed;
                        break;
                    // On success the text gives the end time and the next attempt, in dark green.
                    // No sync message is added here.
                    case download_sync_status.COMPLETED:
                        syncString.AppendLine("In sync as of " + currentSync.end_datetime.ToString());
                        if (app.NextSyncTime.HasValue)
                        {
                            syncString.AppendLine("Next sync attempt: " + app.NextSyncTime.ToString());
                        }
                        color = Color.DarkGreen;
                        break;
                }
            }
            else
            {
                // NextSyncTime is nullable. Checking HasValue avoids printing an empty time.
                if (app.NextSyncTime.HasValue)
                {
                    syncString.AppendLine("Next sync attempt: " + app.NextSyncTime.ToString());
                }
                else
                {
                    syncString.AppendLine("No sync activity is currently scheduled.");
                }
            }

            this.lblSyncStatus.Text = syncString.ToString();
            
            // Caps the label at 200 characters. For example, a 250-character text shows its first
            // 200 characters plus an ellipsis (201 characters), shows the Show More button, and
            // keeps all 250 characters in fullMessage.
            if(this.lblSyncStatus.Text.Length > 200)
            {
                this.lblSyncStatus.Text = syncString.ToString().Substring(0, 200) + "…";
                this.btnSyncShowMore.IsVisible = true;
                fullMessage = syncString.ToString();
            }
            else
            {
                this.lblSyncStatus.Text = syncString.ToString();
                this.btnSyncShowMore.IsVisible = false;
            }
            // The color is set last, so it applies to whichever text, truncated or full, was
            // assigned.
            lblSyncStatus.TextColor = color;
        }

        private async void btnSyncShowMore_Clicked(object sender, EventArgs e)
        {
            // Shows the untruncated sync text saved by UpdateSyncLabel.
            await DisplayAlert("Full Message", fullMessage, "Done");
        }

        private void UpdateUploadLabels()
        {
            // A call made while a rebuild is running returns at once, without redrawing.
            if (_isUpdating)
            {
                return;
            }

            // set a flag so this event handler only
            // runs 1 time per request
            _isUpdating = true;

            // The list is rebuilt from scratch each time. Old labels and Show More buttons are
            // removed first, so entries are not duplicated.
            if (layoutPendingUploads.Children.Count > 0)
            {
                // cleanup all labels
                layoutPendingUploads.Children.Clear();
            }

            // A null result from any of the three getters is treated as an empty dictionary. The
            // count checks and foreach loops below then never run on null.
            var pendingUploads = App.Instance.GetPendingUploads();
            if (pendingUploads == null)
            {
                pendingUploads = new Dictionary<string, ralsavel_visit_survey>();
            }
            var pendingNewAssetUploads = App.Instance.GetPendingNewAssetUploads();
            if (pendingNewAssetUploads == null)
            {
                pendingNewAssetUploads = new Dictionary<string, new_asset>();
            }
            var pendingEmails = App.Instance.GetPendingSupportEmailUploads();
            if (pendingEmails == null)
            {
                pendingEmails = new Dictionary<string, support_email>();
            }

            // The placeholder is added only when all three collections are empty. A single pending
            // item of any kind suppresses it.
            if (pendingUploads.Count == 0 && pendingNewAssetUploads.Count == 0 && pendingEmails.Count == 0)
            {
                Label label = new Label();

                label.Text = "There are no pending uploads.";
                label.FontFamily = "GalanoGrotesque";
                label.TextColor = Color.Black;
                label.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                layoutPendingUploads.Children.Add(label);
            }

            // One label per pending survey: name, local start time when known, address, then
            // either the error text or the upload progress.
            foreach (var item in pendingUploads)
            {
                Label label = new Label();

                var sb = new StringBuilder();

                var visitSurvey = item.Value;

                // add in display label
                sb.AppendLine(visitSurvey.survey_name);

                // add start date time label
                if (visitSurvey.start_datetime != null)
                {
                    // start_datetime holds milliseconds. They are turned into a UTC DateTime and
                    // then shown in the device's local time.
                    DateTime startDatetime = Util.DateTimeUtil.convertMillisToUTCDatetime(visitSurvey.start_datetime.Value);
                    DateTime startDatetimeLocal = startDatetime.ToLocalTime();
                    sb.AppendLine(startDatetimeLocal.ToString());
                }

                // add address label
                sb.AppendLine(visitSurvey.formatted_address);

                // add error text
                if (!string.IsNullOrEmpty(visitSurvey.error_message))
                {
                    // An error colors the whole label dark red and replaces the progress line.
                    // Progress is only shown for items without an error.
                    label.TextColor = Color.DarkRed;
                    sb.AppendLine(visitSurvey.error_message);
                }
                    else if(item.Value.total_bytes_expected_to_send > 0)
                    {
                        // Both values are cast to decimal so the ratio keeps its fraction. For
                        // example, 512 sent of 2048 expected gives 0.25, which "p2" formats as
                        // 25.00 percent in the current culture's style. The check above, expected
                        // greater than zero, avoids dividing by zero.
                        decimal percent = (decimal)item.Value.total_bytes_sent / (decimal)item.Value.total_bytes_expected_to_send;
                        sb.AppendLine(percent.ToString("p2") + " uploaded.");
                    }

                // Survey entries are cut at 300 characters; asset and email entries are cut at
                // 200.
                if (sb.ToString().Length > 300)
                {
                    label.Text = sb.ToString().Substring(0, 300) + "…";
                    label.FontFamily = "GalanoGrotesque";
                    layoutPendingUploads.Children.Add(label);
                    var btn = new Button { HorizontalOptions = LayoutOptions.CenterAndExpand, Text = "Show More" };
                    layoutPendingUploads.Children.Add(btn);
                    // Each loop pass declares its own sb, so each button's closure shows the text
                    // of its own entry, not the last one built.
                    btn.Clicked += new EventHandler(async (s, a) =>
                    {
                        await DisplayAlert("Full Message", sb.ToString(), "Done");
                    });
                }
                else
                {
                    label.Text = sb.ToString();
                    label.FontFamily = "GalanoGrotesque";
                    layoutPendingUploads.Children.Add(label);
                }
            }

            // New assets have no name or address here, so each entry is a fixed title, the
            // creation time when it is above zero, and any error text.
            foreach (var item in pendingNewAssetUploads)
            {
                Label label = new Label();

                var sb = new StringBuilder();

                var asset = item.Value;

                // add in display label
                sb.AppendLine("New Asset");

                // add start date time label
                if (asset.create_time > 0)
                {
                    // create_time is a millisecond value, converted the same way as the survey
                    // start time.
                    DateTime startDatetime = Util.DateTimeUtil.convertMillisToUTCDatetime(asset.create_time);
                    DateTime startDatetimeLocal = startDatetime.ToLocalTime();
                    sb.AppendLine(startDatetimeLocal.ToString());
                }

                // add error text
                if (!string.IsNullOrEmpty(asset.error_message))
                {
                    label.TextColor = Color.DarkRed;
                    sb.AppendLine(asset.error_message);
                }

                // Same truncation pattern as for surveys, with a 200-character limit.
                if (sb.ToString().Length > 200)
                {
                    label.Text = sb.ToString().Substring(0, 200) + "…";
                    label.FontFamily = "GalanoGrotesque";
                    layoutPendingUploads.Children.Add(label);
                    var btn = new Button { HorizontalOptions = LayoutOptions.CenterAndExpand, Text = "Show More" };
                    layoutPendingUploads.Children.Add(btn);
                    btn.Clicked += new EventHandler(async (s, a) =>
                    {
                        await DisplayAlert("Full Message", sb.ToString(), "Done");
                    });
                }
                else
                {
                    label.Text = sb.ToString();
                    label.FontFamily = "GalanoGrotesque";
                    layoutPendingUploads.Children.Add(label);
                }
            }

            // Support emails are listed like assets: a fixed title, a time and any error text.
            foreach (var item in pendingEmails)
            {
                Label label = new Label();

                var sb = new StringBuilder();

                var email = item.Value;

                // add in display label
                sb.AppendLine("Support Email");

                // add start date time label
                if (email.end_datetime != null && email.end_datetime > 0)
                {
                    // The time shown for an email comes from end_datetime. The time is only shown
                    // when end_datetime is present and above zero.
                    DateTime startDatetime = Util.DateTimeUtil.convertMillisToUTCDatetime(email.end_datetime.Value);
                    DateTime startDatetimeLocal = startDatetime.ToLocalTime();
                    sb.AppendLine(startDatetimeLocal.ToString());
                }

                // add error text
                if (!string.IsNullOrEmpty(email.error_message))
                {
                    label.TextColor = Color.DarkRed;
                    sb.AppendLine(email.error_message);
                }

                if (sb.ToString().Length > 200)
                {
                    label.Text = sb.ToString().Substring(0, 200) + "…";
                    label.FontFamily = "GalanoGrotesque";
                    layoutPendingUploads.Children.Add(label);
                    var btn = new Button { HorizontalOptions = LayoutOptions.CenterAndExpand, Text = "Show More" };
                    layoutPendingUploads.Children.Add(btn);
                    // The alert shows the full email entry, error text included.
                    btn.Clicked += new EventHandler(async (s, a) =>
                    {
                        await DisplayAlert("Full Message", sb.ToString(), "Done");
                    });
                }
                else
                {
                    label.Text = sb.ToString();
                    label.FontFamily = "GalanoGrotesque";
                    layoutPendingUploads.Children.Add(label);
                }
            }
            // Clears the guard so the next message can rebuild the list.
            _isUpdating = false;
        }

        private async void btnSyncNow_Clicked(object sender, EventArgs e)
        {
            // Waits for StartUploads to finish, then redraws. The list then shows whatever is
            // still pending, together with any error messages set during the attempt.
            await UploadService.StartUploads();
            UpdateUploadLabels();
        }
    }
}
