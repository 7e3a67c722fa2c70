using Quartz;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Service;
using WelviNia.Service.Account.Content;
using WelviNia.Service.Connection;

namespace WelviNia.Service.Context
{
    /// <summary>
    /// The service-wide state the listeners, handlers and the pipe server share.
    /// </summary>
    public class ServiceContext
    {
        /// <summary>
        /// Volatile, so a ComputerInfo set on one thread is seen by the collector thread and the
        /// handlers without a lock.
        /// </summary>
        private volatile ComputerInfo _computerInfo;

        internal ServiceContext(WelviNiaService service, ComputerInfo computerInfo)
        {
            Service = service;
            _computerInfo = computerInfo;
            // The service receives this context while Scheduler, HubConnection and
            // JobCredentialsService are still null.
            AccountContentService = new AccountContentService(this);
        }

        internal WelviNiaService Service { get; }

        public ComputerInfo ComputerInfo
        {
            get => _computerInfo;
            set => _computerInfo = value;
        }

        public IAccountContent AccountContentService { get; }

        public int AggressiveCycle { get; set; }

        public IScheduler Scheduler { get; set; }

        public HubConnectionService HubConnection { get; set; }

        public IJobCredentials JobCredentialsService { get; set; }
    }
}
