/*
 * Email and password pair carried as the body of an authenticate request.
 */
namespace RalsaVel.Models
{
    public class PostAuthenticateParams
    {
        public string email { get; set; }
        public string password { get; set; }
    }
}
