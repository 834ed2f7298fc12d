/*
 * A data contract of server-wide figures: total upload and download speeds, orphan connections and
 * the session count, all required and serialized in the order their Order values give.
 */
using System.Runtime.Serialization;

namespace belmetro.server.FileServer.Models.Performance;

[DataContract]
public class ServerTotals
{
    [DataMember(Name = "TotalUploadSpeed", IsRequired = true, Order = 1)]
    public double TotalUploadSpeed { get; set; }

    [DataMember(Name = "TotalDownloadSpeed", IsRequired = true, Order = 2)]
    public double TotalDownloadSpeed { get; set; }

    [DataMember(Name = "OrphanConnections", IsRequired = true, Order = 3)]
    public int OrphanConnections { get; set; }

    [DataMember(Name = "Sessions", IsRequired = true, Order = 4)]
    public int Sessions { get; set; }
}
