namespace WelviNia.Context.Model
{
    /// <summary>
    /// Column names of the [Job] table that JobDatabaseHandler puts into its SQL text and parameter names.
    /// </summary>
    public static class JobModel
    {
        public const string JobId = "JobId";
        public const string ClientJobId = "ClientJobId";
        public const string LastRunAt = "LastRunAt";
    }
}
