// Stand-in for the control's data server: it lives inside the process, not on a network.
using System.Collections.Generic;
using CWDSLib;

namespace Stubs
{
    /// <summary>
    /// The current value of each URL and the sockets connected to it.
    /// </summary>
    internal static class DataServer
    {
        private static readonly Dictionary<string, Data> s_Values = new Dictionary<string, Data>();
        private static readonly Dictionary<string, List<DataSocket>> s_Sockets = new Dictionary<string, List<DataSocket>>();

        internal static void Join(string url, DataSocket socket)
        {
            if (!s_Sockets.TryGetValue(url, out List<DataSocket> sockets))
            {
                s_Sockets[url] = sockets = new List<DataSocket>();
            }
            sockets.Add(socket);
        }

        internal static void Leave(string url, DataSocket socket)
        {
            s_Sockets[url].Remove(socket);
        }

        internal static Data Read(string url)
        {
            s_Values.TryGetValue(url, out Data value);
            return value;
        }

        /// <summary>
        /// Stores a copy of value and hands it to every socket that reads the URL with auto-update.
        /// </summary>
        internal static void Write(string url, object value)
        {
            Data data = Data.Copy(value);
            s_Values[url] = data;
            foreach (DataSocket socket in s_Sockets[url].ToArray())
            {
                if (socket.Has(CWDSAccessModes.cwdsReadAutoUpdate))
                {
                    socket.RaiseDataUpdated(data);
                }
            }
        }
    }
}
