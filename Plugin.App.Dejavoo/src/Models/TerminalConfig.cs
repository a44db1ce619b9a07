namespace Plugin.App.Models
{
    /// <summary>
    /// One payment terminal; payments go to the main one.
    /// </summary>
    public class TerminalConfig
    {
        public string Tpn { get; set; }

        public string AuthKey { get; set; }

        public int MerchantNumber { get; set; }

        public bool IsMain { get; set; }
    }
}
