// Stand-in for a balance (a device this machine does not have): a continuous ASCII scale in the
// default profile's frame format, sending "ST,GS,<value> <unit>" and CR LF four times a second.
// A line typed on standard input, such as "506.25 g", changes the value and unit sent next.
// Run: dotnet run stubs/ScaleStandIn.cs -- tcp <port>            (listens on 127.0.0.1 only)
//      dotnet run stubs/ScaleStandIn.cs -- serial <device path>  (one end of a socat pty pair)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length != 2 || args[0] is not ("tcp" or "serial"))
{
    Console.Error.WriteLine("usage: dotnet run stubs/ScaleStandIn.cs -- tcp <port> | serial <device path>");
    return 2;
}
var reading = "100.000 g";
_ = Task.Run(() =>
{
    for (string? line; (line = Console.ReadLine()) is not null;)
        if (line.Trim().Length > 0) Console.WriteLine("sending ST,GS," + (reading = line.Trim()));
});
byte[] Frame() => Encoding.ASCII.GetBytes("ST,GS," + reading + "\r\n");

if (args[0] == "serial")
{
    using var device = new FileStream(args[1], FileMode.Open, FileAccess.Write);
    Console.WriteLine("Scale stand-in writing to " + args[1]);
    while (true) { device.Write(Frame()); device.Flush(); await Task.Delay(250); }
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1], CultureInfo.InvariantCulture));
listener.Start();
Console.WriteLine("Scale stand-in on 127.0.0.1:" + args[1]);
while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    Console.WriteLine("client connected");
    try { var stream = client.GetStream(); while (true) { await stream.WriteAsync(Frame()); await Task.Delay(250); } }
    catch (IOException) { Console.WriteLine("client left"); }
}
