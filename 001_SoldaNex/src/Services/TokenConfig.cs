using System;

namespace SoldaNex.Services
{
    /// <summary>
    /// An individual user's token as stored by ConfigService.
    /// </summary>
    public class IndividualTokenConfig
    {
        public string Token { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
    }

    /// <summary>
    /// This device's token from pairing, with the backend it belongs to, as stored by ConfigService.
    /// </summary>
    public class DeviceTokenConfig
    {
        public string Token { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
        public string BackendUrl { get; set; }
    }
}
