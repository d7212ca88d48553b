namespace iTrassir.Class
{
    /// <summary>
    /// One terminal of Settings.xml: the video server (TServer:TPort) its transactions go to.
    /// </summary>
    public class terminal_item
    {
        public string id { get; set; }
        public string name { get; set; }
        public string delete { get; set; }
        public string TServer { get; set; }
        public string TPort { get; set; }
        public bool fastfood { get; set; }
        public bool flag { get; set; }
    }
}
