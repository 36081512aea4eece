namespace TCIntegratorCommHelper
{
    /// <summary>
    /// The kind of event that one run posts to the integrator service.
    /// </summary>
    public enum HeartbeatType
    {
        Agent,
        ViewerStartEndSession,
        ViewerRemoteTechName,
        ServiceCheck,
        ProcessCheck
    }
}
