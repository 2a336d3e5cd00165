namespace RalsaVel
{
    /// <summary>
    /// The answer to a permission request, sent as "PermissionRequested" once the user has
    /// answered; a waiting caller checks the permission again after it.
    /// </summary>
    public class PermissionRequestResult
    {
    }
}
