/*
 * A data contract pairing a session id with its upload and download speeds, all three required and
 * serialized in that order.
 */
using System.Runtime.Serialization;

namespace belmetro.server.FileServer.Models.Performance;

[DataContract]
public class SessionTransferSpeed
{
    [DataMember(Name = "SessionId", IsRequired = true, Order = 1)]
    public string SessionId { get; set; }

    [DataMember(Name = "UploadSpeed", IsRequired = true, Order = 2)]
    public double UploadSpeed { get; set; }

    [DataMember(Name = "DownloadSpeed", IsRequired = true, Order = 3)]
    public double DownloadSpeed { get; set; }
}
