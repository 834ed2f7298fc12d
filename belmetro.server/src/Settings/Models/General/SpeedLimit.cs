/*
 * Holds two limits as a data contract under fixed keys and order. Each limit has its own flag as a
 * separate member, so a value may be stored while its flag is false.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.General
{
    [DataContract]
    public class SpeedLimit
    {
        [DataMember(Name = "HasDlSpeedLimit", IsRequired = true, Order = 1)]
        public bool HasDlSpeedLimit { get; set; }
        [DataMember(Name = "DlSpeedLimit", IsRequired = true, Order = 2)]
        public double DlSpeedLimit { get; set; }
        [DataMember(Name = "HasUlSpeedLimit", IsRequired = true, Order = 3)]
        public bool HasUlSpeedLimit { get; set; }
        [DataMember(Name = "UlSpeedLimit", IsRequired = true, Order = 4)]
        public double UlSpeedLimit { get; set; }
    }
}
