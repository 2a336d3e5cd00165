using System;

namespace RalsaVel
{
    public interface IAppSingleton
    {
        public void TrackException(Exception e);
    }

    public static class AppSingleton
    {
        /// <summary>
        /// Global service instance; stays null until assigned elsewhere.
        /// </summary>
        public static IAppSingleton Instance;
    }
}
