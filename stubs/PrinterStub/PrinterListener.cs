// Stand-in for the network label printer, which is a device and is not rebuilt. It takes one
// connection after another on 127.0.0.1, writes each line it receives to standard output (its
// "printing"), answers "^XSET,ACTIVERESPONSE" with its setting and takes "^XSET,ACTIVERESPONSE,N".
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PrinterStub
{
    public class PrinterListener
    {
        private const string Query = "^XSET,ACTIVERESPONSE";

        private readonly TcpListener listener;
        private readonly StringBuilder received = new StringBuilder();
        private volatile int activeResponse = 1;

        public PrinterListener(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public int ActiveResponse
        {
            get { return activeResponse; }
        }

        /// <summary>
        /// All text received so far, over every connection.
        /// </summary>
        public string Received
        {
            get { lock (received) { return received.ToString(); } }
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve()
        {
            byte[] buffer = new byte[2048];
            try
            {
                for (; ; )
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        string pending = "";
                        try
                        {
                            int count;
                            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                string text = Encoding.ASCII.GetString(buffer, 0, count);
                                lock (received) { received.Append(text); }
                                pending += text;
                                int end;
                                while ((end = pending.IndexOf('\n')) >= 0)
                                {
                                    Handle(pending.Substring(0, end).TrimEnd('\r'), stream);
                                    pending = pending.Substring(end + 1);
                                }
                            }
                        }
                        catch (IOException)
                        {
                            // The client reset the connection: wait for the next one.
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Stop was called: the listener is closed.
            }
        }

        private void Handle(string line, NetworkStream stream)
        {
            Console.WriteLine(line);
            if (line == Query)
            {
                byte[] reply = Encoding.ASCII.GetBytes(activeResponse + "\r\n");
                stream.Write(reply, 0, reply.Length);
            }
            else if (line.StartsWith(Query + ","))
            {
                activeResponse = int.Parse(line.Substring(Query.Length + 1));
            }
        }
    }
}
