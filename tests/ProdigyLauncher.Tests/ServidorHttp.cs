using System.Net;
using System.Net.Sockets;

namespace ProdigyLauncher.Tests;

// Servidor HTTP de las pruebas, en 127.0.0.1: sirve bytes por ruta y apunta cada pedido con su rango.
internal sealed class ServidorHttp : IDisposable
{
    private readonly HttpListener http = new();
    public readonly Dictionary<string, byte[]> Archivos = new();
    public readonly List<string> Pedidos = new();
    public bool AceptaRangos = true;
    /// <summary>
    /// This initializer runs before the constructor body, so the prefix registered there already
    /// carries the chosen port.
    /// </summary>
    public string Url { get; } = "http://127.0.0.1:" + PuertoLibre() + "/";

    public ServidorHttp()
    {
        http.Prefixes.Add(Url);
        http.Start();
        // The loop runs without being awaited. It only stops when GetContextAsync throws after
        // Dispose closes the listener.
        _ = Atender();
    }

    private async Task Atender()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await http.GetContextAsync(); } catch { return; }
            // Keys in Archivos have no leading slash, so a request for "/cliente/x" looks up
            // "cliente/x".
            string ruta = c.Request.Url!.AbsolutePath.TrimStart('/');
            string? rango = c.Request.Headers["Range"];
            // Trim drops the trailing space when there is no Range header, so such requests are
            // logged as the bare path. The lock is needed because this loop writes to the list
            // while a test may be reading it.
            lock (Pedidos) Pedidos.Add((ruta + " " + rango).Trim());
            if (Archivos.TryGetValue(ruta, out byte[]? datos))
            {
                int desde = 0;
                if (rango != null && AceptaRangos)
                {
                    // Only the open-ended "bytes=N-" form is parsed. For "bytes=4-", "4-" becomes
                    // 4, so a 10-byte file sends its last 6 bytes with status 206.
                    desde = int.Parse(rango.Substring("bytes=".Length).TrimEnd('-'));
                    c.Response.StatusCode = 206;
                }
                // When AceptaRangos is false the header is ignored: desde stays 0 and the whole
                // file goes out with the default 200.
                c.Response.ContentLength64 = datos.Length - desde;
                c.Response.OutputStream.Write(datos, desde, datos.Length - desde);
            }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    public static int PuertoLibre()
    {
        // Binding to port 0 lets the OS pick an unused port. The listener is stopped again so
        // HttpListener can take that port.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    public void Dispose() => http.Close();
}
