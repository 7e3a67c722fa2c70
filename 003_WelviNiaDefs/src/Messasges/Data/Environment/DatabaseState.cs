/*
 * Database states as a data-contract enum; the numbers 0 to 7 and StringValue texts line up with
 * SQL Server's sys.databases state and state_desc.
 */
using System.Runtime.Serialization;

namespace WelviNia.Defs.Messasges.Data.Environment;

[DataContract]
public enum DatabaseState
{
    /// <summary>
    /// EnumMember has no Value, so data contract serialization writes member names such as
    /// RecoveryPending, not the StringValue text.
    /// </summary>
    [EnumMember][StringValue("ONLINE")]           Online          = 0,
    [EnumMember][StringValue("RESTORING")]        Restoring       = 1,
    [EnumMember][StringValue("RECOVERING")]       Recovering      = 2,
    [EnumMember][StringValue("RECOVERY_PENDING")] RecoveryPending = 3,
    [EnumMember][StringValue("SUSPECT")]          Suspect         = 4,
    [EnumMember][StringValue("EMERGENCY")]        Emergency       = 5,
    [EnumMember][StringValue("OFFLINE")]          Offline         = 6,
    [EnumMember][StringValue("COPYING")]          Copying         = 7
}
