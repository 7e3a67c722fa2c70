/*
 * Short job view: numeric id, name and whether it is scheduled.
 */
namespace WelviNia.Defs.Messasges.Data.Job;

public interface IJobShortInfo
{
    int    Id          { get; set; }
    bool   IsScheduled { get; set; }
    string Name        { get; set; }
}
