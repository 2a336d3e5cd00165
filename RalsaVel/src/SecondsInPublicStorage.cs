namespace RalsaVel
{
    /// <summary>
    /// How long photos are kept in public storage. The values are the picker index stored as the
    /// "SavePhotosInPublicStorage" setting, so they must not change.
    /// </summary>
    public enum SecondsInPublicStorage
    {
        Never = 0,
        Week = 1,
        Month = 2,
        Forever = 3
    }
}
