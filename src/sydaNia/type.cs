namespace sydaNia
{
    /// <summary>
    /// An event type of the metadata.
    /// </summary>
    public class type
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
