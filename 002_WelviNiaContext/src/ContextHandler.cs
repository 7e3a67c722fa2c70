/*
 * Holds a service context object set once at construction and publishes DestinationChanged.
 * Internal code raises it through RaiseDestinationChanged with an entity action and an
 * IConfigurationShortInfo. Handlers run synchronously on the raising thread, and nothing happens
 * when there are no subscribers.
 */
using WelviNia.Destination.Core;
using WelviNia.Context.Data;

namespace WelviNia.Context
{
    public class ContextHandler
    {
        public object ServiceContext { get; private set; }

        public ContextHandler(object serviceContext)
        {
            ServiceContext = serviceContext;
        }

        #region Events

        public event EventHandler<EntityChangedEventArgs<IConfigurationShortInfo>> DestinationChanged;

        #endregion

        #region Private 

        internal void RaiseDestinationChanged(IConfigurationShortInfo info, EntityAction action)
        {
            DestinationChanged?.Invoke(this, new EntityChangedEventArgs<IConfigurationShortInfo>(action, info));
        }

        #endregion
    }
}
