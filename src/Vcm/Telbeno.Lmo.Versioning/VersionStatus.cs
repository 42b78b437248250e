namespace Telbeno.Lmo.Versioning
{
    /// <summary>
    /// The version status, as numbered in the status attributes of the version configuration.
    /// </summary>
    public enum VersionStatus
    {
        /// <summary>
        /// The numbers are the status attribute values in the config, so renumbering breaks the
        /// match.
        /// </summary>
        Ok = 0,
        Warning = 1,
        Error = 2
    }
}
