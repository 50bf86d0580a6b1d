/*
 * xUnit tests that start a UdpBroadcast server on a port, query it with FindServer or a raw UDP
 * socket, and then stop it. Each test uses its own port, so a listener left running by one test
 * cannot answer another test's search. The tests cover the name reply, the refusal from a
 * local-only server, a search with no server, release of the port after StopServer or after a
 * WinForms message loop ends, and an error report when the listener cannot start.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Dalmemex.Tools.Net
{
    // UdpBroadcast's state is static: one class, so the tests never run in parallel. They run on
    // the test host udpbcast (tests/run.sh), whose address is 10.77.0.1.
    public class UdpBroadcastTests
    {
        private static void StartServer(int iPort, string strAppName, bool OnlyLocalClients)
        {
            UdpBroadcast.StartServer(iPort, strAppName, OnlyLocalClients);
            // Gives the listener thread time to bind its port.
            Thread.Sleep(500);
        }

        [Fact]
        public void FindServerGetsTheServersName()
        {
            StartServer(47101, "Alpha", false);
            try
            {
                Assert.Equal(new string[] { "10.77.0.1:Alpha" }, UdpBroadcast.FindServer(47101));
            }
            finally
            {
                UdpBroadcast.StopServer();
            }
        }

        [Fact]
        public void LocalOnlyServerAnswersOtherClientsWithSorry()
        {
            StartServer(47102, "Bravo", true);
            try
            {
                Assert.Equal(new string[] { "10.77.0.1:Bravo" }, UdpBroadcast.FindServer(47102));
                using (Socket os = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    os.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                    os.ReceiveTimeout = 2000;
                    os.SendTo(Encoding.ASCII.GetBytes("SearchServer"), new IPEndPoint(IPAddress.Loopback, 47102));
                    byte[] rbs = new byte[256];
                    int bytesRead = os.Receive(rbs);
                    Assert.Equal("SorryOnlyLocalClient", Encoding.ASCII.GetString(rbs, 0, bytesRead));
                }
                Assert.True(UdpBroadcast.LocalClient);
            }
            finally
            {
                UdpBroadcast.StopServer();
                // LocalClient is static, so it is reset here to keep its true value from leaking
                // into later tests.
                UdpBroadcast.LocalClient = false;
            }
        }

        [Fact]
        public void FindServerWithoutServersIsEmpty()
        {
            Assert.Empty(UdpBroadcast.FindServer(47103));
        }

        [Fact]
        public void StopServerStopsTheListener()
        {
            StartServer(47104, "Delta", false);
            UdpBroadcast.StopServer();
            Assert.Empty(UdpBroadcast.FindServer(47104));
            // The stopped listener has released its port.
            using (Socket os = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // With ExclusiveAddressUse, Bind throws a SocketException if any socket still
                // holds port 47104, so the test fails unless StopServer released it.
                os.ExclusiveAddressUse = true;
                os.Bind(new IPEndPoint(IPAddress.Any, 47104));
            }
        }

        [Fact]
        public void ApplicationExitStopsTheListener()
        {
            StartServer(47105, "Echo", false);
            try
            {
                Form frm = new Form();
                System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer();
                tmr.Interval = 200;
                tmr.Tick += delegate { frm.Close(); };
                tmr.Start();
                // Application.Run returns once the timer closes the form after about 200 ms,
                // ending the message loop, and the test expects the listener to be stopped by
                // then.
                Application.Run(frm);
                // As StopServer does: one poll of the listener.
                Thread.Sleep(300);
                Assert.Empty(UdpBroadcast.FindServer(47105));
            }
            finally
            {
                UdpBroadcast.StopServer();
            }
        }

        [Fact]
        public void ListenerErrorReachesDebug()
        {
            TextWriter twError = Console.Error;
            StringWriter swError = new StringWriter();
            Console.SetError(swError);
            try
            {
                // Port 70000 is above the UDP maximum of 65535, so the listener cannot bind;
                // standard error was redirected first because the expected error text is written
                // there.
                StartServer(70000, "Foxtrot", false);
            }
            finally
            {
                Console.SetError(twError);
                UdpBroadcast.StopServer();
            }
            Assert.StartsWith("Error: UdpSerach.RunListner:", swError.ToString());
        }
    }
}
