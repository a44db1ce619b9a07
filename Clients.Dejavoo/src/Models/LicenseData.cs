/*
 * Maps the lowercase JSON key "disabled" onto Disabled.
 */
using Newtonsoft.Json;

namespace Clients.Dejavoo.Models
{
    public class LicenseData
    {
        [JsonProperty("disabled")]
        public bool Disabled { get; set; }
    }
}
