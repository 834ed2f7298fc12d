/*
 * Names a user by UserId and the new name, under the keys UserId and NewUsername in that order.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels
{
    [DataContract]
    public class UserRenameRequest
    {
        [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
        public Guid UserId { get; set; }
        [DataMember(Name = "NewUsername", IsRequired = true, Order = 2)]
        public string NewUsername { get; set; } = null!;
    }
}
