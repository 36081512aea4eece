namespace TCIntegratorCommHelper.Common
{
    /// <summary>
    /// One ini key of BAClientIni's settings table, whatever the type of its value.
    /// </summary>
    public interface ISetting
    {
        string ConfigSection { get; }
        string Key { get; }
        void SetValue(string stringValue);
    }
}
