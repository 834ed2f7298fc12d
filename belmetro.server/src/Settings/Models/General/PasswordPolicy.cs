/*
 * Holds password settings as a data contract: three flags, the time of the last change and two day
 * counts. Each DataMember fixes the key and its order, and IsRequired makes a data-contract
 * serializer reject input that lacks the key. PasswordLastUpdated is nullable, so its key must
 * appear but may carry null.
 */
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.General
{
    [DataContract]
    public class PasswordPolicy
    {
        [DataMember(Name = "UserCannotChangePassword", IsRequired = true, Order = 1)]
        public bool UserCannotChangePassword {  get; set; }
        [DataMember(Name = "UserMustCangePasswordAtNextLogon", IsRequired = true, Order = 2)]
        public bool UserMustCangePasswordAtNextLogon {  get; set; }
        [DataMember(Name = "PasswordNeverExpire", IsRequired = true, Order = 3)]
        public bool PasswordNeverExpire {  get; set; }
        [DataMember(Name = "PasswordLastUpdated", IsRequired = true, Order = 4)]
        public DateTime? PasswordLastUpdated { get; set; }
        [DataMember(Name = "PasswordValidLengthInDays", IsRequired = true, Order = 5)]
        public int PasswordValidLengthInDays {  get; set; }
        [DataMember(Name = "PasswordDaysToNotifyBeforeExpire", IsRequired = true, Order = 6)]
        public int PasswordDaysToNotifyBeforeExpire { get; set; }
    }
}
