/*
 * Checks one set of job credentials through PipeChannels.TestJobCredentials on a background task
 * and exposes the outcome through the bindable Status and ErrorMessage properties. RunTestAsync
 * moves Status from Created to Running, and the task then sets Success or Failed. CancelTest sets
 * Cancelled at once, and the task discards whatever arrives after that. Each run owns its own
 * CancellationTokenSource, kept in a field that CancelTest reads. PropertyChanged for the outcome
 * is raised on the task's thread, not the caller's.
 */
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace WelviNia.ClientConfig.Model
{
    public enum JobCredentialsTestStatus
    {
        Created,
        Running,
        Success,
        Failed,
        Cancelled
    }

    public class CredentialsTest : INotifyPropertyChanged
    {
        private CancellationTokenSource _testCancellationTokenSource;

        private string _errorMessage;
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            private set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    RaisePropertyChanged("ErrorMessage");
                }
            }
        }

        private JobCredentialsInfo _jobCredentials;
        public JobCredentialsInfo JobCredentials
        {
            get
            {
                return _jobCredentials;
            }
            set
            {
                if (_jobCredentials != value)
                {
                    _jobCredentials = value;
                    RaisePropertyChanged("JobCredentials");
                }
            }
        }

        private JobCredentialsTestStatus _status;
        public JobCredentialsTestStatus Status
        {
            get
            {
                return _status;
            }
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    RaisePropertyChanged("Status");
                }
            }
        }

        public CredentialsTest()
        {
            _status = JobCredentialsTestStatus.Created;
        }

        /// <summary>
        /// Reads the field once, so a finishing task that clears it at the same moment cannot cause
        /// a null call. When no test is running the field is null and Status stays as it is. Cancel
        /// may hit a source the task has just disposed; that exception is swallowed and Status
        /// still becomes Cancelled. The token is not passed to TestJobCredentials, so a pipe call
        /// already under way runs to its end.
        /// </summary>
        public void CancelTest()
        {
            CancellationTokenSource tsCancel = _testCancellationTokenSource;

            if (tsCancel != null)
            {
                try
                {
                    tsCancel.Cancel();
                }
                catch (Exception)
                { }
                finally
                {
                    Status = JobCredentialsTestStatus.Cancelled;
                }
            }
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns false without starting anything when a test is already Running. Otherwise it
        /// returns true right after queuing the work, before any result exists.
        /// </summary>
        public bool RunTestAsync()
        {
            bool isRunning = (_status == JobCredentialsTestStatus.Running);

            if (isRunning)
            {
                return false;
            }

            Status = JobCredentialsTestStatus.Running;

            // The local copy lets this task check and dispose its own source even after a later
            // run replaces the field.
            var mTokenSource = _testCancellationTokenSource = new CancellationTokenSource();

            Task.Factory
              .StartNew(() =>
              {
                  try
                  {
                      // JobCredentials is read when the task runs, not when RunTestAsync is
                      // called, so a value set just after the call may be the one tested.
                      var jct = PipeChannels.TestJobCredentials(JobCredentials);
                      // A result that arrives after CancelTest is dropped.
                      mTokenSource.Token.ThrowIfCancellationRequested();
                      
                      ErrorMessage = jct.ErrorMessage;
                      
                      ErrorMessage = jct.ErrorMessage;
                      Status = jct.IsSuccess ? JobCredentialsTestStatus.Success : JobCredentialsTestStatus.Failed;
                  }
                  catch (Exception ex)
                  {
                      // A cancelled test keeps the Cancelled status, or a newer test's status,
                      // instead of overwriting it with Failed.
                      if (!mTokenSource.IsCancellationRequested)
                      {
                          ErrorMessage = ex.Message;
                          Status = JobCredentialsTestStatus.Failed;
                      }
                  }
                  finally
                  {
                      // Clears the field only if a newer test has not replaced it, then disposes
                      // this test's own source.
                      Interlocked.CompareExchange(ref _testCancellationTokenSource, null, mTokenSource);
                      mTokenSource.Dispose();
                  }
              })
              .ContinueWith((t) =>
              {
                  Exception ex = t.Exception;
              });

            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
