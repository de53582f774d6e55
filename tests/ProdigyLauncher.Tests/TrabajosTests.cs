/*
 * Tests each launcher job by calling Servicios, Json and Configuracion directly. Each test
 * instance works in its own temporary folder, and Dispose deletes that folder recursively. The
 * helpers build client folders, serialize objects to the exact bytes Json.Escribir produces, and
 * build file lists whose hashes come from the served content. ServidorHttp supplies the HTTP side,
 * and its Pedidos log shows which downloads actually happened.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ProdigyLauncher.Tests;

// Una prueba por trabajo del launcher, por Servicios, Json y Configuracion como los llama MainWindow.
public class TrabajosTests : IDisposable
{
    // Acaba en '\' como una carpeta de Windows, para que Servicios y las pruebas den con los mismos archivos.
    private readonly string carpeta = Path.Combine(Path.GetTempPath(), "prodigy-" + Guid.NewGuid().ToString("N")) + "\\";
    /// <summary>
    /// This progress sink has no handler, so reports sent to it go nowhere.
    /// </summary>
    private static readonly IProgress<Avance> Nada = new Progress<Avance>();

    public void Dispose()
    {
        if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
    }

    private string Ruta(string relativa) => Path.Combine(carpeta, relativa);

    /// <summary>
    /// Parent folders are created first, so nested paths such as "Data/config/c" can be written.
    /// The full path is returned for later checks.
    /// </summary>
    private string Escribir(string relativa, string texto)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Ruta(relativa))!);
        File.WriteAllText(Ruta(relativa), texto);
        return Ruta(relativa);
    }

    /// <summary>
    /// Builds the smallest folder these tests treat as a full client: the index, config and indices
    /// data plus the executable.
    /// </summary>
    private void Cliente()
    {
        Escribir("Data/data/0000000001.idx", "indice");
        Escribir("Data/config/c", "config");
        Escribir("Data/indices/i", "indices");
        Escribir("Wow-64_Prodigy.exe", "exe");
    }

    /// <summary>
    /// Goes through a temporary file so the served bytes match exactly what Json.Escribir writes.
    /// </summary>
    private static byte[] Bytes<T>(T valor)
    {
        string ruta = Path.GetTempFileName();
        Json.Escribir(ruta, valor);
        byte[] datos = File.ReadAllBytes(ruta);
        File.Delete(ruta);
        return datos;
    }

    // Lista del cliente con su MD5, y sus archivos servidos bajo cliente/.
    private static ListaCliente Lista(ServidorHttp web, params (string ruta, string texto)[] archivos)
    {
        // Files are served under "cliente/"+ruta, which is why the logged requests in the install
        // tests start with "cliente/".
        var lista = new ListaCliente { Base = web.Url + "cliente/" };
        foreach (var (ruta, texto) in archivos)
        {
            byte[] datos = Encoding.UTF8.GetBytes(texto);
            web.Archivos["cliente/" + ruta] = datos;
            // Tamano is the UTF-8 byte count and Md5 is lowercase hex, both taken from the served
            // bytes.
            lista.Archivos.Add(new ArchivoCliente { Ruta = ruta, Tamano = datos.Length, Md5 = Convert.ToHexStringLower(MD5.HashData(datos)) });
        }
        return lista;
    }

    /// <summary>
    /// Url points to the content at `servido`, but size and SHA-256 come from `esperado`. When the
    /// two differ, the download cannot match its manifest entry.
    /// </summary>
    private static ArchivoManifiesto Entrada(ServidorHttp web, string ruta, string servido, string esperado) => new()
    {
        Ruta = ruta, Url = web.Url + servido, Tamano = esperado.Length,
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(esperado)))
    };

    [Fact]
    public async Task EstadoDelServidor()
    {
        // A raw TCP listener is enough for the server to count as online. Once it stops, the same
        // port must report offline.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        Assert.True(await Servicios.ServidorEnLinea("127.0.0.1", puerto));
        escucha.Stop();
        Assert.False(await Servicios.ServidorEnLinea("127.0.0.1", puerto));
    }

    [Fact]
    public async Task NoticiasDelServidorOLaPropia()
    {
        using var web = new ServidorHttp();
        web.Archivos["noticias.json"] = Bytes(new ListaNoticias { Noticias = { new Noticia { Titulo = "Parche" } } });
        Assert.Equal("Parche", Assert.Single(await Servicios.Noticias(web.Url + "noticias.json")).Titulo);

        // Nothing listens on this port, so the call has to fall back to the launcher's own single
        // news item.
        var propia = await Servicios.Noticias("http://127.0.0.1:" + ServidorHttp.PuertoLibre() + "/noticias.json");
        Assert.Equal("Bienvenido a Prodigy", Assert.Single(propia).Titulo);
    }

    [Fact]
    public void BuscarClienteEnLaCarpetaGuardada()
    {
        Cliente();
        // The folder path ends in '\', so the returned value must keep that form to be equal.
        Assert.Equal(carpeta, Servicios.BuscarCliente(carpeta));

        // An ".instalando" marker alone makes an otherwise complete folder not count as a client.
        // Removing Data/indices does the same.
        Escribir(".instalando", "");
        Assert.Null(Servicios.BuscarCliente(carpeta));
        File.Delete(Ruta(".instalando"));

        Directory.Delete(Ruta("Data/indices"), true);
        Assert.Null(Servicios.BuscarCliente(carpeta));
    }

    [Fact]
    public async Task ComprobarClienteAntesDeJugar()
    {
        Cliente();
        // 1 when everything is present, 0 without the .idx, and 0.95 when only the executable is
        // missing.
        Assert.Equal(1, (await Servicios.ComprobarCliente(carpeta, "Wow-64_Prodigy.exe", Nada)).Fraccion);

        File.Delete(Ruta("Data/data/0000000001.idx"));
        Assert.Equal(0, (await Servicios.ComprobarCliente(carpeta, "Wow-64_Prodigy.exe", Nada)).Fraccion);

        Escribir("Data/data/0000000001.idx", "indice");
        File.Delete(Ruta("Wow-64_Prodigy.exe"));
        Assert.Equal(0.95, (await Servicios.ComprobarCliente(carpeta, "Wow-64_Prodigy.exe", Nada)).Fraccion);
    }

    [Fact]
    public void AjustarConfigWtfCambiaSoloSusClaves()
    {
        // Only the portal value is replaced and the other lines keep their order. The three locale
        // lines are appended at the end.
        string wtf = Escribir("WTF/Config.wtf", "SET portalRegion \"EU\"\nSET portal \"eu.logon\"\nSET gxWindow \"1\"\n");
        Servicios.AjustarConfigWtf(carpeta, "127.0.0.1");
        Assert.Equal(new[]
        {
            "SET portalRegion \"EU\"", "SET portal \"127.0.0.1\"", "SET gxWindow \"1\"",
            "SET textLocale \"esES\"", "SET audioLocale \"esES\"", "SET agentUID \"wow_esES\""
        }, File.ReadAllLines(wtf));
        // The first byte must be 'S', so the file is written without a byte order mark.
        Assert.Equal((byte)'S', File.ReadAllBytes(wtf)[0]);
    }

    [Fact]
    public async Task ActualizarCambiaLoQueNoCuadra()
    {
        using var web = new ServidorHttp();
        web.Archivos["nuevo"] = Encoding.UTF8.GetBytes("nuevo");
        web.Archivos["igual"] = Encoding.UTF8.GetBytes("igual");
        string cambia = Escribir("Interface/cambia.txt", "viejo");
        Escribir("igual.txt", "igual");
        // cambia.txt differs and must be downloaded, and igual.txt already matches. "../fuera.txt"
        // points outside the folder. The expected Pedidos show that only the manifest and one
        // "nuevo" were fetched, so neither the matching file nor the outside path caused a
        // request.
        web.Archivos["manifiesto.json"] = Bytes(new Manifiesto { Archivos =
        {
            Entrada(web, "Interface/cambia.txt", "nuevo", "nuevo"),
            Entrada(web, "igual.txt", "igual", "igual"),
            Entrada(web, "../fuera.txt", "nuevo", "nuevo")
        } });

        Avance hecho = await Servicios.Actualizar(web.Url + "manifiesto.json", carpeta, Nada);
        Assert.Equal(1, hecho.Fraccion);
        Assert.Equal("nuevo", File.ReadAllText(cambia));
        Assert.Equal(new[] { "manifiesto.json", "nuevo" }, web.Pedidos);
    }

    [Fact]
    public async Task ActualizarSeParaConUnArchivoDanado()
    {
        using var web = new ServidorHttp();
        web.Archivos["danado"] = Encoding.UTF8.GetBytes("danado");
        string viejo = Escribir("Interface/parche.txt", "viejo");
        // The served "danado" cannot match the hash of "bueno". The run must report 0, leave the
        // old file as it was, and leave no ".descarga" file behind.
        web.Archivos["manifiesto.json"] = Bytes(new Manifiesto { Archivos = { Entrada(web, "Interface/parche.txt", "danado", "bueno") } });

        Avance hecho = await Servicios.Actualizar(web.Url + "manifiesto.json", carpeta, Nada);
        Assert.Equal(0, hecho.Fraccion);
        Assert.Equal("viejo", File.ReadAllText(viejo));
        Assert.False(File.Exists(viejo + ".descarga"));
    }

    [Fact]
    public async Task InstalarElCliente()
    {
        using var web = new ServidorHttp();
        var lista = Lista(web, ("Data/data/0000000001.idx", "indice"), ("Data/config/c", "config"),
                          ("Data/indices/i", "indices"), ("Wow-64_Prodigy.exe", "exe"));
        web.Archivos["cliente.json"] = Bytes(lista);

        ListaCliente leida = (await Servicios.LeerListaCliente(web.Url + "cliente.json"))!;
        // 22 bytes to download: "indice" 6 + "config" 6 + "indices" 7 + "exe" 3.
        Assert.Equal(22, Servicios.PorDescargar(leida, carpeta));
        Avance final = await Servicios.InstalarCliente(leida, carpeta, Nada, CancellationToken.None);
        Assert.Equal("Juego instalado", final.Texto);
        Assert.Equal("config", File.ReadAllText(Ruta("Data/config/c")));
        Assert.Equal(0, Servicios.PorDescargar(leida, carpeta));
        Assert.True(Servicios.EsCliente(carpeta));
    }

    // Con 206 se sigue por donde iba; con 200 llega el archivo entero y lo bajado se tira.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task InstalarSigueUnaDescargaAMedias(bool aceptaRangos)
    {
        using var web = new ServidorHttp { AceptaRangos = aceptaRangos };
        var lista = Lista(web, ("Data/data/data.000", "0123456789"));
        // A partial ".descarga" of 4 bytes leaves 10 − 4 = 6 to download. The request carries
        // "bytes=4-" in both cases; without range support the server sends all 10 bytes.
        Escribir("Data/data/data.000.descarga", "0123");
        Assert.Equal(6, Servicios.PorDescargar(lista, carpeta));

        Avance final = await Servicios.InstalarCliente(lista, carpeta, Nada, CancellationToken.None);
        Assert.Equal("Juego instalado", final.Texto);
        Assert.Equal("0123456789", File.ReadAllText(Ruta("Data/data/data.000")));
        Assert.Equal(new[] { "cliente/Data/data/data.000 bytes=4-" }, web.Pedidos);
    }

    [Fact]
    public async Task RepararBorraLoDanadoYLoVuelveABajar()
    {
        using var web = new ServidorHttp();
        var lista = Lista(web, ("Data/data/0000000001.idx", "indice"), ("Data/config/c", "config"), ("Wow-64_Prodigy.exe", "exe"));
        Escribir("Data/data/0000000001.idx", "indice");
        // "CONFIG" has the same length as "config", so only the MD5 check can tell it is damaged.
        // Together with the missing executable, that gives the count of 2.
        Escribir("Data/config/c", "CONFIG");

        Assert.Equal(2, await Servicios.ComprobarCliente(lista, carpeta, Nada, CancellationToken.None));
        Assert.False(File.Exists(Ruta("Data/config/c")));
        Assert.Equal("indice", File.ReadAllText(Ruta("Data/data/0000000001.idx")));

        Avance final = await Servicios.InstalarCliente(lista, carpeta, Nada, CancellationToken.None);
        Assert.Equal("Juego instalado", final.Texto);
        // The requests are sorted so the test does not depend on download order. Only the deleted
        // config and the missing executable are fetched again.
        Assert.Equal(new[] { "cliente/Data/config/c", "cliente/Wow-64_Prodigy.exe" }, web.Pedidos.OrderBy(p => p));
        Assert.Equal(0, await Servicios.ComprobarCliente(lista, carpeta, Nada, CancellationToken.None));
    }

    [Fact]
    public void AjustesEnJson()
    {
        // Values loaded without any saved settings point to a local test server on 127.0.0.1.
        Configuracion config = Configuracion.Cargar();
        Assert.Equal("127.0.0.1", config.Servidor);
        Assert.Equal(1119, config.PuertoEstado);
        Assert.All(new[] { config.NoticiasUrl, config.ManifiestoUrl, config.ClienteUrl, config.Web },
                   url => Assert.StartsWith("http://127.0.0.1:8080/", url));
        Assert.Equal("", config.DescargaCliente);
        Assert.Equal("Wow-64_Prodigy.exe", config.Ejecutable);

        string ajustes = Ruta("ajustes.json");
        // A missing file and a file with invalid JSON both give null instead of throwing.
        Assert.Null(Json.Leer<Ajustes>(ajustes));
        Escribir("ajustes.json", "{ no es json");
        Assert.Null(Json.Leer<Ajustes>(ajustes));

        Json.Escribir(ajustes, new Ajustes { CarpetaCliente = carpeta, InstalacionPendiente = "D:\\Juegos" });
        Ajustes leidos = Json.Leer<Ajustes>(ajustes)!;
        Assert.Equal(carpeta, leidos.CarpetaCliente);
        Assert.Equal("D:\\Juegos", leidos.InstalacionPendiente);
    }
}
