/*
 * Runs checklists on a Phone backed by a local Backend and checks both the screen and the phone's
 * SQLite database. Begin logs in, sets the GPS fix, opens a site by row and starts a checklist.
 * TakePhoto then confirms the position, so its expected label repeats the coordinates that Begin
 * sets. Answers are read back from the database file, either through Read or through a read-only
 * connection to DatabasePath. Tests that change the backend's seed stop and start its server
 * around the change, and one test hands a phone's DataDirectory to a second Phone to act as a
 * restart.
 */
using System.IO;
using System.Linq;
using System.Threading;
using RalsaVel.Models;
using SQLite;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// Taking a checklist on the device: answering, finishing and uploading, pausing, cancelling and
    /// restarting the app during one.
    /// </summary>
    public class SurveyTests
    {
        static void Begin(Phone phone, int row, string checklist)
        {
            phone.LogIn();
            // The fix is set before the row is opened; TakePhoto expects these same coordinates in
            // its label.
            phone.Do("gps 39.7817 -89.6501").Do("row lstPOs " + row).Do("tap " + checklist);
            phone.Expect("== " + checklist + " [SurveyPage]");
        }

        static void TakePhoto(Phone phone)
        {
            // The camera is given a file before the button is tapped, so the tap takes that file
            // as the photo.
            phone.Do("camera " + Repo.Picture).Do("tap Take Photo");
            phone.Expect("label: Is your position accurate on the map below?");
            phone.Do("tap Yes");
            phone.Expect("label: Photo taken at 39.7817, -89.6501.");
        }

        [Fact]
        public void AChecklistIsAnsweredByKindFinishedAndUploaded()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                Begin(phone, 2, "Sign Installation Survey");
                // A text answer and then a number are given in order, before the picker question
                // is reached.
                phone.Do("type Answer Bob Builder").Do("tap Next").Do("type Answer 12.5").Do("tap Next");
                phone.Expect("picker Answer: (none)  {Yes | No}");
                // Answering No moves from question 3 straight to question 5, so question 4 is
                // skipped.
                phone.Do("pick Answer No").Do("tap Next");
                phone.Expect("label: Question 5 of 6");
                phone.Expect("date dateAnswer: ");
                // Pressing Finish while questions are still unanswered raises the
                // required-questions alert.
                phone.Do("tap Next").Do("tap Finish");
                phone.Expect("[alert] Whoops! / You must answer all the required questions. They are marked with a red asterisk.");
                phone.Do("answer Ok");

                TakePhoto(phone);
                // The photo's position is moved on the map, and the label then shows the new
                // coordinates instead of the fix.
                phone.Do("tap Set Location").Do("map 2 39.79 -89.66").Do("tap Save");
                phone.Expect("label: Photo taken at 39.79, -89.66.");
                phone.Do("tap Sketch");
                phone.Expect("[SketchPage, modal]");
                phone.Do("draw 4 10,10 100,100 200,50").Do("tap lblSave");
                phone.Expect("== Sign Installation Survey [SurveyPage]");
                phone.Do("tap Finish");
                phone.Expect("== Vantage Point - Site List [POsPage]");

                // The finished visit is the only visit row, so Single fails if there are none or
                // several.
                var visit = phone.Read(db => db.Table<ralsavel_visit_survey>().Single(), v => v.ws_end_ts != null);
                Assert.NotNull(visit.ws_end_ts);
                Assert.NotNull(visit.end_datetime);
                // The visit's end latitude is the GPS fix, not the position chosen on the map for
                // the photo.
                Assert.Equal(39.7817m, visit.end_lat);
                Assert.True(File.Exists(visit.zip_path));
                using (var db = new SQLiteConnection(phone.DatabasePath, SQLiteOpenFlags.ReadOnly))
                {
                    var answers = db.Table<ralsavel_visit_survey_answer>().OrderBy(c => c.seq_num).ToList();
                    // Sorting by seq_num puts the first three answers in the order they were
                    // given.
                    Assert.Equal(new[] { "Bob Builder", "12.5", "No" }, answers.Take(3).Select(c => c.answer_string));
                    // The answer after the skipped question records the picker answer it jumped
                    // from.
                    Assert.Equal(answers[2].uuid, answers[4].jumped_from_answer_uuid);
                    // The photo answer, sixth in order, keeps the map position as its adjusted
                    // latitude.
                    Assert.Equal(39.79m, answers[5].adjusted_lat);
                    Assert.NotNull(answers[5].photo_path);
                }
                // The visit's uuid appearing in the backend's list of past surveys shows that the
                // upload reached it.
                Assert.Contains(visit.uuid, backend.Get("api/surveys/GetPastSurveys"));

                phone.Do("menu").Do("tap Sync Status");
                phone.Expect("label: There are no pending uploads.");
            }
        }

        [Fact]
        public void APausedChecklistIsListedAndResumed()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                phone.Do("menu").Do("tap My Paused Checklists");
                // No checklist has been paused yet, so the menu entry only raises an alert.
                phone.Expect("[alert] No Paused Checklists");
                phone.Do("answer Ok").Do("back");

                phone.Do("gps 39.7817 -89.6501").Do("row lstPOs 4").Do("tap Site Photo Check");
                TakePhoto(phone);
                // The photo and then Fair on the picker bring the checklist to question 3.
                phone.Do("tap Next").Do("pick Answer Fair").Do("tap Next");
                phone.Expect("label: Question 3 of 5");
                phone.Do("menu").Do("tap Pause Checklist");
                phone.Expect("[alert] Are you sure? / Are you sure you want to pause this checklist?");
                phone.Do("answer Yes");
                phone.Expect("== Lincoln Square Shops [StartSurvey]");

                phone.Do("menu").Do("tap My Paused Checklists");
                phone.Expect("Site Photo Check");
                phone.Do("row 1 1");
                phone.Expect("== Site Photo Check [SurveyPage]");
                // The resumed checklist opens at question 2 with Fair still picked, not at
                // question 3 where it was paused.
                phone.Expect("label: Question 2 of 5");
                phone.Expect("picker Answer: Fair");

                phone.Do("tap Next").Do("tap Next").Do("tap Next");
                phone.Expect("button: Sign");
                // The signature is drawn on the sketch page and saved with lblSave, like a sketch.
                phone.Do("tap Sign").Do("draw 2 10,10 150,80").Do("tap lblSave");
                phone.Expect("label: Signed.");
            }
        }

        [Fact]
        public void ACancelledChecklistLosesItsPhotos()
        {
            using (var backend = new Backend())
            {
                // This site has no phone number, so its phone icons call no one.
                backend.Seed["survey_po"][2]["project_manager_phone"] = null;
                backend.StopServer();
                backend.StartServer();
                using (var phone = new Phone(backend.Url))
                {
                    Begin(phone, 4, "Site Photo Check");
                    TakePhoto(phone);
                    // The condition accepts any path, so the first stored photo path is taken as
                    // it is.
                    var photo = phone.Read(db => db.Table<ralsavel_visit_survey_answer>().First(c => c.photo_path != null).photo_path, p => true);
                    Assert.True(File.Exists(photo));

                    phone.Do("menu").Do("tap iconPhone").Do("tap Cancel Checklist");
                    // Any alert text is accepted here; answering Yes confirms the cancel.
                    phone.Expect("[alert] ");
                    phone.Do("answer Yes");
                    phone.Expect("== Lincoln Square Shops [StartSurvey]");
                    Assert.True(phone.Read(db => db.Table<ralsavel_visit_survey>().Single().is_cancelled, c => c));
                    // Cancelling deletes the photo file that was taken above.
                    Assert.False(File.Exists(photo));

                    phone.Do("tap lblPhone");
                    phone.Screen();
                    // Tapping the phone label of a site with no number must neither throw nor
                    // launch a tel: link.
                    Assert.DoesNotContain("[exception]", phone.Output);
                    Assert.DoesNotContain("[launch] tel:", phone.Output);
                }
            }
        }

        [Fact]
        public void ARestartOpensTheRunningChecklistAndItsMenuCallsAndMails()
        {
            using (var backend = new Backend())
            {
                string data;
                using (var phone = new Phone(backend.Url))
                {
                    Begin(phone, 4, "Site Photo Check");
                    // The data directory is kept so that the next Phone starts on the same files,
                    // like a restart.
                    data = phone.DataDirectory;
                }
                // The site is closed meanwhile; the next start's sync removes it.
                backend.Seed["survey_po"][2]["is_closed"] = true;
                backend.StopServer();
                backend.StartServer();
                using (var phone = new Phone(backend.Url, data))
                {
                    // On the restart, the running checklist opens by itself.
                    phone.Expect("== Site Photo Check [SurveyPage]");
                    phone.Do("menu");
                    phone.Expect("Pause Checklist");
                    phone.Do("tap 217-555-0142");
                    phone.Expect("[launch] tel:217-555-0142");
                    phone.Do("tap dana.whitfield@example.com");
                    phone.Expect("[launch] mailto:dana.whitfield@example.com");
                    // The seed entry changed above is site 1003; after the start's sync it is no
                    // longer stored.
                    phone.Read(db => db.Table<survey_po>().Count(c => c.id == 1003), n => n == 0);
                }
                // A running checklist whose site is gone is cancelled at the start.
                using (var phone = new Phone(backend.Url, data))
                {
                    // The third start finds the checklist's site gone and marks the checklist as
                    // cancelled.
                    Assert.True(phone.Read(db => db.Table<ralsavel_visit_survey>().Single().is_cancelled, c => c));
                    Assert.DoesNotContain("[exception]", phone.Output);
                }
            }
        }
    }
}
