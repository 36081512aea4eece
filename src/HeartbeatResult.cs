namespace TCIntegratorCommHelper
{
    /// <summary>
    /// Result of an integrator call; its value is the process exit code.
    /// </summary>
    public enum HeartbeatResult
    {
        Success = 0,
        SuccessNoTLS = 1,
        SucessExpiredCert = 2,
        InvalidCertificate = 3,
        FailedWithException = 4
    }
}
