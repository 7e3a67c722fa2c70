/*
 * Carries an EntityAction and the affected entity of type T as event data, both set once in the
 * constructor.
 */
using System;

namespace WelviNia.Context.Data
{
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityAction Action { get; private set; }
        public T Entity { get; private set; }

        public EntityChangedEventArgs(EntityAction action, T entity)
        {
            Action = action;
            Entity = entity;
        }
    }
}
