// Stand-in for the COM data-socket control's connection point, which exists only on Windows.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Stubs
{
    /// <summary>
    /// Keeps the advised sinks, each under a cookie of its own, in the order they were advised.
    /// </summary>
    public class ConnectionPoint : IConnectionPoint
    {
        internal const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);

        private readonly SortedList<int, object> m_Sinks = new SortedList<int, object>();
        private int m_LastCookie;

        internal object[] Sinks
        {
            get { return new List<object>(m_Sinks.Values).ToArray(); }
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = ++m_LastCookie;
            m_Sinks.Add(pdwCookie, pUnkSink);
        }

        public void Unadvise(int dwCookie)
        {
            if (!m_Sinks.Remove(dwCookie))
            {
                throw new COMException("No sink is advised under this cookie.", CONNECT_E_NOCONNECTION);
            }
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            throw new NotImplementedException();
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            throw new NotImplementedException();
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The COM wrapper type that a ConnectionPoint is handed out as, so that callers hold a true
    /// COM object, as they do on Windows, and Marshal.ReleaseComObject accepts it.
    /// </summary>
    [ComImport]
    [Guid("6EDDC95F-D5E0-428A-8C99-9C22267E725A")]
    internal class ConnectionPointObject
    {
    }
}
