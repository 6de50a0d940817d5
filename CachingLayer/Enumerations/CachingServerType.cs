namespace CachingLayer.Enumerations
{
    /// <summary>
    /// The type of cache server we're using
    /// </summary>
    public enum CachingServerType
    {
        /// <summary>
        /// Explicit values start at 1, so a zero left unset does not match any server type.
        /// </summary>
        Redis = 1,
        InMemoryCache = 2,
        Mongo = 3,
    }
}
