namespace sydaNia
{
    /// <summary>
    /// A name and value of an event.
    /// </summary>
    public class eventAttribute
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
