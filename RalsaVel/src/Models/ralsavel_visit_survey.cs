/*
 * Defines one row of the SQLite table ralsavel_visit_survey. Each row holds a visit survey's
 * location, project manager contact, start and end times and coordinates, device details, and
 * upload and progress state. Most members are plain auto-properties that do not raise change
 * events. Only total_questions, last_question_answered and progress_str notify listeners, and they
 * do so only when their value actually changes. start_datetime_as_datetime is derived from
 * start_datetime on every read and has no setter, so it is never stored separately.
 */
using System;
using SQLite;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using RalsaVel.Util;

namespace RalsaVel.Models
{
    /// <summary>
    /// The Table attribute maps the class to this table name. Because only three setters call
    /// RaisePropertyChanged, a binding on any other property will not refresh when that property
    /// changes.
    /// </summary>
    [Table("ralsavel_visit_survey")]
    public class ralsavel_visit_survey: INotifyPropertyChanged
    {
        #region POCOs

        /// <summary>
        /// The string uuid is the primary key, so it identifies the row for updates and deletes.
        /// </summary>
        [PrimaryKey]
        public string uuid { get; set; }
        
        // used to identify the answers record when syncing
        public int survey_po_id { get; set; } // id in survey_po

        // create/edit location fields entered by the user
        public string install_city { get; set; }

        public string install_state { get; set; }

        public string formatted_address { get; set; }
        public string project_manager_name { get; set; }
        public string project_manager_phone { get; set; }
        public string project_manager_email { get; set; }

        public long survey_id { get; set; }
        public string survey_name { get; set; }
        public string tech_survey_name { get; set; }

        // unix epoch in milliseconds; nullable to accommodate records created prior to the schema change
        public long? start_datetime { get; set; }

        /// <summary>
        /// The coordinates are nullable, so a row can exist before a location is captured.
        /// </summary>
        public decimal? start_lat { get; set; }
        public decimal? start_lon { get; set; }

        public long? end_datetime { get; set; }
        public decimal? end_lat { get; set; }
        public decimal? end_lon { get; set; }

        public long? ws_init_ts { get; set; }

        public long? ws_end_ts { get; set; }

        public bool is_cancelled { get; set; }

        public string zip_path { get; set; }
        public bool upload_in_parts { get; set; }
        public int num_parts { get; set; }
        /// <summary>
        /// All split file paths are kept in one string column rather than a child table, alongside
        /// the num_parts count.
        /// </summary>
        public string split_file_paths { get; set; }

        public string error_message { get; set; }

        public int? location_id { get; set; }
        public int? asset_line_no { get; set; } // nullable to accommodate records created prior to the schema change

        public string platform { get; set; }

        // used for field generated assets
        public string new_asset_uuid { get; set; }

        public string app_version { get; set; }
        public string time_zone { get; set; }

        public int battery_level { get; set; }
        public string battery_state { get; set; }
        public string power_source { get; set; }

        public string model { get; set; }
        public string manfacturer { get; set; }
        public string device_name { get; set; }
        public string device_version { get; set; }
        public string device_version_number { get; set; }
        public string idiom { get; set; }

        public bool is_paused { get; set; }

        public long bytes_sent { get; set; }
        public long total_bytes_sent { get; set; }
        public long total_bytes_expected_to_send { get; set; }

        // these fields are updated by the survey page and bound to the cell in localsurveycellview.xaml.cs
        // when updating properties in INotifyPropertyChanged classes, the setter must call this::PropertyChanged
        #region property change support fields

        private int? _total_questions;
        public int? total_questions
        {
            get => _total_questions;
            set
            {
                // Comparing before assigning means setting the same value raises no event; for
                // example, null to null or 5 to 5 is silent.
                if (_total_questions != value)
                {
                    _total_questions = value;
                    RaisePropertyChanged();
                }
            }
        }

        private int? _last_question_answered;
        public int? last_question_answered
        {
            get => _last_question_answered;
            set
            {
                if (_last_question_answered != value)
                {
                    _last_question_answered = value;
                    RaisePropertyChanged();
                }
            }
        }

        private string _progress_str;
        public string progress_str
        {
            // A null backing field reads as "0% Complete", so the getter never returns null.
            // Setting "0% Complete" while the field is null still raises an event, because the
            // setter compares against the field and not the getter.
            get => _progress_str ?? "0% Complete";
            set
            {
                if (_progress_str != value)
                {
                    _progress_str = value;
                    RaisePropertyChanged();
                }
            }
        }

        #endregion
        #endregion

        #region Calculated Fields

        // this way its immutable
        public DateTime? start_datetime_as_datetime
        {
            get
            {
                // Reading start_datetime once into a local means the null check and the conversion
                // see the same value.
                long? localStartDateTime = this.start_datetime;
                // Both null and 0 count as "no start time" and give null. For example, 0 gives
                // null rather than the epoch date.
                if (localStartDateTime == null || localStartDateTime == 0)
                {
                    return null;
                }

                // The milliseconds are first turned into a UTC DateTime and then shifted to the
                // device's local time zone.
                return DateTimeUtil.convertMillisToUTCDatetime(localStartDateTime.Value).ToLocalTime();
            }
        }

        #endregion

        #region OnPropertyChanged Event

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter calls this with no
        /// argument.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The null-conditional call makes raising the event a no-op when nothing is
            // subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
