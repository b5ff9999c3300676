/*
 * Drives a TCP connection to a printer through static methods: OpenPort connects to
 * NetworkIP:PortNo, SendStringToPrinter writes bytes, ReadString and BlockReadString read a reply,
 * and ClosePort drops the link. OpenPort, SendStringToPrinter and ReadString share one pattern:
 * take the one-slot gate semaphore, reset commandEnd, start a worker thread that begins an
 * asynchronous socket call and arms the shared timer, then block until the worker sets commandEnd.
 * The worker polls bAbort, which the socket callback or the timer's elapsed handler sets, and the
 * caller reads the outcome from LastError. All state, including the socket, buffers and last
 * error, is static and shared, so GetLastError, GetReceiveString and GetErrorString must be read
 * before the next call overwrites them. The two ActiveResponse helpers build on these calls to
 * query and change the ACTIVERESPONSE setting.
 */
using System;
using System.Threading;
using System.Timers;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace SocketSDK
{
    public class SocketSDK
    {

        /// <summary>
        /// Outcome codes stored in LastError; success and failure codes share one enum, and each
        /// operation tests for its own OK value (SocketConnectOK, SocketSendCommandOK,
        /// SocketReceiveCommandOK) to decide its bool result.
        /// </summary>
        public enum SocketErrorDefine
        {
            NoneError = 0,
            CommNotComplete,             // Communication non-complete.
            ParametersError,             // Wrong address or wrong string.
            SocketEngineBusy,              // Previous command is not done.
            UserAbourt,                   // Timeout are finished, Abort command from user.
            TimeoutReach,                // Timeout reach.
            SocketNewFail,                // Create socket fail.
            SocketConnectFail,
            SocketConnectOK,
            SocketDisconnectedWhenStartToSend,       // Send data fail.
            SocketSendCommandFail,
            SocketSendCommandOK,
            SocketDisconnectedWhenStartToReceive,         // Receive data fail.
            SocketReceiveCommandOK,
            SocketReceiveCommandFail,
        }

        /// <summary>
        /// OpenPort copies this into timeoutInterval on every call.
        /// </summary>
        private const int MaxOpenInterval = 5000;          // maximum value to open a port
        private const int MaxSendInterval = 5000;          // maximum value to SendString

        /// <summary>
        /// Target of BeginReceive; ReadString zeroes it first so that bytes past the received data
        /// decode as NULs.
        /// </summary>
        private static byte[] packetBuffer = new byte[2048];          // 2K for the contents of incoming packet
        /// <summary>
        /// Must hold a parseable IP address before OpenPort, which rejects an empty or unparseable
        /// value with ParametersError; PortNo is used as given.
        /// </summary>
        public static string NetworkIP;  //IP address 
        public static int PortNo;    //Port number

        private static int timeoutInterval;      // defined by user, in miliseconds
        /// <summary>
        /// Bytes for the pending send, filled by SendStringToPrinter before its worker thread
        /// starts and read by SetupClientSocketSend.
        /// </summary>
        private static byte[] byteData;
        private static string commandData;
        private static string errString;
        /// <summary>
        /// Text decoded by the last read; reset to empty at the start of each read that gets past
        /// the connection and busy checks.
        /// </summary>
        private static string receiveBuffer;

        /// <summary>
        /// One-slot semaphore created by whichever public call needs it first; it lets only one of
        /// OpenPort, SendStringToPrinter, ReadString and BlockReadString use the socket at a time,
        /// and a second caller gives up after 1000 ms with SocketEngineBusy.
        /// </summary>
        private static Semaphore gate = null;
        /// <summary>
        /// Signalled by a worker thread when it finishes; the public call waits on it with no
        /// timeout of its own.
        /// </summary>
        private static System.Threading.ManualResetEvent commandEnd = null;
        private static SocketErrorDefine LastError;  // reason to terminate the overlap function
        /// <summary>
        /// Written by the socket callbacks and the timer handler on other threads and polled by the
        /// worker loops; volatile makes each poll see the latest write.
        /// </summary>
        private static volatile bool bAbort = false;      // A flag to abort the current transmision.
        /// <summary>
        /// Single timer reused by every operation; only EnableTimer creates it, so it stays null
        /// until a worker has started an asynchronous call.
        /// </summary>
        private static System.Timers.Timer timer;
        /// <summary>
        /// Kept across calls: OpenPort reuses it while connected, and ClosePort sets it back to
        /// null.
        /// </summary>
        private static Socket clientSocket;

        /// <summary>
        /// Connects to NetworkIP:PortNo, waiting up to MaxOpenInterval; returns true only when
        /// OnConnect recorded SocketConnectOK. Example: a host that gives no answer within 5000 ms
        /// leaves TimeoutReach in LastError, the worker closes the socket and this returns false.
        /// </summary>
        public static bool OpenPort()
        {
            bool bRet = false;

            timeoutInterval = MaxOpenInterval;
            // CommNotComplete is only the starting value, overwritten by the callback, the timer
            // or a failed setup step.
            LastError = SocketErrorDefine.CommNotComplete;
            // Must be cleared before the worker starts, or its wait loop would end at once on the
            // previous operation's flag.
            bAbort = false;

            if (string.IsNullOrEmpty(NetworkIP) || !IPAddress.TryParse(NetworkIP, out _))
            {
                LastError = SocketErrorDefine.ParametersError;
                return false;
            }

            if (gate == null)
            {
                gate = new Semaphore(1, 1);
            }

            // Taken after the parameter check, so a ParametersError return never holds the gate;
            // the matching Release is at the end of this method.
            if (!gate.WaitOne(1000, true))
            {
                LastError = SocketErrorDefine.SocketEngineBusy;
                return false;
            }

            // commandEnd is shared by all operations and reset inside the gate, so a signal left
            // by the previous operation can't end this wait early.
            if (commandEnd == null)
            {
                commandEnd = new System.Threading.ManualResetEvent(false);
            }
            else
            {
                commandEnd.Reset();
            }
            Thread threadOpen = new Thread(OpenPortThread);
            threadOpen.Start();
            // Blocks the caller until OpenPortThread signals; the connect result is then read from
            // LastError.
            commandEnd.WaitOne();

            if (LastError == SocketErrorDefine.SocketConnectOK)
            {
                bRet = true;
            }
            timer.Enabled = false;
            gate.Release();

            return bRet;
        }

        public static SocketErrorDefine GetLastError()
        {
            return LastError;
        }

        /// <summary>
        /// Elapsed handler for the shared timer, run on a thread-pool thread; it stops the timer,
        /// since AutoReset would repeat it, records TimeoutReach and releases the worker loop. It
        /// serves sends and reads as well as connects.
        /// </summary>
        public static void OpenPortTimeoutReach(object sender, ElapsedEventArgs e)
        {
            timer.Enabled = false;
            LastError = SocketErrorDefine.TimeoutReach;
            bAbort = true;
        }

        /// <summary>
        /// Creates the timer on first use and re-arms it with the current timeoutInterval on each
        /// call, so the limit counts from just after the asynchronous call was started.
        /// </summary>
        private static void EnableTimer()
        {
            if (timer == null)
            {
                timer = new System.Timers.Timer(timeoutInterval);
                timer.Elapsed += new ElapsedEventHandler(OpenPortTimeoutReach);
                timer.AutoReset = true;
            }

            timer.Interval = timeoutInterval;
            timer.Enabled = true;
        }

        /// <summary>
        /// Builds an IPv4 stream socket unless a connected one already exists, then starts an
        /// asynchronous connect that completes in OnConnect; returns false with LastError set when
        /// the connect can't be started.
        /// </summary>
        private static bool SetupClientSocket()
        {
            // IP selections on SDK level.       
             // IP device number, ex: 169.254.7.91
            if (clientSocket == null || !clientSocket.Connected)
            {
                clientSocket?.Close();
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                if (clientSocket == null)
                {
                    LastError = SocketErrorDefine.SocketNewFail;
                    return false;
                }
            }

            IPAddress NetIP = IPAddress.Parse(NetworkIP);
            if (NetIP == null)
            {
                LastError = SocketErrorDefine.SocketNewFail;
                return false;
            }

            IPEndPoint endPoint = new IPEndPoint(NetIP, PortNo);
            if (endPoint == null)
            {
                LastError = SocketErrorDefine.SocketNewFail;
                return false;
            }
            try
            {
                // Returns at once; the callback runs on another thread and OpenPortThread waits
                // for it through bAbort.
                clientSocket.BeginConnect(endPoint, new AsyncCallback(OnConnect), null);
            }
            catch (Exception excp)
            {
                // For example, the socket is still connected from an earlier OpenPort.
                LastError = SocketErrorDefine.SocketConnectFail;
                errString = excp.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Completion callback for BeginConnect. Connected is checked before EndConnect; when it is
        /// false, EndConnect is still called so its exception message lands in errString, and
        /// SocketConnectFail is recorded. Both branches set bAbort to end the worker's wait.
        /// </summary>
        private static void OnConnect(IAsyncResult result)
        {

            if (clientSocket == null || !clientSocket.Connected)
            {
                try
                {
                    clientSocket.EndConnect(result);
                }
                catch (Exception excp)
                {
                    errString = excp.Message;
                }
                LastError = SocketErrorDefine.SocketConnectFail;
                bAbort = true;
                return;
            }
            // Nothing to do when connected.
            clientSocket.EndConnect(result);
            LastError = SocketErrorDefine.SocketConnectOK;
            bAbort = true;
        }

        /// <summary>
        /// Worker for OpenPort: starts the connect, arms the timer and polls bAbort every 20 ms. On
        /// a timeout it closes the socket, ending the pending connect, then signals commandEnd.
        /// When setup fails it skips the wait, and LastError already holds the setup error.
        /// </summary>
        private static void OpenPortThread()
        {
            if (SetupClientSocket())
            {
                EnableTimer();

                while (!bAbort)
                {
                    System.Threading.Thread.Sleep(20);
                }
            }

            if (timer.Enabled)
            {
                timer.Enabled = false;
            }
            if (LastError == SocketErrorDefine.TimeoutReach)
            {
                clientSocket.Close();
            }

            commandEnd.Set();
        }

        /// <summary>
        /// Sets the limit in milliseconds for later sends and reads; OpenPort replaces it with
        /// MaxOpenInterval, so a value set before opening is lost.
        /// </summary>
        public static void SetTimeoutInterval(int Interval)
        {
            timeoutInterval = Interval;
        }

        /// <summary>
        /// Encodes the command as ASCII, so a character outside ASCII is sent as '?', then sends it
        /// through SendStringThread; true only on SocketSendCommandOK. The connection check comes
        /// before the gate, so a closed socket fails at once with
        /// SocketDisconnectedWhenStartToSend.
        /// </summary>
        public static bool SendStringToPrinter(string command)
        {
            bool bRet = false;

            LastError = SocketErrorDefine.CommNotComplete;
            bAbort = false;

            if (clientSocket == null || !clientSocket.Connected)
            {
                LastError = SocketErrorDefine.SocketDisconnectedWhenStartToSend;
                return false;
            }

            if (gate == null)
            {
                gate = new Semaphore(1, 1);
            }

            if (!gate.WaitOne(1000, true))
            {
                LastError = SocketErrorDefine.SocketEngineBusy;
                return false;
            }

            byteData = Encoding.ASCII.GetBytes(command);

            if (commandEnd == null)
            {
                commandEnd = new System.Threading.ManualResetEvent(false);
            }
            else
            {
                commandEnd.Reset();
            }

            System.Threading.Thread sendThread = new System.Threading.Thread(SendStringThread);
            sendThread.Start();

            commandEnd.WaitOne();

            if (LastError == SocketErrorDefine.SocketSendCommandOK)
            {
                bRet = true;
            }
            timer.Enabled = false;

            gate.Release();

            return bRet;
        }

        /// <summary>
        /// Byte form of the send; the bytes go out as given with no encoding step.
        /// </summary>
        public static bool SendStringToPrinter(byte[] command)
        {
            bool bRet = false;
            // SetupClientSocketSend replaces this 60000 ms send timeout with timeoutInterval
            // before the send begins.
            clientSocket?.SendTimeout = 60000;

            LastError = SocketErrorDefine.CommNotComplete;
            bAbort = false;

            if (clientSocket == null || !clientSocket.Connected)
            {
                LastError = SocketErrorDefine.SocketDisconnectedWhenStartToSend;
                return false;
            }

            if (gate == null)
            {
                gate = new Semaphore(1, 1);
            }

            if (!gate.WaitOne(1000, true))
            {
                LastError = SocketErrorDefine.SocketEngineBusy;
                return false;
            }

            // Copies the caller's bytes into byteData, the buffer the worker thread sends from.
            byteData = new byte[command.GetLength(0)];
            command.CopyTo(byteData, 0);

            if (commandEnd == null)
            {
                commandEnd = new System.Threading.ManualResetEvent(false);
            }
            else
            {
                commandEnd.Reset();
            }

            System.Threading.Thread sendThread = new System.Threading.Thread(SendStringThread);
            sendThread.Start();

            // wait command finish
            commandEnd.WaitOne();

            if (LastError == SocketErrorDefine.SocketSendCommandOK)
            {
                bRet = true;
            }
            timer.Enabled = false;

            gate.Release();

            return bRet;
        }

        // Write the callback method for the BeginSend method
        private static void OnSendEnd(IAsyncResult result)
        {
            // EndSend rethrows any send error, which becomes SocketSendCommandFail with its
            // message in errString; bAbort is set in every case so the worker loop ends.
            try
            {
                clientSocket.EndSend(result);
                if (result.IsCompleted)
                {
                    LastError = SocketErrorDefine.SocketSendCommandOK;
                }
                else
                {
                    LastError = SocketErrorDefine.SocketSendCommandFail;
                }
            }
            catch (Exception excp)
            {
                LastError = SocketErrorDefine.SocketSendCommandFail;
                errString = excp.Message;
            }
            finally
            {
                bAbort = true;
            }
        }

        /// <summary>
        /// Starts an asynchronous send of all of byteData with SendTimeout set to the current
        /// timeoutInterval; false means the send could not be started and errString holds why.
        /// </summary>
        private static bool SetupClientSocketSend()
        {

            try
            {
                // this should work if the overlap is enabled by port setting.
                clientSocket.SendTimeout = timeoutInterval;
                clientSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(OnSendEnd), clientSocket);
            }
            catch (Exception excp)
            {
                // caugth exception, user can use GetErrorString to get the exception info.
                errString = excp.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Worker for both send overloads, shaped like OpenPortThread but polling every 1 ms. A
        /// timeout closes the socket, so later sends and reads fail the Connected check until
        /// OpenPort runs again.
        /// </summary>
        private static void SendStringThread()
        {
            if (!SetupClientSocketSend())
            {
                LastError = SocketErrorDefine.SocketSendCommandFail;
            }
            else
            {
                EnableTimer();

                while (!bAbort)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }

            if (timer.Enabled)
            {
                timer.Enabled = false;
            }

            if (LastError == SocketErrorDefine.TimeoutReach)
            {
                clientSocket.Close();
            }

            commandEnd.Set();
        }

        /// <summary>
        /// Reads on the calling thread with no timer, so Receive blocks for as long as the socket's
        /// ReceiveTimeout allows. Up to 512 bytes are decoded as UTF-8 and the first NUL-free piece
        /// goes to receiveBuffer for GetReceiveString.
        /// </summary>
        public static bool BlockReadString()
        {
            bool bRet = false;

            LastError = SocketErrorDefine.CommNotComplete;
            bAbort = false;

            if (clientSocket == null || !clientSocket.Connected)
            {
                LastError = SocketErrorDefine.SocketDisconnectedWhenStartToReceive;
                return false;
            }

            if (gate == null)
            {
                gate = new Semaphore(1, 1);
            }

            if (!gate.WaitOne(1000, true))
            {
                LastError = SocketErrorDefine.SocketEngineBusy;
                return false;
            }

            Array.Clear(packetBuffer, 0, packetBuffer.GetUpperBound(0));
            // cByte starts zero-filled, so bytes Receive didn't write decode as NULs and the split
            // drops them; a reply of "1\r\n" yields the single piece "1\r\n". A return of 0 leaves
            // receiveBuffer empty.
            byte[] cByte = new byte[512];
            receiveBuffer = "";
            try
            {
                if (clientSocket.Receive(cByte) > 0)
                {
                    string[] delimiter = { "\0" };
                    string cRecvStr = System.Text.Encoding.UTF8.GetString(cByte);
                    string[] result = cRecvStr.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                    if (result.Length > 0)
                    {
                        receiveBuffer += result[0];
                    }
                }
            }
            finally
            {
                // A failed receive throws to the caller; the gate is released all the same.
                gate.Release();
            }

            return bRet;
        }

        /// <summary>
        /// Reads one reply asynchronously through ReadStringThread with timeoutInterval as limit;
        /// true only on SocketReceiveCommandOK, with the text in GetReceiveString. One call returns
        /// whatever one receive delivered, which may be part of a reply or several.
        /// </summary>
        public static bool ReadString()
        {
            bool bRet = false;

            LastError = SocketErrorDefine.CommNotComplete;
            bAbort = false;

            if (clientSocket == null || !clientSocket.Connected)
            {
                LastError = SocketErrorDefine.SocketDisconnectedWhenStartToReceive;
                return false;
            }

            if (gate == null)
            {
                gate = new Semaphore(1, 1);
            }

            if (!gate.WaitOne(1000, true))
            {
                LastError = SocketErrorDefine.SocketEngineBusy;
                return false;
            }

            // GetUpperBound(0) is 2047, so indexes 0 to 2046 are zeroed; BeginReceive writes at
            // most 2047 bytes, so index 2047 never holds data.
            Array.Clear(packetBuffer, 0, packetBuffer.GetUpperBound(0));
            receiveBuffer = "";

            if (commandEnd == null)
            {
                commandEnd = new System.Threading.ManualResetEvent(false);
            }
            else
            {
                commandEnd.Reset();
            }
            System.Threading.Thread readThread = new System.Threading.Thread(ReadStringThread);
            readThread.Start();

            commandEnd.WaitOne();

            if (LastError == SocketErrorDefine.SocketReceiveCommandOK)
            {
                bRet = true;
            }
            timer.Enabled = false;

            gate.Release();

            return bRet;
        }

        // Write the callback method for the BeginReceive method
        private static void OnReceiveEnd(IAsyncResult result)
        {

            // Decodes the whole 2048-byte buffer rather than count bytes; the zeroed tail decodes
            // to NULs the split discards. Example: 5 bytes "0\r\nOK" become one piece appended to
            // receiveBuffer. A NUL inside the data cuts the text there and only the first piece is
            // kept.
            try
            {
                int count = clientSocket.EndReceive(result);
                string[] delimiter = { "\0" };
                string recv = System.Text.Encoding.UTF8.GetString(packetBuffer);
                string[] parts = recv.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0)
                {
                    receiveBuffer += parts[0];
                }
                // 0 bytes means the printer closed the connection, and the read fails.
                LastError = count > 0 ? SocketErrorDefine.SocketReceiveCommandOK : SocketErrorDefine.SocketReceiveCommandFail;
            }
            catch (Exception excp)
            {
                LastError = SocketErrorDefine.SocketReceiveCommandFail;
                errString = excp.Message;
            }
            finally
            {
                bAbort = true;
            }
        }

        /// <summary>
        /// Starts an asynchronous receive into packetBuffer that completes in OnReceiveEnd; false
        /// means it could not start and errString holds the message.
        /// </summary>
        private static bool SetupClientSocketReceive()
        {

            try
            {
                int iSize = packetBuffer.GetUpperBound(0);
                clientSocket.BeginReceive(packetBuffer, 0, iSize, SocketFlags.None, new AsyncCallback(OnReceiveEnd), null);
            }
            catch (Exception excp)
            {
                errString = excp.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Worker for ReadString with a 20 ms poll, shaped like OpenPortThread; it depends on
        /// ReadString having reset commandEnd, bAbort and the buffers.
        /// </summary>
        public static void ReadStringThread()
        {
            if (!SetupClientSocketReceive())
            {
                LastError = SocketErrorDefine.SocketReceiveCommandFail;
            }
            else
            {
                EnableTimer();

                while (!bAbort)
                {
                    System.Threading.Thread.Sleep(20);
                }
            }
            if (timer.Enabled)
            {
                timer.Enabled = false;
            }
            if (LastError == SocketErrorDefine.TimeoutReach)
            {
                clientSocket.Close();
            }
            commandEnd.Set();
        }

        /// <summary>
        /// Text from the last read; the next read replaces it.
        /// </summary>
        public static string GetReceiveString()
        {
            return receiveBuffer;
        }

        /// <summary>
        /// Message of the last caught exception; later successful calls don't clear it, so it can
        /// describe an older failure.
        /// </summary>
        public static string GetErrorString()
        {
            return errString;
        }

        /// <summary>
        /// Shuts the connection and drops the socket so the next OpenPort builds a new one; true
        /// when there is no socket. It doesn't take the gate. On an exception the message goes to
        /// errString, false is returned and clientSocket keeps its reference.
        /// </summary>
        public static bool ClosePort()
        {
            try
            {
                if (clientSocket == null)
                {
                    return true;
                }
                clientSocket.Disconnect(false);
                clientSocket.Close();
                clientSocket = null;
                return true;
            }
            catch (Exception excp)
            {
                errString = excp.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends the query form of ^XSET,ACTIVERESPONSE and reads replies until a line that is one
        /// digit. Returns 0 when that digit is 0, 1 after sending the ,0 form, and -1 when a send
        /// or read fails, including a read timeout. Lines of any other shape trigger another read.
        /// </summary>
        public static int DisableActiveResponseNetworkProcess()
        {
            // Replies are split on CRLF, so "1\r\n" becomes the single line "1".
            string[] delimiter = { "\r\n" };

            if (!SendStringToPrinter("^XSET,ACTIVERESPONSE\r\n"))
            {
                return -1;
            }

            for (; ; )
            {
                if (!ReadString())
                {
                    return -1;
                }

                string receive = GetReceiveString();
                string[] result = receive.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

                for (int index = 0; index < result.Length; index++)
                {
                    // Only a one-character digit line counts; "10" or "OK" are skipped. Example:
                    // reply "OK\r\n1\r\n" reaches "1", nValue is 1, the ,0 command is sent and 1
                    // is returned.
                    if (result[index].Length == 1 && char.IsDigit(result[index][0]))
                    {
                        int nValue = Convert.ToInt32(result[index].Substring(0, 1));
                        if (nValue == 0)
                        {
                            return 0;
                        }
                        if (!SendStringToPrinter("^XSET,ACTIVERESPONSE,0\r\n"))
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Sends the ,1 form of the setting; the send result is discarded, so a failure shows only
        /// through GetLastError.
        /// </summary>
        public static void RestoreActiveResponseNetworkProcess()
        {
            SendStringToPrinter("^XSET,ACTIVERESPONSE,1\r\n");
        }

    }
}
