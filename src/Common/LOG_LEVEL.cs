namespace TCIntegratorCommHelper.Common
{
    /// <summary>
    /// BALog's levels, from the least to the most detailed.
    /// </summary>
    public enum LOG_LEVEL
    {
        NORMAL,
        FULL_DEBUG
    }
}
