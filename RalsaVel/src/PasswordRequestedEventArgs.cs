/*
 * Event arguments that carry an email string with a password request.
 */
namespace RalsaVel
{
    using System;

    public class PasswordRequestedEventArgs : EventArgs
    {
        public string email { get; set; }
    }
}
