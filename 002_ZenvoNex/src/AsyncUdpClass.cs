/*
 * Wraps a UdpClient bound to one local endpoint, runs a background thread that receives datagrams
 * one at a time and passes each to a single listener, and sends synchronously by blocking on async
 * sends. Open binds the socket and starts the receive thread. Close clears the loop flag, releases
 * both wait events and closes the socket. Sends and receives each wait on a ManualResetEvent that
 * is replaced before every operation and set by the matching callback. A static helper lists local
 * IPv4 addresses in a preferred order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;


namespace ZenvoNex
{
    // UDP通讯类
    class AsyncUdpClass
    {
        /// <summary>
        /// Holds the socket and endpoints; it is built anew by each successful call to Open and is
        /// shared by the receive thread, both callbacks and Send.
        /// </summary>
        private UdpState UDP = null;

        private Thread recvThread;
        /// <summary>
        /// ReceiveOn loops while this is true; QuitRecvThread clears it, and the loop checks it
        /// only between datagrams.
        /// </summary>
        private bool isRecvThreadOk = false;     //线程退出标志
        private bool isOpen = false;
        /// <summary>
        /// Written by SendCallback before it sets sendDone, and read by Send after the wait, so
        /// each send reports only its own outcome.
        /// </summary>
        private bool isSendOk = false;

        //定义委托
        public delegate void BytesReceivedEventHandler(
           IPEndPoint remote_EP, byte[] recvBytes);  //定义一个接收到数据的委托

        public event BytesReceivedEventHandler ByteReceived; //定义接收到数据的事件

        /// <summary>
        /// Each wait event is closed and replaced before every operation, so a WaitOne blocks until
        /// that operation's callback signals it.
        /// </summary>
        ManualResetEvent sendDone = new ManualResetEvent(false);
        ManualResetEvent receiveDone = new ManualResetEvent(false);

        //设置Bytes接收事件委托
        public void SetBytesReceivedEvent(BytesReceivedEventHandler theBytesReceived)
        {
            // Plain assignment replaces any handlers already attached with +=, leaving this one as
            // the only listener.
            ByteReceived = theBytesReceived;
        }


        private object sendLock = new object();
        private object receiveLock = new object();

        public AsyncUdpClass()
        {

        }

        ~AsyncUdpClass()
        {

        }

        /// <summary>
        /// Returns false without changes if already open, or if binding fails with a
        /// SocketException. IPAddress.Parse throws on a malformed address string and is not caught.
        /// </summary>
        public bool Open(string localIp, UInt16 localPort)
        {
            if (isOpen)
            {
                Console.WriteLine("Plase close the opened first！");
                return false;
            }

            UDP = new UdpState();
            this.UDP.ipEndPoint_Local = new IPEndPoint(IPAddress.Parse(localIp), localPort);

            // 定义一个Udp客户端
            try
            {
                UDP.udpClient = new UdpClient(UDP.ipEndPoint_Local);//Server
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode == SocketError.AccessDenied || e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    Console.WriteLine("The local port is occupied！");
                }
                else
                {
                    Console.WriteLine("An invalid port！");
                }

                return false;
            }

            // Placeholder sender endpoint; each EndReceive overwrites it with the real source
            // address.
            this.UDP.ipEndPoint_Remote = new IPEndPoint(IPAddress.Any, 0);

            //开启接收线程
            isOpen = StartRecvThread();
            // If the receive thread could not be started, the freshly bound socket is closed
            // again.
            if (!isOpen)
            {
                Close();
            }

            return isOpen;
        }
        private void sendDoneInitial()
        {
            sendDone.Close();
            sendDone = new ManualResetEvent(false);
        }
        private void receiveDoneInitial()
        {
            receiveDone.Close();
            receiveDone = new ManualResetEvent(false);
        }

        /// <summary>
        /// The flag is cleared first so that ReceiveOn, once woken by the Set calls, leaves its
        /// loop. Closing the socket makes any pending receive complete with an exception, which
        /// ReceiveCallback catches.
        /// </summary>
        public void Close()
        {
            isOpen = false;
            QuitRecvThread();  //退出接收线程

            sendDone.Set();
            receiveDone.Set();

            if (UDP != null && UDP.udpClient != null)
            {
                UDP.udpClient.Close();//关闭UDP连接
            }
        }
        /// <summary>
        /// Blocks the caller until SendCallback runs; returns false at once, without sending, when
        /// the socket is not open.
        /// </summary>
        public bool Send(IPEndPoint ipEndPoint_dst, byte[] sendBytes)//发送
        {
            if (!isOpen)
            {
                return false;
            }

            // Sends are serialized because each one replaces sendDone. Send returns only after
            // SendCallback has fired, with whether EndSend completed the send.
            lock (sendLock)
            {
                sendDoneInitial();
                isSendOk = false;
                UDP.udpClient.BeginSend(sendBytes, sendBytes.Length, ipEndPoint_dst, new AsyncCallback(SendCallback), UDP);
                sendDone.WaitOne();

            }

            return isSendOk;

        }

        /// <summary>
        /// Parses the destination text into an endpoint; the same open check and blocking behaviour
        /// apply.
        /// </summary>
        public bool Send(string dst_ip, UInt16 dst_port, byte[] sendBytes)
        {
            IPEndPoint ipEndPoint_dst = new IPEndPoint(IPAddress.Parse(dst_ip), dst_port);
            return Send(ipEndPoint_dst, sendBytes);
        }

        //创建接收线程
        private bool StartRecvThread()
        {
            // If the flag is still set from an earlier run, it is cleared, a 50 ms pause lets the
            // old loop notice, and false makes Open fail. Otherwise a background thread is
            // started, which does not keep the process alive.
            if (isRecvThreadOk)
            {
                isRecvThreadOk = false;
                Thread.Sleep(50);
                return false;
            }

            recvThread = new Thread(new ThreadStart(ReceiveOn));
            recvThread.IsBackground = true;
            isRecvThreadOk = true;
            recvThread.Start();

            return true;
        }

        private void QuitRecvThread()
        {
            isRecvThreadOk = false;
            // Only gives the loop a 50 ms chance to see the cleared flag; it does not wait for the
            // thread to end.
            Thread.Sleep(50);
        }

        /// <summary>
        /// Exceptions from Abort are swallowed, and recvThread is set to null only when Abort
        /// returns normally.
        /// </summary>
        private void AbortRecvThread()
        {
            try
            {
                recvThread.Abort();
                recvThread = null;
            }
            catch
            {

            }
        }

        //cs版程序，必须要有这种机制。接收完成后再发起另外的发送和接收
        public void ReceiveOn()
        {
            // Exactly one BeginReceive is outstanding at a time: a new receive starts only after
            // the callback has handled the previous datagram and set receiveDone.
            while (isRecvThreadOk)
            {
                Thread.Sleep(1);
                receiveDoneInitial();

                UDP.udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), UDP);
                receiveDone.WaitOne();//一直循环
            }
        }

        private void ReceiveCallback(IAsyncResult iar)
        {
            UdpState udpState = iar.AsyncState as UdpState;
            if (iar.IsCompleted)
            {
                byte[] receiveBytes;
                try
                {
                    // EndReceive overwrites ipEndPoint_Remote with the sender's address, and that
                    // endpoint is what the listener receives.
                    receiveBytes = udpState.udpClient.EndReceive(iar, ref this.UDP.ipEndPoint_Remote);
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
                {
                    // Reached after Close disposes the socket or on a socket error; setting the
                    // event lets ReceiveOn return and check its flag.
                    receiveDone.Set();
                    return;
                }

                // The listener runs on the callback thread before the next receive begins, so a
                // slow handler delays reception of the next datagram.
                lock (receiveLock)
                {
                    if (ByteReceived != null)
                    {
                        ByteReceived(this.UDP.ipEndPoint_Remote, receiveBytes);//触发接收到字符串事件
                    }
                }

                receiveDone.Set();

            }
        }

        private void SendCallback(IAsyncResult iar)
        {
            // isSendOk becomes true only when EndSend returns without throwing; either way
            // sendDone is set so Send wakes.
            UdpState udpState = iar.AsyncState as UdpState;
            try
            {
                udpState.udpClient.EndSend(iar);
                isSendOk = true;
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
            {
                // The send failed, so Send returns false.
            }
            sendDone.Set();
        }

        //获取IP地址
        public static List<IPAddress> GetLocalIP()
        {
            List<IPAddress> ip_list = new List<IPAddress>();
            List<IPAddress> ip_wifiList = new List<IPAddress>();
            List<IPAddress> ip_ethernetList = new List<IPAddress>();
            List<IPAddress> ip_otherList = new List<IPAddress>();
            String nicName = "";

            NetworkInterface[] all = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface NIC in all)
            {
                if (NIC.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    nicName = NIC.Name;
                    OperationalStatus status = NIC.OperationalStatus;

                    if (status == OperationalStatus.Up || status == OperationalStatus.Unknown)
                    {
                        foreach (UnicastIPAddressInformation ip in NIC.GetIPProperties().UnicastAddresses)
                        {
                            // 只返回IPv4地址，不包含不回调地址
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !(IPAddress.IsLoopback(ip.Address)))
                            {
                                // Grouping relies only on substrings of the interface name, so an
                                // adapter named otherwise falls into the other group.
                                if (nicName.Contains("WLAN"))
                                {
                                    ip_wifiList.Add(ip.Address);
                                }
                                else if (nicName.Contains("以太网") || nicName.Contains("Ethernet"))
                                {
                                    ip_ethernetList.Add(ip.Address);
                                }
                                else
                                {
                                    ip_otherList.Add(ip.Address);
                                }
                            }
                        }
                    }
                }
            }

            foreach (var ip in ip_ethernetList)
            {
                ip_list.Add(ip);
            }
            foreach (var ip in ip_wifiList)
            {
                ip_list.Add(ip);
            }
            foreach (var ip in ip_otherList)
            {
                if (ip.ToString().Contains("192.168.")
                    && (!(ip.ToString().Contains(".192.168."))))
                {
                    ip_list.Add(ip);
                }
            }

            foreach (var ip in ip_otherList)
            {
                if ((!(ip.ToString().Contains("192.168.")))
                    || (ip.ToString().Contains(".192.168.")))
                {
                    ip_list.Add(ip);
                }
            }

            return ip_list;
        }


        #region UDP状态
        /// <summary>
        /// Passed as AsyncState to BeginSend and BeginReceive so each callback can reach the
        /// socket.
        /// </summary>
        private class UdpState
        {
            public UdpClient udpClient;
            public IPEndPoint ipEndPoint_Local;
            public IPEndPoint ipEndPoint_Remote;
            public const int BufferSize = 1024;        //缓冲区大小
            public int counter;
            public byte[] buffer = new byte[BufferSize];             //接收数据缓冲
        }
        #endregion
    }
}
