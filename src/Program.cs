/*
 * Listens on loopback port 8877 and hands each accepted connection to Relay without awaiting it.
 * Up to 64 relays run at once: a slot is taken here and Relay releases it when the connection
 * ends. Ctrl+C cancels the shared token and stops the listener, which ends the accept loop.
 */
using System.Buffers;
using System.Net.Security;
using System.Net.Sockets;
partial class Program
{
    private static async Task Main(string[] args)
    {
        if (args.Contains("--help")) { Console.WriteLine("TorraVo portable client\nRun: TorraVo\nLocal HTTP/HTTPS proxy: 127.0.0.1:8877\nUpstream: TLS proxy.zenvolia.example:3128 (certificate verified)\nInstall bundled CA manually. Configure your browser/system proxy manually.\nStop: Ctrl+C. Remove system proxy settings before stopping.\nNo VPN, no device management, no startup service, no uninstall protection."); return; }
        Console.WriteLine("TORRAVO — portable proxy client\nOnly applications configured to use this proxy are filtered.\nSet HTTP and HTTPS proxy to 127.0.0.1 port 8877.\nInstall the bundled CA using the included instructions.\nProxy credentials (if requested) are separate from panel login.\nTurn OFF the system/browser proxy before closing this window. Ctrl+C stops the client.");
        // Setting e.Cancel keeps the process from terminating, so the loop exits normally and its
        // finally block runs.
        var listener=new TcpListener(System.Net.IPAddress.Loopback,8877);using var stop=new CancellationTokenSource();Console.CancelKeyPress+=(_,e)=>{e.Cancel=true;stop.Cancel();listener.Stop();};
        try{listener.Start(64);}catch(SocketException){Console.Error.WriteLine("Port 8877 is already in use. Close the other client and retry.");Environment.ExitCode=1;return;}
        using var slots=new SemaphoreSlim(64);
        try{while(!stop.IsCancellationRequested){TcpClient client;try{client=await listener.AcceptTcpClientAsync(stop.Token);}catch(OperationCanceledException){break;}catch(SocketException)when(stop.IsCancellationRequested){break;}
            // Wait(0) never blocks: with all 64 slots taken, the new client is closed at once
            // rather than queued.
            if(!slots.Wait(0)){client.Dispose();continue;}_=Relay(client,slots,stop.Token);}}
        finally{listener.Stop();}
    }
}
