/*
 * Extends DatabaseHandler with a lazily built ClientContentDatabaseHandler. It is created once per
 * instance, using double-checked locking on a volatile field so concurrent first reads share one
 * object. Dispose only clears the Handler reference and closes no connection.
 */
namespace WelviNia.Context.Data
{
    public class ContextDatabaseHandler : DatabaseHandler, IDisposable
    {
        private volatile ClientContentDatabaseHandler _clientContent;

        private readonly object _syncRoot = new object();

        #region Properties 

        public ClientContentDatabaseHandler ClientContent
        {
            get
            {
                if (_clientContent is null)
                {
                    lock (_syncRoot)
                    {
                        if (_clientContent is null)
                        {
                            _clientContent = new ClientContentDatabaseHandler();
                        }
                    }
                }
                return _clientContent;
            }
        }
        
        public ContextHandler Handler
        { 
            get; 
            private set;
        }

        #endregion

        public void Dispose()
        {
            Handler = null;
        }
    }
}
