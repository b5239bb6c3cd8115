using System;
using CWDSLib;
using Stubs;

namespace Example
{
    /// <summary>
    /// Writes a value with attributes to a data item and reads it back, printing what the reader's
    /// events report. On Windows the sockets are made with new CWDataSocket(); here the stand-in's are.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "dstp://localhost/example";
            Data data = new Data(args.Length > 1 ? args[1] : "42");
            for (int i = 2; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new[] { '=' }, 2);
                data.SetAttribute(pair[0], pair.Length > 1 ? pair[1] : "");
            }
            using (DataSocket writer = new DataSocket())
            using (DataSocket reader = new DataSocket())
            {
                _INIDSCtlEvents_OnStatusUpdatedEventHandler onStatus = (status, error, message) =>
                    Console.WriteLine("status {0}, error {1}: {2}", (CWDSStatus)status, error, message);
                _INIDSCtlEvents_OnDataUpdatedEventHandler onData = received =>
                    Console.WriteLine("data, attributes [{0}]: {1}", string.Join(", ", (object[])received.GetAttributeNames()), received.GetFlexString());
                reader.OnStatusUpdated += onStatus;
                reader.OnDataUpdated += onData;
                writer.ConnectTo(url, CWDSAccessModes.cwdsWrite);
                reader.ConnectTo(url, CWDSAccessModes.cwdsReadAutoUpdate);
                writer.SyncWrite(data, 1000);
                reader.SyncRead(1000);
                reader.OnDataUpdated -= onData;
                reader.OnStatusUpdated -= onStatus;
                writer.Disconnect();
                reader.Disconnect();
            }
        }
    }
}
