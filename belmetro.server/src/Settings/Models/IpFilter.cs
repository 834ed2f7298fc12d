/*
 * One IP filter rule: a FilterRuleTypes value, a Filter string, and three flags saying whether
 * that string is a CIDR range, a single address or a DNS lookup.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models;

[DataContract]
public class IpFilter
{
    [DataMember(Name = "FilterRuleType", IsRequired = true, Order = 1)]
    public FilterRuleTypes FilterRuleType { get; set; }

    [DataMember(Name = "IsCidr", IsRequired = true, Order = 2)]
    public bool IsCidr { get; set; }

    [DataMember(Name = "IsIp", IsRequired = true, Order = 3)]
    public bool IsIp { get; set; }

    [DataMember(Name = "IsDnsLookup", IsRequired = true, Order = 4)]
    public bool IsDnsLookup { get; set; }

    [DataMember(Name = "Filter", IsRequired = true, Order = 5)]
    public string Filter { get; set; }
}
