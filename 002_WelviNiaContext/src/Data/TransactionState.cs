/*
 * Lifecycle states for one nesting level of a transaction handler.
 */
namespace WelviNia.Context.Data
{
    public enum TransactionState
    {
        Created = 0,
        Held,
        Commited,
        RolledBack,
        Lost,
    }
}
