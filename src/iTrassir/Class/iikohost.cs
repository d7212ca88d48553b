namespace iTrassir.Class
{
    /// <summary>
    /// iikoHost.xml: the back-office server's host:port and its login.
    /// </summary>
    public class iikohost
    {
        public string serviceHost { get; set; }
        public string login { get; set; }
        public string passw { get; set; }
    }
}
