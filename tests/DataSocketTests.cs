using System.Collections.Generic;
using CWDSLib;
using Stubs;
using Xunit;

// The stand-in's data server is one per process, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The jobs: connecting, writing and reading, and disposing, with the events arriving through
    /// the library's event provider.
    /// </summary>
    public class DataSocketTests
    {
        [Fact]
        public void ConnectReportsTheStatus()
        {
            using (DataSocket socket = new DataSocket())
            {
                List<int> statuses = new List<int>();
                // The handler is added before connecting so that the cwdsConnectionActive raised
                // by SyncConnectTo is recorded. Disconnect then adds cwdsUnconnected, giving
                // exactly two entries in that order.
                socket.OnStatusUpdated += (status, error, message) => statuses.Add(status);
                Assert.True(socket.SyncConnectTo("dstp://localhost/connect", CWDSAccessModes.cwdsRead, 1000));
                socket.Disconnect();
                Assert.Equal(new[] { (int)CWDSStatus.cwdsConnectionActive, (int)CWDSStatus.cwdsUnconnected }, statuses);
            }
        }

        [Fact]
        public void WrittenDataReachesTheReaderWithItsAttributes()
        {
            using (DataSocket writer = new DataSocket())
            using (DataSocket reader = new DataSocket())
            {
                List<CWData> received = new List<CWData>();
                reader.OnDataUpdated += received.Add;
                writer.ConnectTo("dstp://localhost/write", CWDSAccessModes.cwdsWrite);
                reader.ConnectTo("dstp://localhost/write", CWDSAccessModes.cwdsReadAutoUpdate);
                Data data = new Data(21.5);
                data.SetAttribute("unit", "degC");
                Assert.True(writer.SyncWrite(data, 1000));
                Assert.True(reader.SyncRead(1000));
                // Two arrivals are expected. The write reaches the auto-update reader through
                // DataServer.Write, and SyncRead raises the stored value again. The writer,
                // connected with cwdsWrite only, gets neither.
                Assert.Equal(2, received.Count);
                foreach (Data item in received)
                {
                    // The stored value is a copy made through the flex string, so this checks that
                    // the double and the attribute survive that round trip.
                    Assert.Equal(21.5, item.Value);
                    Assert.Equal("degC", ((Data)item.GetAttribute("unit", null)).Value);
                }
            }
        }

        [Fact]
        public void DisposeReleasesEveryHandler()
        {
            // There is no using block because Dispose is called mid-test and the socket is used
            // afterwards.
            DataSocket socket = new DataSocket();
            int calls = 0;
            socket.OnDataUpdated += data => calls++;
            socket.OnStatusUpdated += (status, error, message) => calls++;
            socket.OnStatusUpdated += (status, error, message) => calls++;
            socket.Dispose();
            // Had any sink survived Dispose, this connect would add 2 (two status handlers), and
            // the write below would add 1, since this access mode reads its own writes.
            socket.ConnectTo("dstp://localhost/dispose", CWDSAccessModes.cwdsReadWriteAutoUpdate);
            socket.SyncWrite(1.0, 0);
            Assert.Equal(0, calls);
        }
    }

    /// <summary>
    /// The event provider's rules for adding and removing handlers.
    /// </summary>
    public class EventProviderTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so both counters start at zero in every test.
        /// </summary>
        private int m_DataCalls;
        private int m_StatusCalls;

        private void OnData(CWData data)
        {
            m_DataCalls++;
        }

        private void OnStatus(int status, int error, string message)
        {
            m_StatusCalls++;
        }

        /// <summary>
        /// A socket that reads what it writes, so that SyncWrite raises OnDataUpdated on it.
        /// </summary>
        private static DataSocket Connected(string item)
        {
            DataSocket socket = new DataSocket();
            // The socket connects before any handler is added, so that connect's status event is
            // never counted.
            socket.ConnectTo("dstp://localhost/" + item, CWDSAccessModes.cwdsReadWriteAutoUpdate);
            return socket;
        }

        [Fact]
        public void AHandlerAddedTwiceNeedsTwoRemoves()
        {
            using (DataSocket socket = Connected("twice"))
            {
                socket.OnDataUpdated += OnData;
                socket.OnDataUpdated += OnData;
                // Both registrations are called, giving 2.
                socket.SyncWrite(1.0, 0);
                Assert.Equal(2, m_DataCalls);
                socket.OnDataUpdated -= OnData;
                // One remove drops one registration, so this write adds 1 to make 3.
                socket.SyncWrite(2.0, 0);
                Assert.Equal(3, m_DataCalls);
                socket.OnDataUpdated -= OnData;
                // After the second remove nothing is registered, and the count stays at 3.
                socket.SyncWrite(3.0, 0);
                Assert.Equal(3, m_DataCalls);
            }
        }

        [Fact]
        public void RemovingAHandlerNeverAddedChangesNothing()
        {
            using (DataSocket socket = Connected("never"))
            {
                // OnData was never added, so this remove and the one two lines below leave the
                // lambda in place. The write then counts exactly 1.
                socket.OnDataUpdated -= OnData;
                socket.OnDataUpdated += data => m_DataCalls++;
                socket.OnDataUpdated -= OnData;
                socket.SyncWrite(1.0, 0);
                Assert.Equal(1, m_DataCalls);
            }
        }

        [Fact]
        public void AfterTheLastRemoveANewHandlerWorks()
        {
            using (DataSocket socket = Connected("again"))
            {
                socket.OnStatusUpdated += OnStatus;
                // This removes the only handler registered with the provider, which is the case
                // where the next add must still be honoured.
                socket.OnStatusUpdated -= OnStatus;
                socket.OnDataUpdated += OnData;
                socket.SyncWrite(1.0, 0);
                Assert.Equal(1, m_DataCalls);
                Assert.Equal(0, m_StatusCalls);
            }
        }

        [Fact]
        public void RemovingOneEventsHandlerLeavesTheOthers()
        {
            using (DataSocket socket = Connected("both"))
            {
                socket.OnDataUpdated += OnData;
                socket.OnStatusUpdated += OnStatus;
                socket.OnDataUpdated -= OnData;
                socket.SyncWrite(1.0, 0);
                // Connect reconnects with the stored URL and access mode and raises
                // cwdsConnectionActive, which is the single status counted. SyncWrite raises no
                // status event.
                socket.Connect();
                Assert.Equal(0, m_DataCalls);
                Assert.Equal(1, m_StatusCalls);
                socket.OnDataUpdated += OnData;
                socket.OnStatusUpdated -= OnStatus;
                // Now only OnData is registered, so this write and the connect below add 1 data
                // call and no status call.
                socket.SyncWrite(2.0, 0);
                socket.Connect();
                Assert.Equal(1, m_DataCalls);
                Assert.Equal(1, m_StatusCalls);
            }
        }
    }
}
