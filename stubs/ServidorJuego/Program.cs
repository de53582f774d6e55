// Stand-in for the game's server and its download host, which are not part of this repository.
// It only answers what the launcher asks for, on this machine: TCP connections on
// 127.0.0.1:1119 for the server status, and over HTTP on 127.0.0.1:8080 the news, the update
// manifest, the client list and their files. Both lists are computed at start from the files
// under datos/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ProdigyLauncher;

internal static class ServidorJuego
{
    private const string Web = "http://127.0.0.1:8080/";

    private static async Task Main()
    {
        string datos = Path.Combine(AppContext.BaseDirectory, "datos");
        Json.Escribir(Path.Combine(datos, "manifiesto.json"), new Manifiesto
        {
            Archivos = Archivos(Path.Combine(datos, "actualizacion")).Select(r => new ArchivoManifiesto
            {
                Ruta = r.ruta, Url = Web + "actualizacion/" + r.ruta, Tamano = r.datos.Length,
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(r.datos))
            }).ToList()
        });
        Json.Escribir(Path.Combine(datos, "cliente.json"), new ListaCliente
        {
            Version = "7.3.5",
            Base = Web + "cliente/",
            Archivos = Archivos(Path.Combine(datos, "cliente")).Select(r => new ArchivoCliente
            {
                Ruta = r.ruta, Tamano = r.datos.Length, Md5 = Convert.ToHexStringLower(MD5.HashData(r.datos))
            }).ToList()
        });

        // el estado del servidor sólo mira si se puede conectar
        var estado = new TcpListener(IPAddress.Loopback, 1119);
        estado.Start();
        _ = Task.Run(async () => { while (true) (await estado.AcceptTcpClientAsync()).Dispose(); });

        var http = new HttpListener();
        http.Prefixes.Add(Web);
        http.Start();
        Console.WriteLine("Servidor de prueba: estado en 127.0.0.1:1119, archivos en " + Web);
        while (true)
        {
            HttpListenerContext c = await http.GetContextAsync();
            string ruta = Uri.UnescapeDataString(c.Request.Url!.AbsolutePath.TrimStart('/'));
            string archivo = Path.Combine(datos, ruta == "" ? "index.html" : ruta);
            if (File.Exists(archivo))
                using (var f = File.OpenRead(archivo))
                {
                    c.Response.ContentLength64 = f.Length;
                    await f.CopyToAsync(c.Response.OutputStream);
                }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    // Cada archivo de una carpeta con su ruta relativa, con '/'.
    private static (string ruta, byte[] datos)[] Archivos(string carpeta) =>
        Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories)
            .Select(a => (Path.GetRelativePath(carpeta, a).Replace('\\', '/'), File.ReadAllBytes(a)))
            .ToArray();
}
