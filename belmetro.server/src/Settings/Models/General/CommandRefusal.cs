using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models.General
{
    /// <summary>
    /// The body of <see cref="AdminCommands.CommandRefused"/>: which administration command the
    /// server refused, and why, so the editor that sent it is answered at once.
    /// </summary>
    [DataContract]
    public class CommandRefusal
    {
        /// <summary>
        /// The refused command's id, so the editor knows which of its waiting commands this ends.
        /// </summary>
        [DataMember(Name = "Command", IsRequired = true, Order = 1)]
        public uint Command { get; set; }

        [DataMember(Name = "Message", IsRequired = true, Order = 2)]
        public string? Message { get; set; }
    }
}
