/*
 * Opens the device's map app at a survey place by building a platform-specific URI and handing it
 * to the launcher. On iOS it builds an Apple Maps link and on Android a geo URI. On any other
 * platform no URI is built and nothing opens.
 */
using System;
using RalsaVel.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalsaVel.Util
{
    public class MapsUtil
    {
        public static void LaunchMapApp(survey_po place)
        {
            // familiar_name is used when present; "&" is spelled out. Name and address are
            // escaped whole, so a "#" or "&" in them cannot cut or split the query string.
            string name = System.Uri.EscapeDataString((place.familiar_name ?? place.customer_group_name).Replace("&", "and"));
            // Joins the coordinates with a comma, so lat 1.5 and lon 2.25 give "1.5,2.25".
            string loc = string.Format("{0},{1}", place.lat, place.lon);
            string addr = System.Uri.EscapeDataString(
                place.formatted_address.Replace(Environment.NewLine, " "));
            
            string uriMapApp = null;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    uriMapApp = string.Format("http://maps.apple.com/maps?q={0}",
                        name.Replace(' ', '+'));
                    // An address takes priority; coordinates are sent only when the escaped
                    // address is empty.
                    if (string.IsNullOrEmpty(addr))
                        uriMapApp += string.Format("&ll={0}", loc);
                    else
                        uriMapApp += string.Format("&address={0}", addr);
                    break;
                case Device.Android:
                    // Queries by address, or by coordinates when there is no address, with the
                    // name in parentheses as the label, e.g. "geo:0,0?q=1.5,2.25(Name)".
                    uriMapApp = string.Format("geo:0,0?q={0}({1})",
                        string.IsNullOrWhiteSpace(addr) ?
                        loc :
                        addr,
                        name);
                    break;
            }

            if (!string.IsNullOrEmpty(uriMapApp))
            {
                // Not awaited, so the method returns before the map app has opened.
                Launcher.OpenAsync(new Uri(uriMapApp));
            }
        }


        /// <summary>
        /// Same as the survey_po version except for the iOS URI.
        /// </summary>
        public static void LaunchMapApp(PastSurvey place)
        {
            string name = System.Uri.EscapeDataString((place.familiar_name ?? place.customer_group_name).Replace("&", "and"));
            string loc = string.Format("{0},{1}", place.lat, place.lon);
            string addr = System.Uri.EscapeDataString(
                place.formatted_address.Replace(Environment.NewLine, " "));

            string uriMapApp = null;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // For past surveys the iOS link always sends the coordinates in sll and never
                    // the address.
                    uriMapApp = string.Format("http://maps.apple.com/maps?q={0}&sll={1}", 
                        name.Replace(' ', '+'), loc);
                    break;
                case Device.Android:
                    uriMapApp = string.Format("geo:0,0?q={0}({1})",
                        string.IsNullOrWhiteSpace(addr) ?
                        loc :
                        addr,
                        name);
                    break;
            }

            if (!string.IsNullOrEmpty(uriMapApp))
            {
                Launcher.OpenAsync(new Uri(uriMapApp));
            }
        }

    }
}
