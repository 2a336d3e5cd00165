/*
 * Records a one-answer "Quick Survey" for a survey_po, either from a camera photo or from a typed
 * note. Each call inserts a survey row and one answer row in SQLite, then serializes both with the
 * user's email into a JSON file in a folder named by the survey GUID. It zips that folder into the
 * photo root as <uuid>.zip, saves the zip path on the survey row and starts uploads. The order
 * matters: files must be in the folder before it is zipped, and the photo is deleted only after
 * the zip holds it.
 */
using RalsaVel.Models;
using RalsaVel.Service;
using Plugin.DeviceInfo;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalsaVel.Util
{
    public class QuickUtil
    {
        /// <summary>
        /// Returns true only after a photo has been taken, stored, zipped and handed to uploads. A
        /// cancelled camera, whether it returns no file or throws TaskCanceledException, gives
        /// false; permission errors and other errors reach the caller.
        /// </summary>
        public async static Task<bool> TakeQuickPictureAsync(survey_po surveyPO)
        {
            bool photoCreated = false;
            // The GUIDs are made before the camera opens because they name the photo's folder
            // (survey) and file (answer), which ties the file on disk to the rows inserted later.
            var surveyGuid = System.Guid.NewGuid().ToString();
            var answerGuid = System.Guid.NewGuid().ToString();
            try
            {
                // Medium size at 80% JPEG quality; the directory is relative and per survey, so
                // everything for this survey lands in one folder.
                var mediaOptions = new StoreCameraMediaOptions()
                {
                    Directory = AppSingleton.Instance.GetRelativePhotoDirectory(surveyGuid),
                    Name = answerGuid + ".jpg",
                    CompressionQuality = 80,
                    PhotoSize = PhotoSize.Medium
                };
                var file = await CrossMedia.Current.TakePhotoAsync(mediaOptions);
                // A null file means the user left the camera without a picture, and control drops
                // to the final return of false.
                if (file != null)
                {
                    String relativePath = file.Path;
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        
                        // When we take a picture using Android the picture is marked readonly so cannot be deleted
                        // Copy it to different file and delete it straight away
                        var newPath = System.IO.Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(surveyGuid), answerGuid + ".jpg");
                        AppSingleton.Instance.DeleteFile(newPath); //just in case
                        AppSingleton.Instance.CopyFile(file.Path, newPath);
                        // On Android photo_path therefore holds the absolute path of the copy; on
                        // other platforms it keeps the path the media plugin returned.
                        relativePath = newPath;
                        AppSingleton.Instance.DeleteFile(file.Path);
                    }
                    // The last known position and its timestamp are read once, so survey start,
                    // survey end and the answer share the same fix; with no fix the coordinates
                    // and accuracy stay null.
                    Position pos = LocationService.LastKnownPosition;
                    long? posUpdatedOn = LocationService.LastKnownPositionUpdatedOn;
                    // Start and end are stamped at the same moment because this survey has one
                    // question and no duration.
                    ralsavel_visit_survey mobileSurvey = new ralsavel_visit_survey()
                    {
                        uuid = surveyGuid,
                        survey_po_id = surveyPO.id,
                        survey_id = -200,
                        survey_name = "Quick Survey",
                        install_city = surveyPO.install_city,
                        install_state = surveyPO.install_state,
                        formatted_address = surveyPO.formatted_address,
                        start_datetime = DateTimeUtil.GetMillisSinceEpoch(),
                        start_lat = pos == null ? (decimal?)null : (decimal)pos.Latitude,
                        start_lon = pos == null ? (decimal?)null : (decimal)pos.Longitude,
                        end_datetime = DateTimeUtil.GetMillisSinceEpoch(),
                        end_lat = pos == null ? (decimal?)null : (decimal)pos.Latitude,
                        end_lon = pos == null ? (decimal?)null : (decimal)pos.Longitude,
                        total_questions = 1,
                        is_cancelled = false,
                        location_id = surveyPO.location_id,
                        asset_line_no = null
                    };

                    // On platforms other than iOS and Android, platform stays null.
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            mobileSurvey.platform = "iOS";
                            break;
                        case Device.Android:
                            mobileSurvey.platform = "Android";
                            break;
                    }

                    // Device details are best effort: each block swallows its own failure and
                    // leaves the affected fields null instead of stopping the save.
                    try
                    {
                        mobileSurvey.app_version = CrossDeviceInfo.Current.AppVersion;
                    }  catch (Exception e1) { }
                    try
                    {
                        mobileSurvey.time_zone = AppSingleton.Instance.GetTimeZone();
                    }
                    catch (Exception e1) { }
                    // If GetDeviceInfo throws or returns null, none of these fields are set,
                    // because the first read fails before any assignment.
                    try
                    {
                        AppDeviceInfo adi = AppSingleton.Instance.GetDeviceInfo();
                        mobileSurvey.battery_level = adi.BatteryLevel;
                        mobileSurvey.battery_state = adi.BatteryState;
                        mobileSurvey.power_source = adi.PowerSource;
                        mobileSurvey.model = adi.Model;
                        mobileSurvey.manfacturer = adi.Manufacturer;
                        mobileSurvey.device_name = adi.Name;
                        mobileSurvey.device_version = adi.Version;
                        mobileSurvey.device_version_number = adi.VersionNumber;
                        mobileSurvey.idiom = adi.Idiom;
                    }
                    catch (Exception e2) { }
                    // The survey row is inserted first because the answer row below refers to it
                    // by uuid.
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(mobileSurvey);


                    // The answer stores the photo path, the shared position fix with its accuracy
                    // and update time, and the last compass heading; the adjusted_* fields start
                    // empty.
                    ralsavel_visit_survey_answer surveyAnswer = new ralsavel_visit_survey_answer()
                    {
                        uuid = answerGuid,
                        ralsavel_visit_survey_uuid = mobileSurvey.uuid,
                        survey_question_id = -200,
                        seq_num = 1,
                        question_text = "Quick Picture",
                        photo_path = relativePath,
                        answered_on = DateTimeUtil.GetMillisSinceEpoch(),
                        lat = pos == null ? (decimal?)null : (decimal)pos.Latitude,
                        lon = pos == null ? (decimal?)null : (decimal)pos.Longitude,
                        accuracy = pos == null ? (double?)null : pos.Accuracy,
                        loc_last_upd_on = posUpdatedOn,
                        photo_orientation = AppSingleton.Instance.GetImageOrientation(relativePath),
                        heading_magnetic_north = CompassService.LastKnownHeading,
                        heading_last_upd_on = CompassService.LastKnownHeadingUpdatedOn,
                        adjusted_lat = null,
                        adjusted_lon = null,
                        adjusted_heading_magnetic_north = null,
                        adjusted_on = null,
                        adjusted_by = null
                    };
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(surveyAnswer);

                    // Builds the upload payload from the saved survey plus the current user's
                    // email; .Value on start_datetime and end_datetime cannot throw because both
                    // were set above.
                    serialized_survey serializable = new serialized_survey()
                    {
                        uuid = mobileSurvey.uuid,
                        email = AppSingleton.Instance.SQLiteDB.GetUser().email,
                        survey_po_id = mobileSurvey.survey_po_id,
                        survey_id = mobileSurvey.survey_id,
                        survey_name = mobileSurvey.survey_name,
                        start_datetime = mobileSurvey.start_datetime.Value,
                        start_lat = mobileSurvey.start_lat,
                        start_lon = mobileSurvey.start_lon,
                        end_datetime = mobileSurvey.end_datetime.Value,
                        end_lat = mobileSurvey.end_lat,
                        end_lon = mobileSurvey.end_lon,
                        platform = mobileSurvey.platform,
                        location_id = mobileSurvey.location_id,
                        asset_line_no = mobileSurvey.asset_line_no,
                        new_asset_uuid = mobileSurvey.new_asset_uuid,
                        app_version = mobileSurvey.app_version,
                        time_zone = mobileSurvey.time_zone,
                        battery_level = mobileSurvey.battery_level,
                        battery_state = mobileSurvey.battery_state,
                        power_source = mobileSurvey.power_source,
                        model = mobileSurvey.model,
                        manfacturer = mobileSurvey.manfacturer,
                        device_name = mobileSurvey.device_name,
                        device_version = mobileSurvey.device_version,
                        device_version_number = mobileSurvey.device_version_number,
                        idiom = mobileSurvey.idiom,
                        answers = new List<ralsavel_visit_survey_answer>()
                    };
                    serializable.answers.Add(surveyAnswer);

                    // The JSON goes into the survey's own folder beside the photo, so the zip
                    // below contains both.
                    string jsonText = JsonConvert.SerializeObject(serializable);
                    var jsonFilePath = System.IO.Path.Combine(
                            AppSingleton.Instance.GetAbsolutePhotoDirectory(mobileSurvey.uuid), mobileSurvey.uuid + ".json");
                    AppSingleton.Instance.WriteJsonFile(jsonText, jsonFilePath);

                    // Zips the survey folder into <photo root>/<uuid>.zip, which lies outside the
                    // folder being zipped.
                    AppSingleton.Instance.CompressFolder(
                        AppSingleton.Instance.GetAbsolutePhotoDirectory(mobileSurvey.uuid), 
                        System.IO.Path.Combine(
                            AppSingleton.Instance.GetAbsolutePhotoDirectory(""), 
                            mobileSurvey.uuid + ".zip"));
                    // Rebuilt from the same parts as the zip target above; the two paths must stay
                    // identical.
                    mobileSurvey.zip_path = System.IO.Path.Combine(
                        AppSingleton.Instance.GetAbsolutePhotoDirectory(""), 
                        mobileSurvey.uuid + ".zip");

                    // Second write of the survey row, which saves zip_path now that the archive
                    // exists.
                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(mobileSurvey);
                    // Collects every answer that has a photo; here that is the single picture,
                    // which is already inside the zip, so the loose file is removed.
                    List<String> photoPaths = serializable.answers
                        .Where(c => !string.IsNullOrEmpty(c.photo_path))
                        .Select(c => c.photo_path).ToList();
                    foreach (String photoPath in photoPaths)
                    {
                        String picFilePath = AppSingleton.Instance.FixLibraryPathiOS(photoPath);
                        AppSingleton.Instance.DeleteFile(picFilePath);
                    }
                    // Uploads are awaited here, so true is returned only after StartUploads
                    // completes.
                    await UploadService.StartUploads();
                    photoCreated = true;
                    return photoCreated;
                }
                surveyGuid = null;
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                //taking picture was cancelled
            } catch (MediaPermissionException mpe) {
                // Permission failures and any other exception are rethrown to the caller; only
                // cancellation is absorbed.
                throw mpe;
            } catch (Exception e)
            {
                throw e;
            }
            // Reached on cancellation or when the camera returned no file, so photoCreated is
            // still false.
            return photoCreated;
        }

        /// <summary>
        /// Stores a typed note as a one-answer quick survey and returns the new survey's GUID. It
        /// follows the same save, serialize, zip and record steps as TakeQuickPictureAsync, but the
        /// answer carries answer_string instead of a photo. No photo is copied into the folder or
        /// deleted afterwards.
        /// </summary>
        public async static Task<String> AddQuickNoteAsync(survey_po surveyPO, String note)
        {
            // Declared outside the lambda so the value assigned inside it can be returned after
            // the await.
            String surveyGuid = null;
            try
            {
                // All the SQLite inserts, serialization and file work run on a thread-pool thread
                // instead of the caller's thread.
                await Task.Run(() =>
                {
                    surveyGuid = System.Guid.NewGuid().ToString();
                    String answerGuid = System.Guid.NewGuid().ToString();
                    // As in the photo method, position is read once, so every coordinate in this
                    // survey comes from one fix.
                    Position pos = LocationService.LastKnownPosition;
                    long? posUpdatedOn = LocationService.LastKnownPositionUpdatedOn;
                    ralsavel_visit_survey mobileSurvey = new ralsavel_visit_survey()
                    {
                        uuid = surveyGuid,
                        survey_po_id = surveyPO.id,
                        survey_id = -200,
                        survey_name = "Quick Survey",
                        install_city = surveyPO.install_city,
                        install_state = surveyPO.install_state,
                        formatted_address = surveyPO.formatted_address,
                        start_datetime = DateTimeUtil.GetMillisSinceEpoch(),
                        start_lat = pos == null ? (decimal?)null : (decimal)pos.Latitude,
                        start_lon = pos == null ? (decimal?)null : (decimal)pos.Longitude,
                        end_datetime = DateTimeUtil.GetMillisSinceEpoch(),
                        end_lat = pos == null ? (decimal?)null : (decimal)pos.Latitude,
                        end_lon = pos == null ? (decimal?)null : (decimal)pos.Longitude,
                        total_questions = 1,
                        is_cancelled = false,
                        location_id = surveyPO.location_id,
                        asset_line_no = null
                    };
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            mobileSurvey.platform = "iOS";
                            break;
                        case Device.Android:
                            mobileSurvey.platform = "Android";
                            break;
                    }
                    // As in the photo method, device details that cannot be read are left null.
                    try
                    {
                        mobileSurvey.app_version = CrossDeviceInfo.Current.AppVersion;
                    }
                    catch (Exception e1) { }
                    try
                    {
                        mobileSurvey.time_zone = AppSingleton.Instance.GetTimeZone();
                    }
                    catch (Exception e1) { }
                    try
                    {
                        AppDeviceInfo adi = AppSingleton.Instance.GetDeviceInfo();
                        mobileSurvey.battery_level = adi.BatteryLevel;
                        mobileSurvey.battery_state = adi.BatteryState;
                        mobileSurvey.power_source = adi.PowerSource;
                        mobileSurvey.model = adi.Model;
                        mobileSurvey.manfacturer = adi.Manufacturer;
                        mobileSurvey.device_name = adi.Name;
                        mobileSurvey.device_version = adi.Version;
                        mobileSurvey.device_version_number = adi.VersionNumber;
                        mobileSurvey.idiom = adi.Idiom;
                    }
                    catch (Exception e2) { }
                    // Inserted before the answer, which points back to it through
                    // ralsavel_visit_survey_uuid.
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(mobileSurvey);


                    // Carries the note in answer_string; photo_path and photo_orientation are left
                    // unset.
                    ralsavel_visit_survey_answer surveyAnswer = new ralsavel_visit_survey_answer()
                    {
                        uuid = answerGuid,
                        ralsavel_visit_survey_uuid = mobileSurvey.uuid,
                        survey_question_id = -200,
                        seq_num = 1,
                        question_text = "Quick Note",
                        answered_on = DateTimeUtil.GetMillisSinceEpoch(),
                        lat = pos == null ? (decimal?)null : (decimal)pos.Latitude,
                        lon = pos == null ? (decimal?)null : (decimal)pos.Longitude,
                        accuracy = pos == null ? (double?)null : pos.Accuracy,
                        loc_last_upd_on = posUpdatedOn,
                        answer_string = note,
                        heading_magnetic_north = CompassService.LastKnownHeading,
                        heading_last_upd_on = CompassService.LastKnownHeadingUpdatedOn,
                        adjusted_lat = null,
                        adjusted_lon = null,
                        adjusted_heading_magnetic_north = null,
                        adjusted_on = null,
                        adjusted_by = null
                    };
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(surveyAnswer);

                    // Payload for upload; .Value on the two timestamps cannot throw because both
                    // were just set.
                    serialized_survey serializable = new serialized_survey()
                    {
                        uuid = mobileSurvey.uuid,
                        email = AppSingleton.Instance.SQLiteDB.GetUser().email,
                        survey_po_id = mobileSurvey.survey_po_id,
                        survey_id = mobileSurvey.survey_id,
                        survey_name = mobileSurvey.survey_name,
                        start_datetime = mobileSurvey.start_datetime.Value,
                        start_lat = mobileSurvey.start_lat,
                        start_lon = mobileSurvey.start_lon,
                        end_datetime = mobileSurvey.end_datetime.Value,
                        end_lat = mobileSurvey.end_lat,
                        end_lon = mobileSurvey.end_lon,
                        platform = mobileSurvey.platform,
                        location_id = mobileSurvey.location_id,
                        asset_line_no = mobileSurvey.asset_line_no,
                        new_asset_uuid = mobileSurvey.new_asset_uuid,
                        app_version = mobileSurvey.app_version,
                        time_zone = mobileSurvey.time_zone,
                        battery_level = mobileSurvey.battery_level,
                        battery_state = mobileSurvey.battery_state,
                        power_source = mobileSurvey.power_source,
                        model = mobileSurvey.model,
                        manfacturer = mobileSurvey.manfacturer,
                        device_name = mobileSurvey.device_name,
                        device_version = mobileSurvey.device_version,
                        device_version_number = mobileSurvey.device_version_number,
                        idiom = mobileSurvey.idiom,
                        answers = new List<ralsavel_visit_survey_answer>()
                    };
                    serializable.answers.Add(surveyAnswer);

                    string jsonText = JsonConvert.SerializeObject(serializable);
                    var jsonFilePath = System.IO.Path.Combine(
                            AppSingleton.Instance.GetAbsolutePhotoDirectory(mobileSurvey.uuid), mobileSurvey.uuid + ".json");
                    // The JSON must be written before CompressFolder so that the archive includes
                    // it.
                    AppSingleton.Instance.WriteJsonFile(jsonText, jsonFilePath);

                    AppSingleton.Instance.CompressFolder(
                        AppSingleton.Instance.GetAbsolutePhotoDirectory(mobileSurvey.uuid), 
                        System.IO.Path.Combine(
                            AppSingleton.Instance.GetAbsolutePhotoDirectory(""), 
                            mobileSurvey.uuid + ".zip"));
                    mobileSurvey.zip_path = System.IO.Path.Combine(
                        AppSingleton.Instance.GetAbsolutePhotoDirectory(""), 
                        mobileSurvey.uuid + ".zip");

                    // Saves the zip_path set just above; this runs inside Task.Run, before uploads
                    // are started.
                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(mobileSurvey);

                });
                // Not awaited, so the GUID is returned without waiting for uploads, unlike the
                // photo method.
                UploadService.StartUploads();
            }
            catch (Exception e)
            {
                // Any failure inside Task.Run surfaces at the await and is rethrown to the caller.
                throw e;
            }
            // On success this is the GUID assigned inside the lambda.
            return surveyGuid;
        }

    }
}
