/*
 * Reply telling whether a path exists, echoing back the path that was checked.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models;

[DataContract]
public class ValidatePathResponse
{
    [DataMember(Name = "PathExists", IsRequired = true, Order = 1)]
    public bool PathExists { get; set; }

    [DataMember(Name = "Path", IsRequired = true, Order = 2)]
    public string Path { get; set; }
}
