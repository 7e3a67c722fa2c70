/*
 * Data contract for a stored job credential set, with a 64-bit id and a name; PipeChannels sends
 * it over IPC.
 */
using WelviNia.Defs.Job.Core;
using WelviNia.Defs.Local;
using WelviNia.Tools;
using System;
using System.Runtime.Serialization;
using WelviNia.Defs;

namespace WelviNia.Defs.ClientContent
{
    [DataContract]
    public class JobCredentialsInfo
    {
        [DataMember]
        public Int64 JobCredentialsId { get; set; }

        [DataMember]
        public String Name { get; set; }
    }
}
