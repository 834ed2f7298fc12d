/*
 * Reply for a user operation with a HasError flag. The Error property is serialized under the key
 * ErrorMessage, so JSON readers must use that name, not Error.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.UserModels
{
    [DataContract]
    public class UserResponse
    {
        [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
        public Guid UserId { get; set; }
        [DataMember(Name = "UserName", IsRequired = true, Order = 2)]
        public string UserName { get; set; }= null!;
        [DataMember(Name = "HasError", IsRequired = true, Order = 3)]
        public bool HasError { get; set; }
        [DataMember(Name = "ErrorMessage", IsRequired = true, Order = 4)]
        public string Error { get; set; } = null!;
    }
}
