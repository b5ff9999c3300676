using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrinterStub;
using Xunit;

namespace SocketSDK.Tests
{
    /// <summary>
    /// SocketSDK's state is static, so all its tests sit in this one class, which xunit runs one
    /// test at a time. Each test gets its own printer stand-in on 127.0.0.1 at a free port.
    /// </summary>
    public class SocketSDKTests : IDisposable
    {
        private readonly PrinterListener printer = new PrinterListener(0);

        public SocketSDKTests()
        {
            SocketSDK.NetworkIP = "127.0.0.1";
            SocketSDK.PortNo = printer.Port;
        }

        public void Dispose()
        {
            SocketSDK.ClosePort();
            printer.Stop();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // SpinUntil gives up after 5000 ms and returns false, so a missing condition fails the
            // test instead of hanging it.
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        /// <summary>
        /// Opens the port to a bare listener in place of the stand-in and returns the printer's end.
        /// </summary>
        private static Socket OpenToBareListener()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The listener was bound to port 0, so the real port is read from its endpoint.
            SocketSDK.PortNo = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(SocketSDK.OpenPort());
            Socket peer = listener.AcceptSocket();
            // Stopping the listener closes only the listening socket; the accepted peer stays
            // connected.
            listener.Stop();
            return peer;
        }

        [Fact]
        public void OpenAndSendStringAndBytes()
        {
            Assert.True(SocketSDK.OpenPort());
            // A second OpenPort on an open connection fails and records SocketConnectFail.
            Assert.False(SocketSDK.OpenPort());
            Assert.Equal(SocketSDK.SocketErrorDefine.SocketConnectFail, SocketSDK.GetLastError());
            Assert.True(SocketSDK.SendStringToPrinter("caf\u00e9\r\n"));
            Assert.True(SocketSDK.SendStringToPrinter(Encoding.ASCII.GetBytes("B\r\n")));
            WaitFor(() => printer.Received.Length >= 9);
            // The é becomes '?', so "caf?\r\n" is 6 bytes and "B\r\n" is 3, which is why the wait
            // is for 9.
            Assert.Equal("caf?\r\nB\r\n", printer.Received);
        }

        [Fact]
        public void ReadStringAndBlockReadStringGiveTheReply()
        {
            Assert.True(SocketSDK.OpenPort());
            Assert.True(SocketSDK.SendStringToPrinter("^XSET,ACTIVERESPONSE\r\n"));
            Assert.True(SocketSDK.ReadString());
            Assert.Equal("1\r\n", SocketSDK.GetReceiveString());

            Assert.True(SocketSDK.SendStringToPrinter("^XSET,ACTIVERESPONSE\r\n"));
            Assert.False(SocketSDK.BlockReadString());
            Assert.Equal("1\r\n", SocketSDK.GetReceiveString());

            // A reset during the blocking read leaves the port free for the next call.
            SocketSDK.ClosePort();
            Socket peer = OpenToBareListener();
            // A linger of zero makes Close send a reset rather than a normal shutdown.
            peer.LingerState = new LingerOption(true, 0);
            peer.Close();
            Assert.Throws<SocketException>(() => SocketSDK.BlockReadString());
            SocketSDK.PortNo = printer.Port;
            Assert.True(SocketSDK.OpenPort());
        }

        [Fact]
        public void ReadStringTimesOutAndClosesTheSocket()
        {
            Assert.True(SocketSDK.OpenPort());
            SocketSDK.SetTimeoutInterval(200);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.False(SocketSDK.ReadString());
            // A 200 ms timeout is checked against a wide 150 to 2000 ms range to allow for
            // scheduling delay.
            Assert.InRange(watch.ElapsedMilliseconds, 150, 2000);
            // After the timeout the socket is already closed, so sending and closing both fail
            // with the disposed-socket message.
            Assert.False(SocketSDK.SendStringToPrinter("late\r\n"));
            Assert.False(SocketSDK.ClosePort());
            Assert.Equal(new ObjectDisposedException(typeof(Socket).FullName).Message, SocketSDK.GetErrorString());
        }

        [Fact]
        public void ActiveResponseIsSwitchedOffAndRestored()
        {
            Assert.True(SocketSDK.OpenPort());
            // The first call returns the previous setting, 1; the second sees 0.
            Assert.Equal(1, SocketSDK.DisableActiveResponseNetworkProcess());
            WaitFor(() => printer.ActiveResponse == 0);
            Assert.Equal(0, SocketSDK.DisableActiveResponseNetworkProcess());
            SocketSDK.RestoreActiveResponseNetworkProcess();
            WaitFor(() => printer.ActiveResponse == 1);

            // A printer that closes its side gives no setting, so the call fails.
            SocketSDK.ClosePort();
            Socket peer = OpenToBareListener();
            // Shutting down the send side ends the SDK's stream, and running the call on a task
            // with a 5 s wait keeps a blocked read from hanging the test.
            peer.Shutdown(SocketShutdown.Send);
            Task<int> disable = Task.Run(SocketSDK.DisableActiveResponseNetworkProcess);
            Assert.True(disable.Wait(5000));
            Assert.Equal(-1, disable.Result);
            peer.Close();
        }

        [Fact]
        public void OpenPortFailsWithoutAddressOrListener()
        {
            foreach (string address in new[] { "", "not an address" })
            {
                SocketSDK.NetworkIP = address;
                Assert.False(SocketSDK.OpenPort());
                Assert.Equal(SocketSDK.SocketErrorDefine.ParametersError, SocketSDK.GetLastError());
            }

            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            SocketSDK.NetworkIP = "127.0.0.1";
            SocketSDK.PortNo = ((IPEndPoint)closed.LocalEndpoint).Port;
            // With the listener stopped, nothing listens on the port, so the connect is refused
            // quickly, well under 2000 ms.
            closed.Stop();
            Stopwatch watch = Stopwatch.StartNew();
            Assert.False(SocketSDK.OpenPort());
            Assert.True(watch.ElapsedMilliseconds < 2000);
            Assert.Equal(SocketSDK.SocketErrorDefine.SocketConnectFail, SocketSDK.GetLastError());
        }

        [Fact]
        public void OpenAndCloseManyTimes()
        {
            // A hundred rounds would expose state that one open and close fails to reset.
            for (int i = 0; i < 100; i++)
            {
                Assert.True(SocketSDK.OpenPort());
                Assert.True(SocketSDK.ClosePort());
            }
            // Closing a port that is already closed still returns true.
            Assert.True(SocketSDK.ClosePort());
        }
    }
}
