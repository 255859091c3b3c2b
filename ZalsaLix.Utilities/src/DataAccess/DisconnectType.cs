namespace ZalsaLix.Utilities.DataAccess
{
    /// <summary>
    ///     Enumerator for disconnecting from the database.
    /// </summary>
    public enum DisconnectType
    {
        /// <summary>
        ///     Closes the active AdsConnection object.
        /// </summary>
        Current,

        /// <summary>
        ///     Closes all AdsConnection objects.
        /// </summary>
        All,

        /// <summary>
        ///     Flushes and closes all ADS connections.
        /// </summary>
        Flush
    }
}
