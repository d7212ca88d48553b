namespace iTrassir.Class
{
    /// <summary>
    /// The POS transaction XML sent to the video server; elements in this order.
    /// </summary>
    public class transaction
    {
        public string event_type { get; set; }
        public string operation_id { get; set; }
        public string cashier { get; set; }
        public string date { get; set; }
        public string time { get; set; }
        public string name { get; set; }
        public string code { get; set; }
        public string quantity { get; set; }
        public string price { get; set; }
        public string weight { get; set; }
        public string position { get; set; }
    }
}
