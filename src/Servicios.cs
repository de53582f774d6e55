/*
 * Does the launcher's background work: it checks by TCP whether the game server answers,
 * recognises and checks a local client folder, brings it up to date from a SHA-256 manifest,
 * downloads or verifies a full client from a list of sizes and MD5 sums, rewrites settings in
 * WTF/Config.wtf, loads news and opens links. Every write target passes through RutaSegura, which
 * drops entries that resolve outside the client folder. Downloads go to a ".descarga" sibling and
 * replace the real file only after its hash or size matches. Progress goes through
 * IProgress<Avance>, and most expected failures come back as an Avance instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ProdigyLauncher
{
    internal static class Servicios
    {
        // Archivo que marca una instalación a medias.
        // Si sigue en pie, es que el cliente está a medias y no se puede jugar.
        public const string MarcaInstalando = ".instalando";
        /// <summary>
        /// Shared client for the manifest, the client list, news and the files fetched by
        /// Actualizar.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // Sólo para las descargas grandes: sin límite de tiempo, para que un
        // archivo grande no se corte a mitad con una conexión lenta.
        private static readonly HttpClient Descargas = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Number of workers in InstalarCliente that pull files from one shared queue.
        /// </summary>
        private const int Paralelas = 4;
        /// <summary>
        /// Attempts per file, counting the first. After failed attempts 1 to 5 it waits 3, 6, 9, 12
        /// and 15 s, so a file can take 45 s of waiting before its error is recorded.
        /// </summary>
        private const int Reintentos = 6;

        // ==================== SERVIDOR ====================

        public static async Task<bool> ServidorEnLinea(string host, int puerto)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    var conexion = tcp.ConnectAsync(host, puerto);
                    // Gives up after 2.5 s. The pending connect is dropped and the TcpClient is
                    // disposed when the using block ends.
                    if (await Task.WhenAny(conexion, Task.Delay(2500)) != conexion) return false;
                    // Awaiting again raises a failed connect as an exception, which the catch
                    // turns into false.
                    await conexion;
                    return tcp.Connected;
                }
            }
            catch { return false; }
        }

        // ==================== CLIENTE ====================

        // Sólo cuenta como cliente una carpeta con Data/data, Data/config y
        // Data/indices, y sin la marca de instalación a medias.
        public static bool EsCliente(string carpeta)
        {
            // A null, empty or missing path is simply not a client.
            if (string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta)) return false;
            // The marker is checked before the subfolders, so a half-installed folder with a full
            // Data tree is still rejected.
            if (File.Exists(Path.Combine(carpeta, MarcaInstalando))) return false;
            var data = Path.Combine(carpeta, "Data");
            return Directory.Exists(Path.Combine(data, "data"))
                && Directory.Exists(Path.Combine(data, "config"))
                && Directory.Exists(Path.Combine(data, "indices"));
        }

        // Junto al instalador, en la carpeta de encima o en la carpeta guardada.
        public static string BuscarCliente(string guardada)
        {
            // Trimming the trailing backslash makes GetDirectoryName return the parent. For
            // example "C:\Juego\Launcher\" becomes "C:\Juego\Launcher", whose parent is
            // "C:\Juego".
            string aqui = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // The order sets priority: the launcher folder, then its parent, then the saved path.
            // A null entry, such as the parent of a drive root, fails EsCliente.
            foreach (string c in new[] { aqui, Path.GetDirectoryName(aqui), guardada })
                if (EsCliente(c)) return c;
            return null;
        }

        // Antes de cada partida: que sigan los índices (.idx) de Data/data y el ejecutable.
        public static Task<Avance> ComprobarCliente(string carpeta, string ejecutable, IProgress<Avance> progreso)
        {
            return Task.Run(() =>
            {
                // Only top-level files of Data/data are counted. If the folder is missing,
                // GetFiles throws and the task faults.
                string[] archivos = Directory.GetFiles(Path.Combine(carpeta, "Data", "data"));
                int indices = archivos.Count(a => a.EndsWith(".idx", StringComparison.OrdinalIgnoreCase));
                long total = 0;
                for (int i = 0; i < archivos.Length; i++)
                {
                    total += new FileInfo(archivos[i]).Length;
                    // Reports on files 0, 8, 16 and so on, so a large folder does not flood the
                    // UI.
                    if (i % 8 == 0) progreso.Report(new Avance((i + 1.0) / archivos.Length, "Comprobando el cliente...", Tamano(total)));
                }
                // A missing index is reported before a missing executable, and only after the
                // whole size loop has run.
                if (indices == 0) return new Avance(0, "Cliente incompleto: faltan los índices de Data", "");
                // 0.95 leaves the bar short of full to show that the check failed.
                if (!File.Exists(Path.Combine(carpeta, ejecutable))) return new Avance(0.95, "Falta " + ejecutable, Tamano(total));
                return new Avance(1, "100% - Cliente verificado", Tamano(total));
            });
        }

        // ==================== ACTUALIZACIÓN ====================

        public static async Task<Avance> Actualizar(string url, string carpeta, IProgress<Avance> progreso)
        {
            // Sin dirección del manifiesto no hay nada que actualizar.
            if (string.IsNullOrEmpty(url)) return new Avance(1.0, "100% - Completo", "");

            Manifiesto manifiesto;
            // Any fetch or parse failure returns fraction 1.0, so a lost update server does not
            // stop the player from starting the game.
            try { manifiesto = Json.Desde<Manifiesto>(await Http.GetByteArrayAsync(url)); }
            catch { return new Avance(1.0, "Sin conexión con el servidor de actualizaciones", ""); }

            // Hashear muchos archivos lleva tiempo: a un hilo aparte para que
            // el botón y el resto de la ventana sigan respondiendo.
            var pendientes = new List<ArchivoManifiesto>();
            await Task.Run(() =>
            {
                foreach (var a in manifiesto.Archivos)
                {
                    // Entries that resolve outside the folder are skipped here, so the download
                    // loop never sees a null destination.
                    string ruta = RutaSegura(carpeta, a.Ruta);
                    if (ruta == null) continue;
                    // A file is queued if it is missing or its hash differs. Hex case is ignored.
                    if (!File.Exists(ruta) || !string.Equals(Sha256(ruta), a.Sha256, StringComparison.OrdinalIgnoreCase))
                        pendientes.Add(a);
                }
            });
            if (pendientes.Count == 0) return new Avance(1.0, "100% - Completo", "");

            // The floor of 1 avoids dividing by zero when every listed size is 0.
            long total = Math.Max(1L, pendientes.Sum(a => a.Tamano));
            long hecho = 0;
            var reloj = Stopwatch.StartNew();
            foreach (var a in pendientes)
            {
                string destino = RutaSegura(carpeta, a.Ruta);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                string temporal = destino + ".descarga";
                using (var respuesta = await Http.GetAsync(a.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A bad status throws out of Actualizar instead of returning an Avance.
                    // File.Create on a later run overwrites any partial temp file.
                    respuesta.EnsureSuccessStatusCode();
                    using (var flujo = await respuesta.Content.ReadAsStreamAsync())
                    using (var salida = File.Create(temporal))
                    {
                        var bloque = new byte[81920];
                        int leidos;
                        while ((leidos = await flujo.ReadAsync(bloque, 0, bloque.Length)) > 0)
                        {
                            await salida.WriteAsync(bloque, 0, leidos);
                            hecho += leidos;
                            // Average speed since the first file, with a 1 ms floor on the elapsed
                            // time.
                            double velocidad = hecho / Math.Max(0.001, reloj.Elapsed.TotalSeconds);
                            // With total 10 MB and hecho 2.5 MB, this reports 0.25 and "25% · 2.5
                            // MB / 10.0 MB".
                            progreso.Report(new Avance((double)hecho / total,
                                string.Format("{0:0}% · {1} / {2}", 100.0 * hecho / total, Tamano(hecho), Tamano(total)),
                                Tamano((long)velocidad) + "/s"));
                        }
                    }
                }
                // The hash is taken after both streams are closed, so the whole file is on disk.
                if (!string.Equals(Sha256(temporal), a.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temporal);
                    // Stops at the first damaged file. Files already moved into place stay
                    // updated.
                    return new Avance(0, "Error: " + a.Ruta + " llegó dañado, vuelve a abrir el launcher", "");
                }
                // File.Move does not overwrite, so the old copy is deleted first.
                if (File.Exists(destino)) File.Delete(destino);
                File.Move(temporal, destino);
            }
            return new Avance(1.0, "100% - Completo", pendientes.Count + " actualizado(s)");
        }

        // ---------- descarga completa del cliente ----------

        public static async Task<ListaCliente> LeerListaCliente(string url)
        {
            // Returns null both for an empty address and for any fetch or parse failure.
            if (string.IsNullOrEmpty(url)) return null;
            try { return Json.Desde<ListaCliente>(await Http.GetByteArrayAsync(url)); }
            catch { return null; }
        }

        // Espacio libre de la unidad donde irá el juego.
        public static long EspacioLibre(string carpeta)
        {
            // On any failure it reports long.MaxValue, so any comparison against it treats the
            // space as unlimited.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta))).AvailableFreeSpace; }
            catch { return long.MaxValue; }
        }

        // Lo que queda por bajar en una carpeta: lo que falta o está por acabar.
        public static long PorDescargar(ListaCliente lista, string carpeta)
        {
            long falta = 0;
            foreach (var a in lista.Archivos)
            {
                string ruta = RutaSegura(carpeta, a.Ruta);
                if (ruta == null) continue;
                // A file whose size matches counts as done. No hash is checked here.
                if (File.Exists(ruta) && new FileInfo(ruta).Length == a.Tamano) continue;
                string temporal = ruta + ".descarga";
                // Subtracts what a partial temp file already holds, capped at the file's size.
                // With Tamano 100 MB, a 40 MB temp adds 60 MB and a 120 MB temp adds 0.
                falta += a.Tamano - (File.Exists(temporal) ? Math.Min(a.Tamano, new FileInfo(temporal).Length) : 0);
            }
            return falta;
        }

        public static async Task<Avance> InstalarCliente(ListaCliente lista, string carpeta, IProgress<Avance> progreso, CancellationToken cancelar)
        {
            // Con el tope por defecto de .NET, las descargas en paralelo al
            // mismo servidor se quedarían esperando turno.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 8);

            // Los archivos más grandes primero.
            var pendientes = lista.Archivos.Where(a =>
            {
                string ruta = RutaSegura(carpeta, a.Ruta);
                // Uses the same size test as PorDescargar, so the queue matches the bytes it
                // counted as missing.
                return ruta != null && (!File.Exists(ruta) || new FileInfo(ruta).Length != a.Tamano);
            }).OrderByDescending(a => a.Tamano).ToList();

            long total = Math.Max(1L, lista.Archivos.Sum(a => a.Tamano));
            // hecho starts at the bytes already present, so progress resumes where it was. inicio
            // keeps that start so the speed counts only this session. With a 10 GB total and 4 GB
            // missing, it starts at 60%.
            long hecho = total - PorDescargar(lista, carpeta), inicio = hecho;
            var reloj = Stopwatch.StartNew();
            var cola = new Queue<ArchivoCliente>(pendientes);
            // Guards both the queue and error, which all workers share.
            object cerrojo = new object();
            string error = null;

            // El informe va por su cuenta: así el velocímetro se actualiza
            // aunque los ficheros sean tan pequeños que se bajan de golpe uno
            // tras otro y no daría tiempo a pintar entre medias.
            var finInforme = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
            // Runs until finInforme is cancelled. Because it is linked to cancelar, a user cancel
            // also stops it.
            Task informe = Task.Run(async () =>
            {
                while (!finInforme.IsCancellationRequested)
                {
                    Informar();
                    try { await Task.Delay(500, finInforme.Token); }
                    catch (OperationCanceledException) { }
                }
            });
            try
            {
                // Una cola compartida entre los hilos de descarga.
                await Task.WhenAll(Enumerable.Range(0, Paralelas).Select(async _ =>
                {
                    while (true)
                    {
                        ArchivoCliente a;
                        // Once any worker records an error, the others finish their current file
                        // and take no new ones.
                        lock (cerrojo) { if (cola.Count == 0 || error != null) return; a = cola.Dequeue(); }
                        string destino = RutaSegura(carpeta, a.Ruta);
                        string temporal = destino + ".descarga";
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));

                        for (int intento = 1; ; intento++)
                        {
                            cancelar.ThrowIfCancellationRequested();
                            try
                            {
                                // Resumes from whatever is in the temp file, including a leftover
                                // from an earlier paused session.
                                long ya = File.Exists(temporal) ? new FileInfo(temporal).Length : 0;
                                // Más de lo pedido: lo que hay aquí no es
                                // nuestro archivo. Fuera, y empieza de cero.
                                // PorDescargar lo contó hasta a.Tamano; en un reintento,
                                // hecho ya llevaba cada byte que se escribió.
                                if (ya > a.Tamano) { File.Delete(temporal); Interlocked.Add(ref hecho, intento == 1 ? -a.Tamano : -ya); ya = 0; }
                                // A complete temp file skips the request and goes straight to the
                                // checks. The File.Exists test still downloads a listed 0-byte
                                // file that has no temp file yet.
                                if (ya < a.Tamano || !File.Exists(temporal))
                                {
                                    // Base is joined as is, so it must carry its own trailing
                                    // slash. Backslashes in the listed path become URL slashes.
                                    var pedido = new HttpRequestMessage(HttpMethod.Get, lista.Base + Uri.EscapeUriString(a.Ruta.Replace('\\', '/')));
                                    // Asks for bytes from ya to the end.
                                    if (ya > 0) pedido.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(ya, null);
                                    // The client has no timeout, so stalls are caught by the 60 s
                                    // per-read check below.
                                    using (var respuesta = await Descargas.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, cancelar))
                                    {
                                        respuesta.EnsureSuccessStatusCode();
                                        // Si pedimos por dónde íbamos y nos
                                        // responden el archivo entero (no un 206),
                                        // hay que descartar lo que ya teníamos:
                                        // si no, lo que baja se cosería al final
                                        // de lo viejo.
                                        bool continua = ya > 0 && respuesta.StatusCode == HttpStatusCode.PartialContent;
                                        // Those bytes are about to be overwritten, so they come
                                        // off the running count.
                                        if (ya > 0 && !continua) { Interlocked.Add(ref hecho, -ya); ya = 0; }
                                        using (var origen = await respuesta.Content.ReadAsStreamAsync())
                                        using (var salida = new FileStream(temporal,
                                            continua ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                                        {
                                            var bloque = new byte[262144];
                                            while (true)
                                            {
                                                // Si en 60 s no llega ningún bloque,
                                                // la descarga se da por parada.
                                                var lectura = origen.ReadAsync(bloque, 0, bloque.Length, cancelar);
                                                // A read that does not finish within 60 s becomes an
                                                // IOException and goes to the retry path. The temp
                                                // file keeps what arrived, so the next attempt asks
                                                // for the rest.
                                                if (await Task.WhenAny(lectura, Task.Delay(TimeSpan.FromSeconds(60), cancelar)) != lectura)
                                                    throw new IOException("la descarga se ha quedado parada");
                                                int leidos = await lectura;
                                                if (leidos == 0) break;
                                                await salida.WriteAsync(bloque, 0, leidos, cancelar);
                                                // Counted block by block with Interlocked, because
                                                // Informar reads hecho from another thread. A wrong
                                                // final size throws after this loop and the temp
                                                // file is kept, so the next attempt resumes or, if
                                                // the file is too long, restarts.
                                                Interlocked.Add(ref hecho, leidos);
                                            }
                                        }
                                    }
                                }
                                // Dos comprobaciones: el tamaño pilla una
                                // descarga incompleta y el MD5 un archivo dañado.
                                if (new FileInfo(temporal).Length != a.Tamano)
                                    throw new IOException("tamaño incorrecto");
                                // Runs only when the list gives an MD5. The whole size was already
                                // counted, so all of it comes off, and the file is deleted so the
                                // retry starts from byte 0.
                                if (!string.IsNullOrEmpty(a.Md5) && !string.Equals(Md5(temporal), a.Md5, StringComparison.OrdinalIgnoreCase))
                                {
                                    Interlocked.Add(ref hecho, -a.Tamano);
                                    File.Delete(temporal);
                                    throw new IOException("llegó dañado");
                                }
                                // File.Move does not overwrite, so any old copy goes first.
                                if (File.Exists(destino)) File.Delete(destino);
                                File.Move(temporal, destino);
                                break;
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                // After the sixth failure the error is recorded and this worker
                                // ends. A later failure in another worker overwrites the message.
                                if (intento >= Reintentos)
                                {
                                    lock (cerrojo) error = a.Ruta + ": " + ex.Message;
                                    return;
                                }
                                // Espera creciente: si el servidor manda a
                                // frenar, insistir al segundo sólo empeora.
                                await Task.Delay(TimeSpan.FromSeconds(3 * intento), cancelar);
                            }
                        }
                    }
                }));
            }
            catch (OperationCanceledException)
            {
                // Any cancellation ends as a pause at the current fraction. The finally block
                // stops the reporter, and the temp files stay so the next call resumes.
                return new Avance((double)hecho / total, "Instalación en pausa: pulsa JUGAR para seguir", "");
            }
            finally { finInforme.Cancel(); await informe; }
            // One last report after the reporter has stopped, so the final numbers reach the UI.
            Informar();
            // Files finished before the error keep their place, so a retry downloads only what is
            // left.
            if (error != null) return new Avance((double)hecho / total, "Error al descargar " + error + ". Pulsa JUGAR para reintentar", "");
            return new Avance(1.0, "Juego instalado", Tamano(total));

            void Informar()
            {
                long bajado = Interlocked.Read(ref hecho);
                // The speed uses only this session's bytes, with a 0.5 s floor. The time left
                // appears only above 1 B/s. For example, 3 GB in 300 s is about 10 MB/s, and 1 GB
                // left shows "1 min".
                double velocidad = (bajado - inicio) / Math.Max(0.5, reloj.Elapsed.TotalSeconds);
                string resta = velocidad > 1 ? " · " + Duracion((total - bajado) / velocidad) : "";
                progreso.Report(new Avance((double)bajado / total,
                    string.Format("{0:0.0}% · {1} de {2}{3}", 100.0 * bajado / total, Tamano(bajado), Tamano(total), resta),
                    Tamano((long)velocidad) + "/s"));
            }
        }

        // Comprueba el cliente entero contra la lista.
        public static Task<int> ComprobarCliente(ListaCliente lista, string carpeta, IProgress<Avance> progreso, CancellationToken cancelar)
        {
            // Archivo a archivo: borra lo que no cuadra y devuelve cuántos
            // hay que volver a bajar (-1 si se cancela).
            return Task.Run(() =>
            {
                // leido counts listed sizes, not bytes actually read, so the bar moves by file
                // weight.
                long total = Math.Max(1L, lista.Archivos.Sum(a => a.Tamano)), leido = 0;
                int malos = 0;
                var reloj = Stopwatch.StartNew();
                foreach (var a in lista.Archivos)
                {
                    // Cancellation is checked only between files and returns -1.
                    if (cancelar.IsCancellationRequested) return -1;
                    string ruta = RutaSegura(carpeta, a.Ruta);
                    if (ruta == null) continue;
                    // Size is tested first, and the slower MD5 runs only if the size matches and
                    // the list gives a sum.
                    bool bien = File.Exists(ruta) && new FileInfo(ruta).Length == a.Tamano
                        && (string.IsNullOrEmpty(a.Md5) || string.Equals(Md5(ruta), a.Md5, StringComparison.OrdinalIgnoreCase));
                    // Wrong files are deleted, so a later InstalarCliente downloads them from
                    // zero.
                    if (!bien) { malos++; if (File.Exists(ruta)) File.Delete(ruta); }
                    leido += a.Tamano;
                    double velocidad = leido / Math.Max(0.5, reloj.Elapsed.TotalSeconds);
                    progreso.Report(new Avance((double)leido / total,
                        string.Format("Comprobando {0:0}% · {1} por bajar", 100.0 * leido / total, malos),
                        velocidad > 1 ? Duracion((total - leido) / velocidad) : ""));
                }
                return malos;
            });
        }

        private static string Duracion(double segundos)
        {
            // The cap of 359999 s keeps the display below 100 h.
            var span = TimeSpan.FromSeconds(Math.Min(segundos, 359999));
            // Under an hour it shows whole minutes with a floor of 1, so 30 s shows "1 min". 5400
            // s shows "1 h 30 min".
            return span.TotalHours >= 1 ? string.Format("{0} h {1} min", (int)span.TotalHours, span.Minutes) : Math.Max(1, span.Minutes) + " min";
        }

        // ---------- utilidades ----------

        private static string Md5(string ruta)
        {
            // Lower-case hex, compared elsewhere without regard to case.
            using (var md5 = MD5.Create())
            using (var f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return string.Concat(md5.ComputeHash(f).Select(b => b.ToString("x2")));
        }

        // Un manifiesto envenenado no debe poder escribir fuera
        // de la carpeta del cliente con una ruta tipo ..\..\algo.
        private static string RutaSegura(string carpeta, string relativa)
        {
            // The trailing backslash keeps a sibling such as "C:\Juego2" from passing as inside
            // "C:\Juego". Windows separators are assumed.
            string raiz = Path.GetFullPath(carpeta).TrimEnd('\\') + '\\';
            // GetFullPath resolves ".." segments. An absolute relative path makes Combine return
            // it unchanged, and the prefix test then rejects it unless it lies inside the folder.
            string ruta = Path.GetFullPath(Path.Combine(raiz, relativa));
            // Null means "skip this entry" for every caller.
            return ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) ? ruta : null;
        }

        private static string Sha256(string ruta)
        {
            // Same hex format as Md5. Used only by Actualizar.
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(ruta))
                return string.Concat(sha.ComputeHash(f).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Thresholds are 1 GiB and 1 MiB, so 3,145,728 bytes gives "3.0 MB". The decimal separator
        /// follows the current culture.
        /// </summary>
        public static string Tamano(long bytes)
        {
            if (bytes >= 1L << 30) return (bytes / 1024.0 / 1024 / 1024).ToString("0.0") + " GB";
            if (bytes >= 1L << 20) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
            return (bytes / 1024.0).ToString("0") + " KB";
        }

        // Config.wtf decide a dónde se conecta el juego y en qué idioma.
        public static void AjustarConfigWtf(string carpeta, string servidor)
        {
            string wtf = Path.Combine(carpeta, "WTF");
            Directory.CreateDirectory(wtf);
            string config = Path.Combine(wtf, "Config.wtf");
            // Existing lines are kept, so other settings in the file survive.
            var lineas = File.Exists(config) ? File.ReadAllLines(config).ToList() : new List<string>();
            var ajustes = new Dictionary<string, string>
            {
                { "portal", servidor },                       // a dónde conecta el juego
                { "textLocale", "esES" },                     // textos en español
                { "audioLocale", "esES" },                    // voces en español, si las hay
                { "agentUID", "wow_esES" },                   // distintivo propio del despliegue
            };
            foreach (var par in ajustes)
            {
                string linea = "SET " + par.Key + " \"" + par.Value + "\"";
                // Matches "SET key " without regard to case. Only the first match is replaced; any
                // later duplicates stay.
                int indice = lineas.FindIndex(l => l.StartsWith("SET " + par.Key + " ", StringComparison.OrdinalIgnoreCase));
                if (indice >= 0) lineas[indice] = linea; else lineas.Add(linea);
            }
            // Rewrites the whole file as UTF-8 without a byte-order mark.
            File.WriteAllLines(config, lineas, new UTF8Encoding(false));
        }

        // ==================== NOTICIAS ====================

        public static async Task<List<Noticia>> Noticias(string url)
        {
            try
            {
                // The remote list wins. An empty address or any failure falls through to the local
                // file.
                if (!string.IsNullOrEmpty(url))
                    return Json.Desde<ListaNoticias>(await Http.GetByteArrayAsync(url)).Noticias;
            }
            catch { }
            var local = Json.Leer<ListaNoticias>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "noticias.json"));
            // If the local noticias.json also yields null, a single built-in notice is shown.
            return local != null ? local.Noticias : new List<Noticia>
            {
                new Noticia { Titulo = "Bienvenido a Prodigy", Fecha = "", Texto = "Servidor Legion 7.3.5 personalizado. Pulsa JUGAR para entrar." }
            };
        }

        // ==================== ENLACES ====================

        public static void Abrir(string url)
        {
            // UseShellExecute lets the system's default handler open the address.
            if (!string.IsNullOrEmpty(url))
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
