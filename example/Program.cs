// Example: Example IP PORT [LINE ...] sends each LINE to the printer, with its active response off.
using System;
using Printer = SocketSDK.SocketSDK;

Printer.NetworkIP = args[0];
Printer.PortNo = int.Parse(args[1]);
if (!Printer.OpenPort())
{
    Console.WriteLine("OpenPort failed: " + Printer.GetLastError());
    return 1;
}
int activeResponse = Printer.DisableActiveResponseNetworkProcess();
Console.WriteLine("DisableActiveResponseNetworkProcess: " + activeResponse);
for (int i = 2; i < args.Length; i++)
{
    Console.WriteLine("SendStringToPrinter: " + Printer.SendStringToPrinter(args[i] + "\r\n"));
}
if (activeResponse == 1)
{
    Printer.RestoreActiveResponseNetworkProcess();
    Console.WriteLine("RestoreActiveResponseNetworkProcess");
}
Console.WriteLine("ClosePort: " + Printer.ClosePort());
return 0;
