/*
 * Wraps a DbConnection transaction so that begin calls can nest: each Begin or BeginFake pushes a
 * depth entry marked Held, and only the outermost entry (key 0) opens the connection and commits
 * or rolls back the real DbTransaction. Inner Commit and Rollback calls only change the state of
 * the deepest Held entry. Dispose pops the top entry and rolls it back if it is still Held, so
 * depth keys stay in step only when every begin is matched by one Dispose. A fake begin opens the
 * connection without a transaction. A connection that closes or breaks mid-transaction clears all
 * entries and rolls back.
 */
using WelviNia.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace WelviNia.Context.Data
{
    public class TransactionHandler : IDisposable
    {
        /// <summary>
        /// Non-null only between a successful Begin at depth 0 and the outermost commit or
        /// rollback.
        /// </summary>
        private DbTransaction _transaction;
        /// <summary>
        /// Nesting levels keyed by depth, with 0 as the outermost; keys stay contiguous because a
        /// new key equals Count and Dispose removes key Count-1. Example: Begin then Begin gives
        /// {0: Held, 1: Held}.
        /// </summary>
        private Dictionary<int, TransactionState> _transactionStateStack;

        public DbConnection Connection { get; private set; }
        public string Database { get; private set; }
        public DatabaseHandler DbHandler { get; private set; }
        /// <summary>
        /// True when depth 0 was opened by BeginFake; a later Begin at a deeper level then starts
        /// no DbTransaction, and Commit skips removing a state handler that was never added.
        /// </summary>
        protected bool IsFakeTransactionHeld { get; private set; }
        public bool IsReadOnly { get; private set; }

        public TransactionHandler(DatabaseHandler dbHandler, DbConnection connection, bool isReadOnly)
        {
            DbHandler = dbHandler;
            Connection = connection;
            IsReadOnly = isReadOnly;
        }

        public TransactionHandler(DatabaseHandler dbHandler, string database, bool isReadOnly)
        {
            DbHandler = dbHandler;
            Database = database;
            IsReadOnly = isReadOnly;
        }

        public void Begin()
        {
            if (_transactionStateStack == null)
            {
                _transactionStateStack = [];
            }

            DbConnection con = Connection;
            // Only the outermost level touches the connection; nested calls just push another Held
            // entry.
            if (_transactionStateStack.Count == 0)
            {
                IsFakeTransactionHeld = false;
                try
                {
                    if (con.State == ConnectionState.Closed || con.State == ConnectionState.Broken)
                    {
                        con.Open();
                    }
                    _transaction = con.BeginTransaction();
                }
                catch (Exception e)
                {
                    // A failure to open or begin is logged and not rethrown, so the level is still
                    // pushed as Held with no DbTransaction behind it.
                    Rollback();
                    ExceptionExt.LogError("", "Begin", e);
                }
                // Watching state changes lets a dropped connection clear all levels and roll back
                // (see OnConnectionStateChange).
                con.StateChange += OnConnectionStateChange;
            }
            // The new depth equals the current count, e.g. key 1 when one level is already open.
            int key = _transactionStateStack.Count;
            _transactionStateStack.Add(key, TransactionState.Held);
        }

        public void BeginFake()
        {
            if (_transactionStateStack == null)
            {
                _transactionStateStack = [];
            }

            if (_transactionStateStack.Count == 0)
            {
                IsFakeTransactionHeld = true;
                DbConnection con = Connection;
                // A handler built from a database name has no Connection, so the fake level is
                // only recorded.
                if (con != null)
                {
                    try
                    {
                        if (con.State == ConnectionState.Closed || con.State == ConnectionState.Broken)
                        {
                            con.Open();
                        }
                    }
                    catch (Exception e)
                    {
                        // Unlike Begin, an open failure here is rethrown after logging, and no
                        // entry is pushed.
                        Rollback();
                        ExceptionExt.LogError("", "BeginFake", e);
                        throw;
                    }
                }
            }
            int key = _transactionStateStack.Count;
            _transactionStateStack.Add(key, TransactionState.Held);
        }

        /// <summary>
        /// Constructs a handler and begins it immediately; the caller owns the result and disposes
        /// it to close the level.
        /// </summary>
        public static TransactionHandler BeginFakeTransaction(DatabaseHandler dbHandler, DbConnection connection, bool isReadOnly)
        {
            TransactionHandler transaction = new(dbHandler, connection, isReadOnly);
            transaction.BeginFake();
            return transaction;
        }

        public static TransactionHandler BeginFakeTransaction(DatabaseHandler dbHandler, string database, bool isReadOnly)
        {
            TransactionHandler transaction = new(dbHandler, database, isReadOnly);
            transaction.BeginFake();
            return transaction;
        }

        public static TransactionHandler BeginTransaction(DatabaseHandler dbHandler, DbConnection connection, bool isReadOnly)
        {
            TransactionHandler transaction = new(dbHandler, connection, isReadOnly);
            transaction.Begin();
            return transaction;
        }

        /// <summary>
        /// Lets callers that may hold no handler commit without a null check.
        /// </summary>
        public static void Commit(TransactionHandler transaction)
        {
            transaction?.Commit();
        }

        public void Commit()
        {
            if (_transactionStateStack == null || _transactionStateStack.Count == 0)
            {
                return;
            }

            // Finds the deepest level still Held. Example: {0: Held, 1: Commited} gives 0, so this
            // call ends the outermost level. With no Held entry, the cast to int? makes
            // LastOrDefault return null, which becomes -1 below.
            int? number = _transactionStateStack
                .Where(x => x.Value == TransactionState.Held)
                .OrderBy(x => x.Key)
                .Select(x => (int?)x.Key)
                .LastOrDefault();

            int state = number ?? -1;
            // Only the outermost level commits the real transaction; inner commits just mark their
            // entry.
            if (state == 0)
            {
                if (_transaction != null)
                {
                    _transaction.Commit();
                    _transaction.Dispose();
                    _transaction = null;
                }
                DbConnection con = Connection;
                if (con != null)
                {
                    // A fake outermost level never subscribed, so there is nothing to remove.
                    if (IsFakeTransactionHeld == false)
                    {
                        con.StateChange -= OnConnectionStateChange;
                    }
                }
            }
            if (state >= 0)
            {
                _transactionStateStack[state] = TransactionState.Commited;
            }

        }

        public void Dispose()
        {
            // Pops the top level. Example: {0: Held, 1: Commited} sees 1 as Commited and only
            // removes key 1. An entry still Held was neither committed nor rolled back, so it is
            // rolled back first, which at depth 0 undoes the real transaction.
            if (_transactionStateStack != null && _transactionStateStack.Count > 0)
            {
                _ = _transactionStateStack.TryGetValue(_transactionStateStack.Count - 1, out TransactionState state);
                if (state == TransactionState.Held)
                {
                    Rollback();
                }
                _transactionStateStack.Remove(_transactionStateStack.Count - 1);
            }
        }

        /// <summary>
        /// Ends the outermost level without committing: it resets the fake flag, rolls back and
        /// releases any real transaction, and stops watching the connection.
        /// </summary>
        private void DoRollback()
        {
            if (IsFakeTransactionHeld)
            {
                IsFakeTransactionHeld = false;
            }
            if (_transaction != null)
            {
                _transaction.Rollback();
                _transaction.Dispose();
                _transaction = null;
            }
            DbConnection? con = Connection;
            if (con != null)
            {
                con.StateChange -= OnConnectionStateChange;
            }
        }

        /// <summary>
        /// When the connection closes or breaks, every level is dropped at once and rollback errors
        /// are swallowed; afterwards Commit, Rollback and Dispose find no entries and do nothing.
        /// </summary>
        private void OnConnectionStateChange(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState == System.Data.ConnectionState.Closed || e.CurrentState == ConnectionState.Broken)
            {
                int count = _transactionStateStack?.Count ?? 0;
                if (count > 0)
                {
                    _transactionStateStack?.Clear();
                    try
                    {
                        DoRollback();
                    }
                    catch (Exception _)
                    {
                        // ignored
                    }
                }
            }
        }

        public void Rollback()
        {
            if (_transactionStateStack == null || _transactionStateStack.Count == 0)
            {
                return;
            }

            int? number = _transactionStateStack
                .Where(x => x.Value == TransactionState.Held)
                .OrderBy(x => x.Key)
                .Select(x => (int?)x.Key)
                .LastOrDefault();

            int state = number ?? -1;
            // As in Commit, only the deepest Held level is marked. The real transaction is undone
            // only when that level is 0, so an inner rollback alone does not prevent a later outer
            // Commit.
            if (state == 0)
            {
                DoRollback();
            }
            if (state >= 0)
            {
                _transactionStateStack[state] = TransactionState.RolledBack;
            }
        }
    }
}
