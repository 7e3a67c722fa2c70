namespace WelviNia.Defs.Messasges.Data.Job;

public class JobShortInfo : IJobShortInfo
{
    public int Id { get; set; }
    public bool IsScheduled { get; set; }
    public string Name { get; set; }
}
