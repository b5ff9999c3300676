// Stand-in for the network label printer: serves on 127.0.0.1 at the port given (9100 when none).
using System;
using System.Threading;
using PrinterStub;

PrinterListener printer = new PrinterListener(args.Length > 0 ? int.Parse(args[0]) : 9100);
Console.WriteLine("Printer stand-in listening on 127.0.0.1:" + printer.Port);
Thread.Sleep(Timeout.Infinite);
