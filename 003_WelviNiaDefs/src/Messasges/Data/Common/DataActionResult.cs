/*
 * Holds the outcome of a data action: an error, a success flag, a message text and a numeric
 * message type. CreateInstance rebuilds one from JSON text with Newtonsoft.Json.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace WelviNia.Defs.Messasges.Data.Common;

public class DataActionResult
{
    [DataMember]
    public Exception Error { get; set; }
    [DataMember]
    public bool          IsSuccess   { get; set; }
    [DataMember]
    public string        Message     { get; set; }
    public int           MessageType { get; set; }

    public DataActionResult()
    {
    }

    /// <summary>
    /// Maps JSON properties onto the settable properties through the public parameterless
    /// constructor.
    /// </summary>
    public static DataActionResult CreateInstance(string data)
    {            
        return JsonConvert.DeserializeObject<DataActionResult>(data);
    }
}
