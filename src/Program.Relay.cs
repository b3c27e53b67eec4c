/*
 * Relays one accepted client to the upstream proxy over certificate-checked TLS, copying bytes
 * both ways. One linked token bounds the whole connection at 10 minutes and also follows the
 * shared stop token, while connect and handshake get 12 seconds each. The finally block returns
 * the slot Main took, whatever the outcome.
 */
using System.Buffers;
using System.Net.Security;
using System.Net.Sockets;
partial class Program
{
    internal static async Task Relay(TcpClient client,SemaphoreSlim slots,CancellationToken stop)
    {
        using(client)
        using(var upstream=new TcpClient())
        using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop))
        {
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            try
            {
                using(var connect=CancellationTokenSource.CreateLinkedTokenSource(timeout.Token)){connect.CancelAfter(TimeSpan.FromSeconds(12));await upstream.ConnectAsync("proxy.zenvolia.example",3128,connect.Token);}
                using var secure=new SslStream(upstream.GetStream());
                // TargetHost is the name the server certificate must match, and revocation is
                // checked online during the handshake.
                using(var handshake=CancellationTokenSource.CreateLinkedTokenSource(timeout.Token)){handshake.CancelAfter(TimeSpan.FromSeconds(12));await secure.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost="proxy.zenvolia.example",CertificateRevocationCheckMode=System.Security.Cryptography.X509Certificates.X509RevocationMode.Online},handshake.Token);}
                using var local=client.GetStream();
                var send=local.CopyToAsync(secure,timeout.Token);
                var receive=secure.CopyToAsync(local,timeout.Token);
                await Task.WhenAny(send,receive);
                // Once either direction ends, cancelling stops the other copy so the connection is
                // torn down instead of left half-open.
                timeout.Cancel();
                try{await Task.WhenAll(send,receive);}catch(OperationCanceledException){}
            }
            catch(Exception ex)when(ex is IOException or SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException){Console.Error.WriteLine($"Proxy connection unavailable ({ex.GetType().Name}). No direct fallback.");}
            finally{slots.Release();}
        }
    }
}
