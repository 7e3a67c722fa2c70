namespace WelviNia.Defs.DataContext
{
    /// <summary>
    /// Column names of the local [Destination] table; they are put into SQL text and parameter names.
    /// </summary>
    public static class DestinationEntityModel
    {
        public const string DestinationId = "DestinationId";
        public const string DestinationGlobalId = "DestinationGlobalId";
        public const string DestinationName = "DestinationName";
        public const string DestinationType = "DestinationType";
        public const string DestinationSettings = "DestinationSettings";
        public const string LastModifiedAt = "LastModifiedAt";
    }
}
