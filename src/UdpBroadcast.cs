/*
 * Finds servers on the local network over UDP and answers such searches. A client broadcasts the
 * ASCII text "SearchServer" to a port and collects every reply that arrives before a 500 ms
 * receive timeout. A server thread bound to that port answers each datagram with its configured
 * name, or with a refusal when it is limited to this host's own addresses. FindServer stores the
 * port in a static field and then calls SearchServer, which fills the static result array, so all
 * callers share both values. StartServer starts a listener thread on a new instance, and that
 * thread keeps running until the static running flag is cleared by StopServer or at application
 * exit.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections;

// socket connections for sever and client
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalmemex.Tools.Net
{
    public class UdpBroadcast
    {
        private int _ServerPort;
        private string _ServerName;
        /// <summary>
        /// Set by the receive callback on another thread and polled by the listener loop, which
        /// clears it again after each reply.
        /// </summary>
        private bool _bMsgRecived;
        /// <summary>
        /// Static, so every listener thread reads it, and clearing it stops all servers that have
        /// been started.
        /// </summary>
        private static bool _bThreadRunning = false;
        private static bool _OnlyLocalClient;

        public static bool LocalClient
        {
            get
            {
                return _OnlyLocalClient;
            }
            set
            {
                _OnlyLocalClient = value;
            }
        }


        private static int _SearchPort;

       
        /// <summary>
        /// Replaced on each search and left as an empty array when no server replies.
        /// </summary>
        private static string[] _SearchResult;

        /// <summary>
        /// Hands the completed receive from the callback to the listener thread, which needs it for
        /// EndReceiveFrom.
        /// </summary>
        private IAsyncResult _AsyResult;


        public UdpBroadcast()
		{
        }

        /// <summary>
        /// Each entry has the form "address:name", where the name is the reply text sent by the
        /// server.
        /// </summary>
        public static string[] FindServer(int iPort)
        {
            _SearchPort = iPort;
            UdpBroadcast.SearchServer();
            return _SearchResult;
        }

        public static void SearchServer()
        {
            ArrayList myResult = new ArrayList();
            // Reset before the socket work so that a failed search never returns the previous
            // search's servers.
            _SearchResult = new string[0];
            Socket os = null;

            try
            {

                IPEndPoint iep1 = new IPEndPoint(IPAddress.Broadcast, _SearchPort);

                os = new Socket(iep1.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Sending to the broadcast address needs this option, because without it SendTo
                // throws and the search ends with no results.
                os.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                byte[] sbs = Encoding.ASCII.GetBytes("SearchServer");
                os.SendTo(sbs, sbs.Length, SocketFlags.None, iep1);

                // timeout in milliseconds
                os.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);

                IPEndPoint iepS = new IPEndPoint(IPAddress.Any, 0);
                EndPoint epSend = iepS;

                byte[] rbs = new byte[1024];
                int bytesRead;

                // Each receive waits up to 500 ms, so the loop ends only after 500 ms pass with no
                // reply.
                bool bRun = true;
                while (bRun)
                {
                    try
                    {
                        bytesRead = os.ReceiveFrom(rbs, rbs.Length, SocketFlags.None, ref epSend);
                        // The reply is decoded with the default encoding and trimmed, and the
                        // sender's address plus a colon is put in front of it.
                        myResult.Add(((IPEndPoint)epSend).Address.ToString() + ":" + Encoding.Default.GetString(rbs, 0, bytesRead).Trim());
                    }
                    catch (SocketException eSock)
                    {
                        // if not a timeout then there is a problem
                        if (eSock.SocketErrorCode != SocketError.TimedOut)
                        {
                            // Any other socket error ends the search, but myResult is declared
                            // outside the try, so replies gathered so far are still returned.
                            throw new Exception("UpdSeach.FindServer" + eSock.Message, eSock.InnerException);
                        }
                        bRun = false;
                    }
                }

            }
            catch (Exception)
            {
               
            }
            finally
            {
                if (os != null)
                {
                    os.Close();
                }
            }

            // The array is only replaced when at least one reply came in, so no replies leaves the
            // empty array from the start.
            if (myResult.Count > 0)
            {
                _SearchResult = (string[])myResult.ToArray(typeof(string));
            }

        }


        public static void StartServer(int iPort, string strAppName, bool OnlyLocalClients)
        {
            _OnlyLocalClient = OnlyLocalClients;
            UdpBroadcast.StartServer(iPort, strAppName);
        }

        public static void StopServer()
        {
            // Clears the running flag, then sleeps 300 ms, which is longer than the listener's 200
            // ms poll, so the listener can see the flag first.
            Application_ApplicationExit(null, null);
            System.Threading.Thread.Sleep(300);
        }

        public static void StartServer(int iPort, string strAppName)
        {
            UdpBroadcast us = new UdpBroadcast();
            us._ServerPort = iPort;
            us._ServerName = strAppName;
            // Set before the thread starts, so that the listener loop is entered.
            _bThreadRunning = true;

            ThreadStart tSt = new ThreadStart(us.RunListner);
            System.Threading.Thread tList = new System.Threading.Thread(tSt);
            tList.Name = "UDPServer";
            tList.Start();
            // A handler is added on every StartServer call, so exiting the application stops the
            // listeners.
            Application.ApplicationExit += new EventHandler(Application_ApplicationExit);

        }

        void RunListner()
        {
            IPHostEntry IPH_Hostdata = null;
            byte[] data = new byte[256];
            bool bLocalClient = true;

            try
            {
                Socket os = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    IPH_Hostdata = Dns.GetHostByName(Dns.GetHostName());
                }
                catch (Exception err)
                {
                    Debug.AddText("Error: UdpSerach.RunListner: " + err.Message);
                }
                IPEndPoint iep2 = new IPEndPoint(IPAddress.Any, _ServerPort);
                os.Bind(iep2);

                while (_bThreadRunning)
                {
                    try
                    {
                        IPEndPoint iep = new IPEndPoint(IPAddress.Any, _ServerPort);
                        EndPoint ep = iep;

                        _bMsgRecived = false;
                        // The receive is asynchronous so this thread can keep polling the running
                        // flag every 200 ms even when no datagram arrives.
                        os.BeginReceiveFrom(data, 0, data.Length, SocketFlags.None, ref ep, new AsyncCallback(MsgRecievd), null);
                        while (!_bMsgRecived && _bThreadRunning)
                        {
                            System.Threading.Thread.Sleep(200);
                        }

                        if (_bMsgRecived)
                        {
                            // Completing the receive fills ep with the sender's endpoint, which is
                            // then used as the reply address.
                            os.EndReceiveFrom(_AsyResult, ref ep);
                            if (_OnlyLocalClient)
                            {
                                bLocalClient = false;

                                IPEndPoint ClientIP;
                                ClientIP = (IPEndPoint)ep;
                                // Compares the sender's address as text against each address of
                                // this host, and one match is enough to count the client as local.
                                for (int i = 0; i < IPH_Hostdata.AddressList.Length; i++)
                                {
                                    if (ClientIP.Address.ToString() == IPH_Hostdata.AddressList[i].ToString())
                                    {
                                        bLocalClient = true;
                                        break;
                                    }
                                }
                                if (bLocalClient)
                                {
                                    os.SendTo(Encoding.ASCII.GetBytes(_ServerName), ep);
                                }
                                else
                                {
                                    os.SendTo(Encoding.ASCII.GetBytes("SorryOnlyLocalClient"), ep);
                                }

                            }
                            else
                            {
                                os.SendTo(Encoding.ASCII.GetBytes(_ServerName), ep);
                            }
                            _bMsgRecived = false;
                        }

                    }
                    catch (Exception e)
                    {
                        Debug.AddText("Error: UdpSerach.RunListner: " + e.Message);
                    }
                }
                os.Close();
            }
            catch (Exception e)
            {
                Debug.AddText("Error: UdpSerach.RunListner: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on the callback thread, and stores the result before it sets the flag that the
        /// listener loop polls.
        /// </summary>
        private void MsgRecievd(IAsyncResult myRes)
        {
            if (myRes.IsCompleted)
            {
                _AsyResult = myRes;
                _bMsgRecived = true;
            }
        }

        /// <summary>
        /// Static with ignored arguments, so StopServer can call it with nulls and it can also
        /// serve as the ApplicationExit handler.
        /// </summary>
        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            _bThreadRunning = false;
        }
    }
}
