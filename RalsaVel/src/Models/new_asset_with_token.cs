namespace RalsaVel.Models
{
    /// <summary>
    /// Pairs a new asset with the access token to send with its upload.
    /// </summary>
    public class new_asset_with_token
    {
        public new_asset asset { get; set; }
        public string access_token { get; set; }  

    }// end of class new_asset_with_token
}// end of namespace RalsaVel.Models
