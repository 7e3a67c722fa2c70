/*
 * Groups a list of DataMessage items under one client key and request tag. The backing list starts
 * empty, so Messages is non-null until a setter assigns null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelviNia.Messages.Client.Core;

[DataContract]
public class DataMessagesPackage : IDataMessagesPackage
{
    [DataMember]
    public string ClientKey { get; set; }

    [DataMember]
    private List<DataMessage> newList = new();

    [DataMember]
    public List<DataMessage> Messages { get => newList; set => newList = value; }

    [DataMember]
    public string RequestTag { get; set; }
}
