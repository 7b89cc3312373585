using GalroBex.Models.YarpModel;

namespace GalroBex.Models
{
    public class UserInfo
    {
        public string AuthTokenName { get; set; }
        /// <summary>
        /// Null or empty adds no domain configuration in SignalRClient.UserInfo.
        /// </summary>
        public List<DomainConfigModel> DomainConfigs { get; set; }
    }
}
