namespace iTrassir.Class
{
    /// <summary>
    /// A discount card type of the back-office.
    /// </summary>
    public class discount_item
    {
        public string name { get; set; }
        public string shname { get; set; }
        public string percent { get; set; }
        public string id { get; set; }
    }
}
