// Stand-in for the COM data-socket control, which exists only on Windows. It connects to the
// items of the in-process DataServer and raises its events through the library's event provider.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using CWDSLib;

namespace Stubs
{
    public class DataSocket : CWDataSocket, IConnectionPointContainer, IDisposable
    {
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        private readonly ConnectionPoint m_ConnectionPoint = new ConnectionPoint();
        private _INIDSCtlEvents_Event m_EventProvider;
        private string m_URL = "";
        private CWDSAccessModes m_AccessMode;
        /// <summary>
        /// The URL of the item this socket is connected to, null while unconnected.
        /// </summary>
        private string m_ConnectedURL;

        /// <summary>
        /// True when connected with every bit of access.
        /// </summary>
        internal bool Has(CWDSAccessModes access)
        {
            return m_ConnectedURL != null && (m_AccessMode & access) == access;
        }

        public void Connect()
        {
            SyncConnect(0);
        }

        public void ConnectTo(string URL, CWDSAccessModes AccessMode)
        {
            SyncConnectTo(URL, AccessMode, 0);
        }

        public void Disconnect()
        {
            SyncDisconnect(0);
        }

        public void Update()
        {
            SyncRead(0);
        }

        /// <summary>
        /// There is no dialog here: startURL is taken as chosen, and an omitted or empty one is a cancel.
        /// </summary>
        public bool SelectURL(object startURL, object Title, object Options, object Filters)
        {
            string url = startURL as string;
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            m_URL = url;
            return true;
        }

        public void AboutBox()
        {
            Console.WriteLine("Stubs.DataSocket: an in-process stand-in for the COM data-socket control");
        }

        public bool SyncConnect(int Timeout)
        {
            return SyncConnectTo(m_URL, m_AccessMode, Timeout);
        }

        public bool SyncConnectTo(string URL, CWDSAccessModes AccessMode, int Timeout)
        {
            if (string.IsNullOrEmpty(URL))
            {
                RaiseStatusUpdated(CWDSStatus.cwdsConnectionError, E_INVALIDARG, "There is no URL to connect to.");
                return false;
            }
            if (m_ConnectedURL != null)
            {
                DataServer.Leave(m_ConnectedURL, this);
            }
            m_URL = m_ConnectedURL = URL;
            m_AccessMode = AccessMode;
            DataServer.Join(URL, this);
            RaiseStatusUpdated(CWDSStatus.cwdsConnectionActive, 0, "Connected to " + URL);
            return true;
        }

        public bool SyncDisconnect(int Timeout)
        {
            if (m_ConnectedURL != null)
            {
                DataServer.Leave(m_ConnectedURL, this);
                m_ConnectedURL = null;
            }
            RaiseStatusUpdated(CWDSStatus.cwdsUnconnected, 0, "Unconnected");
            return true;
        }

        public bool SyncWrite(object Data, int Timeout)
        {
            if (!Has(CWDSAccessModes.cwdsWrite))
            {
                return false;
            }
            DataServer.Write(m_ConnectedURL, Data);
            return true;
        }

        public bool SyncRead(int Timeout)
        {
            Data value = Has(CWDSAccessModes.cwdsRead) ? DataServer.Read(m_ConnectedURL) : null;
            if (value == null)
            {
                return false;
            }
            RaiseDataUpdated(value);
            return true;
        }

        /// <summary>
        /// The library's own event provider, created once with this socket as its container, as the
        /// runtime does on Windows when a handler is first added to the COM object.
        /// </summary>
        private _INIDSCtlEvents_Event EventProvider
        {
            get
            {
                if (m_EventProvider == null)
                {
                    Type provider = typeof(_INIDSCtlEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider;
                    m_EventProvider = (_INIDSCtlEvents_Event)Activator.CreateInstance(provider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { this }, null);
                }
                return m_EventProvider;
            }
        }

        public event _INIDSCtlEvents_OnDataUpdatedEventHandler OnDataUpdated
        {
            add { EventProvider.OnDataUpdated += value; }
            remove { EventProvider.OnDataUpdated -= value; }
        }

        public event _INIDSCtlEvents_OnStatusUpdatedEventHandler OnStatusUpdated
        {
            add { EventProvider.OnStatusUpdated += value; }
            remove { EventProvider.OnStatusUpdated -= value; }
        }

        internal void RaiseDataUpdated(CWData data)
        {
            foreach (_INIDSCtlEvents sink in m_ConnectionPoint.Sinks)
            {
                sink.OnDataUpdated(data);
            }
        }

        private void RaiseStatusUpdated(CWDSStatus status, int error, string message)
        {
            foreach (_INIDSCtlEvents sink in m_ConnectionPoint.Sinks)
            {
                sink.OnStatusUpdated((int)status, error, message);
            }
        }

        /// <summary>
        /// Hands the connection point out as a true COM wrapper, as a COM object does.
        /// </summary>
        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(_INIDSCtlEvents).GUID)
            {
                throw new COMException("The control has no connection point for this interface.", ConnectionPoint.CONNECT_E_NOCONNECTION);
            }
            IntPtr unknown = Marshal.GetIUnknownForObject(m_ConnectionPoint);
            try
            {
                ppCP = (IConnectionPoint)Marshal.GetTypedObjectForIUnknown(unknown, typeof(ConnectionPointObject));
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Disposes the event provider, as releasing the COM object does.
        /// </summary>
        public void Dispose()
        {
            if (m_EventProvider != null)
            {
                ((IDisposable)m_EventProvider).Dispose();
                m_EventProvider = null;
            }
        }
    }
}
