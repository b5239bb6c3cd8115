/*
 * Exposes a COM data socket control and its data objects to .NET, and turns the control's
 * connection-point events into ordinary C# events. Callers write new CWDataSocket() or new
 * CWData(), which the CoClass attributes map to CWDataSocketClass and CWDataClass. The runtime
 * forwards their extern methods to the COM object by dispatch id. Adding an OnDataUpdated or
 * OnStatusUpdated handler goes through _INIDSCtlEvents_EventProvider, which looks up the control's
 * connection point and advises one _INIDSCtlEvents_SinkHelper per handler. Removing the last
 * handler releases that connection point, so the next add looks it up again.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace CWDSLib
{

    /// <summary>
    /// The control calls this object through _INIDSCtlEvents once it has been advised. Each
    /// instance serves exactly one handler: the provider fills only one of the two delegate fields,
    /// so the other event is always ignored by its null check.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _INIDSCtlEvents_SinkHelper : _INIDSCtlEvents
    {
        /// <summary>
        /// Set by the provider only for sinks created while adding an OnDataUpdated handler; a
        /// remove compares it against the handler being removed.
        /// </summary>
        public _INIDSCtlEvents_OnDataUpdatedEventHandler m_OnDataUpdatedDelegate;
        public _INIDSCtlEvents_OnStatusUpdatedEventHandler m_OnStatusUpdatedDelegate;
        /// <summary>
        /// Cookie returned by IConnectionPoint.Advise for this sink; the provider passes it back to
        /// Unadvise when the handler is removed or the provider is finalized.
        /// </summary>
        public int m_dwCookie;
        public void OnDataUpdated(CWData data)
        {
            // The null check makes a sink that holds only a status handler ignore data callbacks,
            // rather than throwing back into the control.
            if (m_OnDataUpdatedDelegate != null)
            {
                m_OnDataUpdatedDelegate(data);
            }
        }

        public void OnStatusUpdated(int status, int error, string message)
        {
            // Same guard as OnDataUpdated, for sinks that hold only a data handler.
            if (m_OnStatusUpdatedDelegate != null)
            {
                m_OnStatusUpdatedDelegate(status, error, message);
            }
        }

        /// <summary>
        /// Internal, so only the provider in this assembly creates sinks; it assigns the cookie and
        /// one delegate right after Advise.
        /// </summary>
        internal _INIDSCtlEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_OnDataUpdatedDelegate = null;
            m_OnStatusUpdatedDelegate = null;
        }
    }
    /// <summary>
    /// Bridges the managed event accessors to the COM connection point of the container it was
    /// built with. m_ConnectionPoint and m_aEventSinkHelpers are set together in Init and cleared
    /// together, so a null connection point always means there are no live sinks. Every accessor
    /// and Finalize locks on this instance, which serializes adds and removes.
    /// </summary>
    internal sealed class _INIDSCtlEvents_EventProvider : _INIDSCtlEvents_Event, IDisposable
    {
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// One shared list for sinks of both events, in the order they were added; the
        /// release-on-last check in remove counts sinks of both kinds.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        private void Init()
        {
            // The GUID comes from the Guid attribute on _INIDSCtlEvents, so the lookup asks the
            // control for the connection point of that exact source interface.
            Guid varId = typeof(_INIDSCtlEvents).GUID;
            m_ConnectionPointContainer.FindConnectionPoint(ref varId, out m_ConnectionPoint);
            // A fresh list on every Init; any earlier list was already discarded when the
            // connection point was released.
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public event _INIDSCtlEvents_OnDataUpdatedEventHandler OnDataUpdated
        {
            add
            {
                Monitor.Enter(this);
                try
                {
                    // Null both on first use and after the last handler was removed, in which case
                    // the connection point is looked up again.
                    if (m_ConnectionPoint == null)
                    {
                        Init();
                    }
                    // Each handler gets its own sink and its own cookie, even when the same
                    // delegate is added twice; each copy is later removed one at a time.
                    _INIDSCtlEvents_SinkHelper sinkHelper = new _INIDSCtlEvents_SinkHelper();
                    int pdwCookie = 0;
                    // If Advise throws, the sink is never added to the list, and the finally block
                    // still releases the lock.
                    m_ConnectionPoint.Advise(sinkHelper, out pdwCookie);
                    sinkHelper.m_dwCookie = pdwCookie;
                    sinkHelper.m_OnDataUpdatedDelegate = value;
                    m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            remove
            {
                Monitor.Enter(this);
                try
                {
                    // The list is null when no handler was ever added or the last one was removed;
                    // removing in that state does nothing.
                    if (m_aEventSinkHelpers != null)
                    {
                        // Count is read before the removal, so "count <= 1" below means the list
                        // held only this sink and is now empty.
                        int count = m_aEventSinkHelpers.Count;
                        int index = 0;
                        if (0 < count)
                        {
                            do
                            {
                                _INIDSCtlEvents_SinkHelper sinkHelper = (_INIDSCtlEvents_SinkHelper)m_aEventSinkHelpers[index];
                                // Only the first matching sink is removed. A sink that holds a
                                // status handler has a null data delegate and is skipped.
                                if (sinkHelper.m_OnDataUpdatedDelegate != null && sinkHelper.m_OnDataUpdatedDelegate.Equals(value))
                                {
                                    m_aEventSinkHelpers.RemoveAt(index);
                                    m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                    // With sinks A (data) and B (status), removing A sees count 2
                                    // and keeps the connection point for B. Removing B next sees
                                    // count 1, releases the connection point and clears the list.
                                    if (count <= 1)
                                    {
                                        Marshal.ReleaseComObject(m_ConnectionPoint);
                                        m_ConnectionPoint = null;
                                        m_aEventSinkHelpers = null;
                                    }
                                    // The break keeps the loop from reading past the shortened
                                    // list, since count still holds the old size.
                                    break;
                                }
                                // Reaching the end without a match, as for a handler that was
                                // never added, leaves everything unchanged.
                                index++;
                            }
                            while (index < count);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Mirrors OnDataUpdated but stores and matches the status delegate; both events share the
        /// same connection point and sink list.
        /// </summary>
        public event _INIDSCtlEvents_OnStatusUpdatedEventHandler OnStatusUpdated
        {
            add
            {
                Monitor.Enter(this);
                try
                {
                    if (m_ConnectionPoint == null)
                    {
                        Init();
                    }
                    _INIDSCtlEvents_SinkHelper sinkHelper = new _INIDSCtlEvents_SinkHelper();
                    int pdwCookie = 0;
                    m_ConnectionPoint.Advise(sinkHelper, out pdwCookie);
                    sinkHelper.m_dwCookie = pdwCookie;
                    sinkHelper.m_OnStatusUpdatedDelegate = value;
                    m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            remove
            {
                Monitor.Enter(this);
                try
                {
                    if (m_aEventSinkHelpers != null)
                    {
                        int count = m_aEventSinkHelpers.Count;
                        int index = 0;
                        if (0 < count)
                        {
                            do
                            {
                                _INIDSCtlEvents_SinkHelper sinkHelper = (_INIDSCtlEvents_SinkHelper)m_aEventSinkHelpers[index];
                                // A sink that holds a data handler has a null status delegate here
                                // and is skipped.
                                if (sinkHelper.m_OnStatusUpdatedDelegate != null && sinkHelper.m_OnStatusUpdatedDelegate.Equals(value))
                                {
                                    m_aEventSinkHelpers.RemoveAt(index);
                                    m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                    // As for the data event, the connection point is released only
                                    // when this was the last sink of either kind.
                                    if (count <= 1)
                                    {
                                        Marshal.ReleaseComObject(m_ConnectionPoint);
                                        m_ConnectionPoint = null;
                                        m_aEventSinkHelpers = null;
                                    }
                                    break;
                                }
                                index++;
                            }
                            while (index < count);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        public _INIDSCtlEvents_EventProvider(object container)
        {
            // The runtime passes the COM object that events are being added to. The cast throws if
            // that object is not a connection point container.
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)container;
        }

        public void Dispose()
        {
            // Dispose runs the same teardown as Finalize and then suppresses finalization, so the
            // teardown does not run a second time for this object.
            Finalize();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unadvises every sink still in the list by its cookie, then releases the connection point
        /// as the last remove does. A provider that never found its connection point has nothing to do.
        /// </summary>
        public void Finalize()
        {
            Monitor.Enter(this);
            try
            {
                if (m_ConnectionPoint != null)
                {
                    // The list is non-null here because it is always set and cleared together with
                    // the connection point. Sinks are unadvised in place, and the whole list is
                    // dropped afterwards.
                    int count = m_aEventSinkHelpers.Count;
                    int index = 0;
                    if (0 < count)
                    {
                        do
                        {
                            _INIDSCtlEvents_SinkHelper sinkHelper = (_INIDSCtlEvents_SinkHelper)m_aEventSinkHelpers[index];
                            m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                            index++;
                        }
                        while (index < count);
                    }
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                    m_ConnectionPoint = null;
                    m_aEventSinkHelpers = null;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
    /// <summary>
    /// The values fit a flag layout. Each AutoUpdate mode is its plain mode plus 1 (Read 2 → 3,
    /// Write 4 → 5). ReadWriteAutoUpdate is 2|4|1 = 7, and the Buffered modes add 8 (Read 2 → 10,
    /// ReadWriteAutoUpdate 7 → 15).
    /// </summary>
    public enum CWDSAccessModes
    {
        cwdsRead = 2,
        cwdsReadAutoUpdate = 3,
        cwdsWrite = 4,
        cwdsWriteAutoUpdate = 5,
        cwdsReadWriteAutoUpdate = 7,
        cwdsReadBuffered = 10,
        cwdsReadBufferedAutoUpdate = 11,
        cwdsReadWriteBufferedAutoUpdate = 15
    }

    /// <summary>
    /// The listed values group by their top two bits. Those bits are 0x00 for Bad and its variants
    /// (ConfigError 0x04 to OutOfService 0x1C), 0x40 for Uncertain and its variants (LastUsable
    /// 0x44 to SubNormal 0x58), and 0xC0 for Good and LocalOverride (0xD8).
    /// </summary>
    public enum CWDSOPCQuality
    {
        cwdsOPCGood = 0xC0,
        cwdsOPCBad = 0x00,
        cwdsOPCUncertain = 0x40,
        cwdsOPCConfigError = 0x04,
        cwdsOPCNotConnected = 0x08,
        cwdsOPCDeviceFailure = 0x0C,
        cwdsOPCSensorFailure = 0x10,
        cwdsOPCLastKnown = 0x14,
        cwdsOPCCommFailure = 0x18,
        cwdsOPCOutOfService = 0x1C,
        cwdsOPCLastUsable = 0x44,
        cwdsOPCSensorCal = 0x50,
        cwdsOPCEguExceeded = 0x54,
        cwdsOPCSubNormal = 0x58,
        cwdsOPCLocalOverride = 0xD8
    }

    public enum CWDSReadMode
    {
        cwdsReadsAsynchronous = 1,
        /// <summary>
        /// No explicit value, so this is 2, one past the asynchronous mode.
        /// </summary>
        cwdsReadsSynchronous
    }

    /// <summary>
    /// Numbered from 1: Unconnected 1, ConnectionActive 2, ConnectionIdle 3, ConnectionError 4,
    /// Connecting 5.
    /// </summary>
    public enum CWDSStatus
    {
        cwdsUnconnected = 1,
        cwdsConnectionActive,
        cwdsConnectionIdle,
        cwdsConnectionError,
        cwdsConnecting
    }


    /// <summary>
    /// A dual interface, so its methods are called by dispatch id through IDispatch or through the
    /// vtable.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("AC74EF34-F94C-11D0-80F9-00A02454310A")]
    [DefaultMember("_Value")]
    public interface ICWData
    {
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CWData GetAttribute([In][MarshalAs(UnmanagedType.Struct)] object Name, [In][MarshalAs(UnmanagedType.Struct)] object Default);

        [DispId(3)]
        void SetAttribute([In][MarshalAs(UnmanagedType.Struct)] object Name, [In][MarshalAs(UnmanagedType.Struct)] object Value);

        [DispId(4)]
        bool HasAttribute([In][MarshalAs(UnmanagedType.Struct)] object Name);

        [DispId(5)]
        void DeleteAttribute([In][MarshalAs(UnmanagedType.Struct)] object Name);

        [DispId(6)]
        void CopyFrom([In][MarshalAs(UnmanagedType.Interface)] CWData Source);

        [DispId(7)]
        void Reset();

        [DispId(8)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetAttributeNames();

        [TypeLibFunc(TypeLibFuncFlags.FHidden)]
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetFlexString();

        [DispId(10)]
        [TypeLibFunc(TypeLibFuncFlags.FHidden)]
        void SetFromFlexString([In][MarshalAs(UnmanagedType.Struct)] object FlexString);
    }
    /// <summary>
    /// Calls on its extern members are routed by the runtime to the COM object this class wraps; it
    /// has no managed bodies.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [DefaultMember("_Value")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("AC74EF35-F94C-11D0-80F9-00A02454310A")]
    public class CWDataClass : ICWData, CWData
    {
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CWData GetAttribute([In][MarshalAs(UnmanagedType.Struct)] object Name, [In][MarshalAs(UnmanagedType.Struct)] object Default);

        [DispId(3)]
        public virtual extern void SetAttribute([In][MarshalAs(UnmanagedType.Struct)] object Name, [In][MarshalAs(UnmanagedType.Struct)] object Value);

        [DispId(4)]
        public virtual extern bool HasAttribute([In][MarshalAs(UnmanagedType.Struct)] object Name);

        [DispId(5)]
        public virtual extern void DeleteAttribute([In][MarshalAs(UnmanagedType.Struct)] object Name);

        [DispId(6)]
        public virtual extern void CopyFrom([In][MarshalAs(UnmanagedType.Interface)] CWData Source);

        [DispId(7)]
        public virtual extern void Reset();

        [DispId(8)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetAttributeNames();

        [TypeLibFunc(TypeLibFuncFlags.FHidden)]
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetFlexString();

        [DispId(10)]
        [TypeLibFunc(TypeLibFuncFlags.FHidden)]
        public virtual extern void SetFromFlexString([In][MarshalAs(UnmanagedType.Struct)] object FlexString);
    }
    /// <summary>
    /// Because of CoClass, "new CWDataSocket()" creates a CWDataSocketClass. The inherited
    /// _INIDSCtlEvents_Event gives callers the two events on the same reference.
    /// </summary>
    [CoClass(typeof(CWDataSocketClass))]
    [Guid("A7C10FE3-E3FC-11D0-80E8-00A02454310A")]
    [ComImport]
    public interface CWDataSocket : INIDSCtl, _INIDSCtlEvents_Event
    {
    }
    /// <summary>
    /// ComSourceInterfaces names _INIDSCtlEvents as the outgoing interface, with the doubled null
    /// ending the list of names.
    /// </summary>
    [ComImport]
    [Guid("A7C10FE5-E3FC-11D0-80E8-00A02454310A")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FLicensed | TypeLibTypeFlags.FControl)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces("CWDSLib._INIDSCtlEvents\0\0")]
    public class CWDataSocketClass : INIDSCtl, CWDataSocket, _INIDSCtlEvents_Event
    {
        [DispId(12)]
        public virtual extern void Connect();

        [DispId(13)]
        public virtual extern void ConnectTo([MarshalAs(UnmanagedType.BStr)] string URL, CWDSAccessModes AccessMode);

        [DispId(14)]
        public virtual extern void Disconnect();

        [DispId(15)]
        public virtual extern void Update();

        [DispId(16)]
        public virtual extern bool SelectURL([MarshalAs(UnmanagedType.Struct)][Optional] object startURL, [MarshalAs(UnmanagedType.Struct)][Optional] object Title, [Optional][MarshalAs(UnmanagedType.Struct)] object Options, [Optional][MarshalAs(UnmanagedType.Struct)] object Filters);

        /// <summary>
        /// -552 is the standard OLE dispatch id for showing a control's About box.
        /// </summary>
        [DispId(-552)]
        public virtual extern void AboutBox();

        [DispId(17)]
        public virtual extern bool SyncConnect([In] int Timeout);

        [DispId(18)]
        public virtual extern bool SyncConnectTo([In][MarshalAs(UnmanagedType.BStr)] string URL, [In] CWDSAccessModes AccessMode, [In] int Timeout);

        [DispId(19)]
        public virtual extern bool SyncDisconnect([In] int Timeout);

        [DispId(20)]
        public virtual extern bool SyncWrite([In][MarshalAs(UnmanagedType.Struct)] object Data, [In] int Timeout);

        [DispId(21)]
        public virtual extern bool SyncRead([In] int Timeout);

        /// <summary>
        /// The runtime implements these events through the provider named on _INIDSCtlEvents_Event,
        /// not through a managed field.
        /// </summary>
        public virtual extern event _INIDSCtlEvents_OnDataUpdatedEventHandler OnDataUpdated;

        public virtual extern event _INIDSCtlEvents_OnStatusUpdatedEventHandler OnStatusUpdated;
    }

    /// <summary>
    /// Shares its GUID with ICWData and adds no members. Its purpose is to let callers write "new
    /// CWData()", which CoClass maps to CWDataClass.
    /// </summary>
    [DefaultMember("_Value")]
    [Guid("AC74EF34-F94C-11D0-80F9-00A02454310A")]
    [CoClass(typeof(CWDataClass))]
    [ComImport]
    public interface CWData : ICWData
    {
    }

    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("A7C10FE3-E3FC-11D0-80E8-00A02454310A")]
    [ComImport]
    public interface INIDSCtl
    {
        [DispId(12)]
        void Connect();

        [DispId(13)]
        void ConnectTo([MarshalAs(UnmanagedType.BStr)] string URL, CWDSAccessModes AccessMode);

        [DispId(14)]
        void Disconnect();

        [DispId(15)]
        void Update();

        [DispId(16)]
        bool SelectURL([MarshalAs(UnmanagedType.Struct)][Optional] object startURL, [MarshalAs(UnmanagedType.Struct)][Optional] object Title, [MarshalAs(UnmanagedType.Struct)][Optional] object Options, [MarshalAs(UnmanagedType.Struct)][Optional] object Filters);

        [DispId(-552)]
        void AboutBox();

        [DispId(17)]
        bool SyncConnect([In] int Timeout);

        [DispId(18)]
        bool SyncConnectTo([In][MarshalAs(UnmanagedType.BStr)] string URL, [In] CWDSAccessModes AccessMode, [In] int Timeout);

        [DispId(19)]
        bool SyncDisconnect([In] int Timeout);

        [DispId(20)]
        bool SyncWrite([In][MarshalAs(UnmanagedType.Struct)] object Data, [In] int Timeout);

        [DispId(21)]
        bool SyncRead([In] int Timeout);
    }
    /// <summary>
    /// Same parameters as _INIDSCtlEvents.OnDataUpdated, so the sink can forward the callback
    /// argument unchanged.
    /// </summary>
    [ComVisible(false)]
    public delegate void _INIDSCtlEvents_OnDataUpdatedEventHandler([MarshalAs(UnmanagedType.Interface)] CWData Data);
    [ComVisible(false)]
    public delegate void _INIDSCtlEvents_OnStatusUpdatedEventHandler(int Status, int Error, [MarshalAs(UnmanagedType.BStr)] string Message);

    /// <summary>
    /// The managed events of the control. Adding a handler to a COM object makes the runtime create
    /// the provider named here, with the COM object as its container.
    /// </summary>
    [ComEventInterface(typeof(_INIDSCtlEvents), typeof(_INIDSCtlEvents_EventProvider))]
    [ComVisible(false)]
    public interface _INIDSCtlEvents_Event
    {
        event _INIDSCtlEvents_OnDataUpdatedEventHandler OnDataUpdated;

        event _INIDSCtlEvents_OnStatusUpdatedEventHandler OnStatusUpdated;
    }

    /// <summary>
    /// The control calls this outgoing interface through IDispatch. A sink's methods are therefore
    /// matched by dispatch id 1 and 2, not by name or order.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("A7C10FE4-E3FC-11D0-80E8-00A02454310A")]
    public interface _INIDSCtlEvents
    {
        [DispId(1)]
        void OnDataUpdated([MarshalAs(UnmanagedType.Interface)] CWData Data);

        [DispId(2)]
        void OnStatusUpdated(int Status, int Error, [MarshalAs(UnmanagedType.BStr)] string Message);
    }
}
