/*
 * Display model for a past survey visit, combining order, PO, location, address, program and
 * project-manager contact fields. Its command properties pass a bound phone number or email
 * address to the platform launcher, or pass the whole record to MapsUtil for map navigation. The
 * email command builds its subject and body from GetEmailSubject and GetEmailBody. SearchString
 * joins the descriptive fields once into a single text used for matching.
 */
using RalsaVel.Util;
using SQLite;
using System;
using System.Net;
using System.Text;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalsaVel.Models
{
    public class PastSurvey
    {
        /// <summary>
        /// Cache for SearchString. It stays null until the first read and is not reset when the
        /// fields it was built from change later.
        /// </summary>
        private string _searchString = null;

        /// <summary>
        /// The command parameter is the phone number; its ToString goes straight into a tel: URI. A
        /// new Command is built on each get. A checklist without a number opens nothing.
        /// </summary>
        public ICommand Call
        {
            get
            {
                return new Command((phone) =>
                {
                    if (phone == null) return;
                    Launcher.OpenAsync(new Uri(string.Format("tel:{0}", phone.ToString())));
                });
            }
        }

        public ICommand Email
        {
            get
            {
                return new Command((email) =>
                {
                    // Like Call, this builds a new Command on each get, and the parameter's
                    // ToString is the recipient. WebUtility.UrlEncode turns spaces into '+', so
                    // each '+' is replaced with %20 to keep spaces in the mailto subject and body.
                    Launcher.OpenAsync(new Uri(string.Format("mailto:{0}?subject={1}&body={2}", email.ToString(), WebUtility.UrlEncode(GetEmailSubject()).Replace("+", "%20"), WebUtility.UrlEncode(GetEmailBody()).Replace("+", "%20"))));
                });
            }
        }

        public ICommand Map
        {
            get
            {
                return new Command((id) =>
                {
                    // The command parameter is ignored, and MapsUtil.LaunchMapApp receives this
                    // whole record instead.
                    MapsUtil.LaunchMapApp(this);
                    return;
                });
            }
        }


        public Guid ralsavel_visit_survey_uuid { get; set; }
        public int? survey_po_id { get; set; }
        public long survey_id { get; set; }
        public string survey_name { get; set; }
        public DateTime? start_datetime { get; set; }
        public decimal? start_lat { get; set; }
        public decimal? start_lon { get; set; }
        public DateTime? end_datetime { get; set; }
        public decimal? end_lat { get; set; }
        public decimal? end_lon { get; set; }
        public string formatted_address { get; set; }
        public string program_name { get; set; }
        public string project_manager_name { get; set; }
        public string project_manager_email { get; set; }
        public string project_manager_phone { get; set; }
        public int po_id { get; set; }
        public int order_number { get; set; }
        public long? location_no { get; set; }
        public decimal? lat { get; set; }
        public decimal? lon { get; set; }
        public string order_po_loc_no_str
        {
            get
            {
                // Example: order 1200, location 7 and po_id 0 give "Order 1200  ➙  Loc 7"; a po_id
                // above zero appends "  ➙  PO n". A null location_no prints as empty text after
                // "Loc ".
                return ("Order " + order_number.ToString()) + "  ➙  Loc " + location_no.ToString() + (po_id > 0 ? "  ➙  PO " + po_id.ToString() : "");
            }
        }
        public string customer_group_name { get; set; }
        public string familiar_name { get; set; }

        public string GetEmailSubject()
        {
            var s = "Vantage Point App - Question About Order " + order_number.ToString();
            // A positive PO number replaces the order number in the subject. For example, order
            // 1200 with PO 55 gives a subject ending "About PO 55".
            if (po_id > 0)
            {
                s = "Vantage Point App - Question About PO " + po_id.ToString();
            }
            return s;
        }

        public string GetEmailBody()
        {

            var sb = new StringBuilder();
            // The format text already ends in NewLine, so AppendLine leaves a blank line under the
            // heading.
            sb.AppendLine(string.Format("I have a question regarding the following Vantage Point order:{0}", Environment.NewLine));
            // Order and PO lines are written only for values above zero, so a zero value produces
            // no line.
            if (order_number > 0)
            {
                sb.AppendLine("Order #: " + order_number.ToString());
            }
            if (po_id > 0)
            {
                sb.AppendLine("PO #: " + po_id.ToString());
            }

            // A null location_no compared with 0 is false under lifted nullable comparison, so a
            // missing location is skipped as well.
            if (location_no > 0)
            {
                sb.AppendLine("Loc. #: " + location_no.ToString());
            }
            if (!String.IsNullOrEmpty(program_name))
            {
                sb.AppendLine("Program: " + program_name);
            }
            if (!String.IsNullOrEmpty(formatted_address))
            {
                sb.AppendLine("Address:");
                sb.AppendLine(formatted_address);
            }
            sb.AppendLine();
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// [Ignore] keeps sqlite-net from treating this computed text as a table column.
        /// </summary>
        [Ignore]
        public string SearchString
        {
            get
            {
                if (_searchString == null)
                {
                    // Fields are joined with no separator, so a term can match across field
                    // boundaries. Null strings and a null location_no add nothing, but a po_id of
                    // 0 adds "0".
                    _searchString = familiar_name + formatted_address + order_number.ToString() + po_id.ToString() + location_no.ToString() + project_manager_name + survey_name + program_name;
                }
                return _searchString;
            }
        }

    }
}
