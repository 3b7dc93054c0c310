namespace VMSManagedDatabases.Serialization
{
    /// <summary>
    /// What a factory's Test found out about a database
    /// </summary>
    public class DatabaseInfo
    {
        public bool CanCreate { get; set; }
        public bool CanReset { get; set; }
        public bool IsEmpty { get; set; }
        public bool IsValid { get; set; }
        public int RequiredVersion { get; set; }
        public string SystemId { get; set; }
        public int Version { get; set; }
    }
}
