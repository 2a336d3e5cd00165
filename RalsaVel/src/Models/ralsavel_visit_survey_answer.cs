/*
 * Defines one row of the SQLite table ralsavel_visit_survey_answer, holding a single answer to a
 * survey question. Each row records the answer text, optional photo, captured location and
 * heading, timestamps and adjusted coordinates. A row links to its parent survey row through
 * ralsavel_visit_survey_uuid. Only lat raises PropertyChanged.
 */
using SQLite;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalsaVel.Models
{
    [Table("ralsavel_visit_survey_answer")]
    public class ralsavel_visit_survey_answer: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [PrimaryKey]
        public string uuid { get; set; }

        /// <summary>
        /// Holds the parent survey row's uuid as a plain string, and no foreign key is declared
        /// here.
        /// </summary>
        public string ralsavel_visit_survey_uuid { get; set; }

        public long survey_question_id { get; set; }
        public int seq_num { get; set; }
        public string question_text { get; set; }

        public string answer_string { get; set; }
        public string jumped_from_answer_uuid { get; set; }

        private decimal? _lat;
        public decimal? lat
        {
            get => _lat;
            set
            {
                // Unlike the survey model's setters, this one raises the event on every
                // assignment, even when the value is unchanged.
                _lat = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// lon and the other fields are plain auto-properties, so changing them alone notifies no
        /// binding.
        /// </summary>
        public decimal? lon { get; set; }
        public double? accuracy { get; set; }
        public long? loc_last_upd_on { get; set; }

        public double? heading_magnetic_north { get; set; }
        public long? heading_last_upd_on { get; set; }

        public string photo_path { get; set; }

        public long? answered_on { get; set; }

        public long? ws_sync_ts { get; set; }

        public int? photo_orientation { get; set; }

        /// <summary>
        /// The adjusted values sit in their own columns, so the originally captured lat, lon and
        /// heading are kept next to any later correction.
        /// </summary>
        public decimal? adjusted_lat { get; set; }
        public decimal? adjusted_lon { get; set; }
        public double? adjusted_heading_magnetic_north { get; set; }
        public long? adjusted_on { get; set; }
        public string adjusted_by { get; set; }
    }
}
