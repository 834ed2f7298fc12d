/*
 * Speed limits for the user named by UserId, like SpeedLimit but with a UseDefault flag in front
 * of each of Dl and Ul. Each of the two therefore has three members: the default flag, the Has
 * flag and the value. All seven keys are required and serialized in the order given.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels
{
    [DataContract]
    public class UserSpeedLimitSettings
    {
        [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
        public Guid UserId { get; set; }
        [DataMember(Name = "UseDefaultDlSpeedLimit", IsRequired = true, Order = 2)]
        public bool UseDefaultDlSpeedLimit {  get; set; }
        [DataMember(Name = "HasDlSpeedLimit", IsRequired = true, Order = 3)]
        public bool HasDlSpeedLimit {  get; set; }
        [DataMember(Name = "DlSpeedLimit", IsRequired = true, Order = 4)]
        public double DlSpeedLimit { get; set; }
        [DataMember(Name = "UseDefaultUlSpeedLimit", IsRequired = true, Order = 5)]
        public bool UseDefaultUlSpeedLimit {  get; set; }
        [DataMember(Name = "HasUlSpeedLimit", IsRequired = true, Order = 6)]
        public bool HasUlSpeedLimit { get; set; }
        [DataMember(Name = "UlSpeedLimit", IsRequired = true, Order = 7)]
        public double UlSpeedLimit { get; set; }

    }
}
