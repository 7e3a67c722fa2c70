/*
 * Names the kind of change applied to an entity: updated or deleted.
 */
namespace WelviNia.Context.Data
{
    public enum EntityAction
    {
        Updated = 0,
        Deleted,
    }
}
