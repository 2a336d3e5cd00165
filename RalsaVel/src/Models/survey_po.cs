/*
 * Holds one site as a SQLite row keyed by id; every [Ignore] member is computed for display or
 * binding and is never stored. Call, Email and Map act on the device directly: Call opens a tel:
 * URI, Email builds a mailto: URI from GetEmailSubject and GetEmailBody, and Map hands the site to
 * MapsUtil. The other four commands only send this site through MessagingCenter under their own
 * message name, so a page subscribed to that name decides what happens. SearchString joins the
 * searchable fields once and reuses the result.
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
    /// <summary>
    /// A site (a PO line) as the server sends it and the phone stores it, with commands bound per
    /// row for calling, e-mailing, mapping and the site's messages.
    /// </summary>
    public class survey_po
    {
        /// <summary>
        /// A description longer than 100 characters is cut to its first 100 plus an ellipsis; one
        /// of exactly 100 is shown whole.
        /// </summary>
        private const int DESCRIPTION_FIXED_LENGTH = 100;
        /// <summary>
        /// Stays null until SearchString is first read.
        /// </summary>
        private string _searchString = null;

        [PrimaryKey]
        public int id { get; set; }
        public int po_id { get; set; }
        public int po_line_no { get; set; }
        public int order_number { get; set; }
        public int order_id { get; set; }
        public int so_line_no { get; set; }
        public string code_key { get; set; }
        public int vendor_id { get; set; }
        public string vendor_number { get; set; }
        public string vendor_name { get; set; }
        public string install_address1 { get; set; }
        public string install_address2 { get; set; }
        public string install_city { get; set; }
        public string install_state { get; set; }
        public string install_zip { get; set; }
        public string formatted_address { get; set; }
        public string instructions { get; set; }
        public string cust_ref { get; set; }
        public string familiar_name { get; set; }
        public long? location_no { get; set; }
        public int project_id { get; set; }
        public string program_name { get; set; }
        public string customer_group_name { get; set; }
        public decimal? lat { get; set; }
        public decimal? lon { get; set; }
        public string project_manager_name { get; set; }
        public string project_manager_email { get; set; }
        public string project_manager_phone { get; set; }
        public int company_id { get; set; }
        public int customer_group_id { get; set; }
        public int? location_id { get; set; }
        public DateTime modified_time { get; set; }
        public long last_mod_on_ms { get; set; }
        public string ralsavel_description { get; set; }
        public bool is_closed { get; set; }

        /// <summary>
        /// Miles from the phone's last known position; null until a position is known.
        /// </summary>
        [Ignore]
        public double? distance_away { get; set; }

        [Ignore]
        public bool show_trash_icon { get; set; }

        [Ignore]
        public string distance_away_str
        {
            get
            {
                // The "n1" format gives one decimal place with group separators in the current
                // culture, so 1234.56 becomes "1,234.6 mi" in en-US; no distance shows as an empty
                // string.
                return distance_away.HasValue ? distance_away.Value.ToString("n1") + " mi" : "";
            }
        }

        [Ignore]
        public bool has_long_description
        {
            get
            {
                // A null description counts as empty, so it is never long.
                return (ralsavel_description ?? "").Length > DESCRIPTION_FIXED_LENGTH;
            }
        }

        [Ignore]
        public string ralsavel_description_fixed_length
        {
            get
            {
                // Substring runs only when the text is longer than 100, so it stays in range; a
                // null description passes through as null.
                return has_long_description ? ralsavel_description.Substring(0, DESCRIPTION_FIXED_LENGTH) + "…" : ralsavel_description;
            }
        }

        [Ignore]
        public string order_po_loc_no_str
        {
            get
            {
                // An empty location_no prints as nothing after "Loc"; order 12, location 5 and
                // po_id 0 give "Order 12  ➙  Loc 5" with no PO part.
                return ("Order " + order_number.ToString()) + "  ➙  Loc " + location_no.ToString() + (po_id > 0 ? "  ➙  PO " + po_id.ToString() : "");
            }
        }

        /// <summary>
        /// The command parameter is the phone number; its ToString goes straight into a tel: URI.
        /// A site without a number opens nothing.
        /// </summary>
        [Ignore]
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

        /// <summary>
        /// Mails the project manager of this site; spaces become %20 as in PastSurvey.
        /// </summary>
        [Ignore]
        public ICommand Email
        {
            get
            {
                return new Command((id) =>
                {
                    // UrlEncode turns spaces into "+" and a literal plus into %2B, so replacing
                    // "+" with %20 changes only the spaces, which mail apps would otherwise show
                    // as plus signs.
                    Launcher.OpenAsync(new Uri(string.Format("mailto:{0}?subject={1}&body={2}", project_manager_email, WebUtility.UrlEncode(GetEmailSubject()).Replace("+", "%20"), WebUtility.UrlEncode(GetEmailBody()).Replace("+", "%20"))));
                });
            }
        }

        [Ignore]
        public ICommand Map
        {
            get
            {
                return new Command((id) =>
                {
                    // The command parameter is ignored; the whole site is passed.
                    MapsUtil.LaunchMapApp(this);
                });
            }
        }

        [Ignore]
        public ICommand ShowPOFullDescription
        {
            // With no subscriber to this message name, the tap does nothing.
            get { return new Command((id) => MessagingCenter.Send(this, "ShowPOFullDescription")); }
        }

        [Ignore]
        public ICommand ShowPOFullInstructions
        {
            get { return new Command((id) => MessagingCenter.Send(this, "ShowPOFullInstructions")); }
        }

        [Ignore]
        public ICommand QuickAdd
        {
            get { return new Command((id) => MessagingCenter.Send(this, "QuickAdd")); }
        }

        [Ignore]
        public ICommand SupportEmail
        {
            get { return new Command((id) => MessagingCenter.Send(this, "SupportEmail")); }
        }

        public string GetEmailSubject()
        {
            var s = "Vantage Point App - Question About Order " + order_number.ToString();
            // A positive po_id makes the subject name the PO instead of the order.
            if (po_id > 0)
            {
                s = "Vantage Point App - Question About PO " + po_id.ToString();
            }
            return s;
        }

        public string GetEmailBody()
        {
            var sb = new StringBuilder();
            // The format adds a newline and AppendLine adds another, so a blank line follows the
            // opening sentence.
            sb.AppendLine(string.Format("I have a question regarding the following Vantage Point order:{0}", Environment.NewLine));
            if (order_number > 0)
            {
                sb.AppendLine("Order #: " + order_number.ToString());
            }
            if (po_id > 0)
            {
                sb.AppendLine("PO #: " + po_id.ToString());
            }
            // A null location_no compares false here, so the line is left out.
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
        /// Cached on first read, as PastSurvey's.
        /// </summary>
        [Ignore]
        public string SearchString
        {
            get
            {
                if (_searchString == null)
                {
                    // Null parts join as empty strings and nothing separates the fields; changes
                    // made after the first read are not reflected because the value is cached.
                    _searchString = familiar_name + formatted_address + order_number.ToString() + po_id.ToString() + location_no.ToString() + project_manager_name + program_name + customer_group_name + ralsavel_description;
                }
                return _searchString;
            }
        }
    }
}
