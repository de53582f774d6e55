/*
 * This WPF window checks the server status every 15 seconds, shows the news list and keeps the
 * game client ready to start. Preparar locates the client folder, applies small updates from the
 * manifest and checks the client files, reporting through two progress bars. Jugar chooses its
 * path from that state: resume a pending install, offer to install or locate the client, run
 * Preparar again, or start the game. Instalar and Reparar share the comprobando and instalando
 * flags that disable JUGAR. Ajustes.InstalacionPendiente and a marker file in the destination
 * record unfinished work, so the next JUGAR can resume it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace ProdigyLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The configuration is loaded once when the window is built, so changes to launcher.json only
    /// apply after a restart.
    /// </summary>
    private readonly Configuracion config = Configuracion.Cargar();
    private readonly Ajustes ajustes = Ajustes.Cargar();
    /// <summary>
    /// The Tick handler is attached and the timer started in Loaded, not here.
    /// </summary>
    private readonly DispatcherTimer reloj = new() { Interval = TimeSpan.FromSeconds(15) };
    private const double AnchoBarra = 294; // ancho interior de las barras de progreso

    private string? carpeta;          // carpeta del cliente, si se ha encontrado
    private bool clienteListo;        // ejecutable y archivos de ejecución comprobados
    private bool archivosListos;      // actualizaciones pequeñas comprobadas
    /// <summary>
    /// This is true while Preparar runs; it stops a second check from overlapping and hides JUGAR.
    /// </summary>
    private bool comprobando;
    /// <summary>
    /// This is true while Instalar or Reparar downloads or verifies files; like comprobando, it
    /// keeps JUGAR disabled.
    /// </summary>
    private bool instalando;

    public MainWindow()
    {
        InitializeComponent();
        // Work starts in Loaded, after the window is up, and Preparar is awaited last, after the
        // status probe and news load have been started.
        Loaded += async (_, _) =>
        {
            reloj.Tick += async (_, _) => await ComprobarEstado();
            reloj.Start();
            // This first probe runs straight away, so the indicator does not wait for the first
            // 15-second tick.
            ComprobarEstado();
            CargarNoticias();
            await Preparar();
        };
    }

    private async Task ComprobarEstado()
    {
        bool arriba = await Servicios.ServidorEnLinea(config.Servidor, config.PuertoEstado);
        // The Verde and Rojo resources must be SolidColorBrush, and PuntoEstado must carry a
        // DropShadowEffect, or the casts here throw.
        var color = (SolidColorBrush)FindResource(arriba ? "Verde" : "Rojo");
        TextoEstado.Text = arriba ? "[ONLINE]" : "[OFFLINE]";
        TextoEstado.Foreground = color;
        PuntoEstado.Fill = color;
        ((DropShadowEffect)PuntoEstado.Effect).Color = color.Color;
    }

    private async Task CargarNoticias() =>
        ListaNoticias.ItemsSource = await Servicios.Noticias(config.NoticiasUrl);

    private void AbrirNoticia(object sender, MouseButtonEventArgs e)
    {
        var noticia = (sender as FrameworkElement)?.DataContext as Noticia;
        // This falls back to config.Web when the clicked item has no URL or is not bound to a
        // Noticia.
        Servicios.Abrir(string.IsNullOrEmpty(noticia?.Url) ? config.Web : noticia!.Url);
    }

    // Comprueba las dos cosas que hay que tener al día: las actualizaciones pequeñas del juego
    // y los archivos del cliente que JUGAR necesita.
    private async Task Preparar()
    {
        // A call made while a check is running returns at once and leaves that check to finish.
        if (comprobando) return;
        comprobando = true;
        // Both readiness flags are cleared first so nothing counts as verified until this check
        // sets them again.
        clienteListo = archivosListos = false;
        ActualizarJugar();

        try
        {
            carpeta = Servicios.BuscarCliente(ajustes.CarpetaCliente);
            if (carpeta == null)
            {
                // este launcher se puede cerrar durante la instalación: era el cliente que había
                // empezado a instalarse
                bool hayInstalacion = !string.IsNullOrEmpty(ajustes.InstalacionPendiente)
                                      && Directory.Exists(ajustes.InstalacionPendiente);
                // The message follows the same test as the first branch of Jugar, so the text
                // matches what pressing JUGAR will do.
                Barra(1, new Avance(0, hayInstalacion ? "Instalación a medias: pulsa JUGAR para continuar"
                                                      : "Juego no encontrado: pulsa JUGAR para instalarlo"));
                Barra(2, new Avance(0, "En espera del juego"));
                return;
            }
            // The folder is only saved when it differs from the stored one, which avoids rewriting
            // ajustes.json on every check.
            if (ajustes.CarpetaCliente != carpeta)
            {
                ajustes.CarpetaCliente = carpeta;
                ajustes.Guardar();
            }

            // Progress<T> captures the UI synchronization context when it is built here, so its
            // callbacks can touch the bar controls from background work.
            var progreso2 = new Progress<Avance>(a => Barra(2, a));
            Barra(2, new Avance(0, "Buscando actualizaciones..."));
            Avance resultado;
            // A failed update becomes a message on bar 2 instead of ending the method, so the
            // client check below still runs.
            try { resultado = await Servicios.Actualizar(config.ManifiestoUrl, carpeta, progreso2); }
            catch (Exception e) { resultado = new Avance(0, "Error al actualizar: " + e.Message); }
            Barra(2, resultado);
            // Only a complete result counts as ready; for example, a fraction of 0.5 leaves
            // archivosListos false.
            archivosListos = resultado.Fraccion >= 1;

            var progreso1 = new Progress<Avance>(a => Barra(1, a));
            Avance estado = await Servicios.ComprobarCliente(carpeta, config.Ejecutable, progreso1);
            Barra(1, estado);
            clienteListo = estado.Fraccion >= 1;
            // al juego solo se le cambia la dirección del servidor
            if (clienteListo) Servicios.AjustarConfigWtf(carpeta, config.Servidor);
        }
        catch (Exception e) { Barra(1, new Avance(0, "Error: " + e.Message)); }
        finally { comprobando = false; ActualizarJugar(); }
    }

    /// <summary>
    /// Bar 1 shows the client state and any other value of cual selects bar 2. The fraction is
    /// clamped to the range 0–1 and then scaled: 0.5 gives 147 px, 1.3 gives 294, and -0.2 gives 0.
    /// </summary>
    private void Barra(int cual, Avance a)
    {
        ((cual == 1) ? Relleno1 : Relleno2).Width = Math.Max(0, Math.Min(1, a.Fraccion)) * AnchoBarra;
        ((cual == 1) ? Texto1 : Texto2).Text = a.Texto;
        ((cual == 1) ? Derecha1 : Derecha2).Text = a.Derecha;
    }

    private void ActualizarJugar()
    {
        VeloJugar.Visibility = (comprobando || instalando) ? Visibility.Visible : Visibility.Collapsed;
        BotonJugar.IsEnabled = !comprobando && !instalando;
    }

    /// <summary>
    /// Branches are tested in order, and each branch that shows a dialog or does install work ends
    /// with return. Only a found and checked client reaches the launch code.
    /// </summary>
    private async void Jugar(object sender, RoutedEventArgs e)
    {
        // un cliente a medias de una anterior ejecución del launcher: seguir donde se quedó
        if (carpeta == null && !string.IsNullOrEmpty(ajustes.InstalacionPendiente)
            && Directory.Exists(ajustes.InstalacionPendiente))
        {
            // Installing into the recorded folder continues the earlier install instead of
            // starting somewhere new.
            await Instalar(ajustes.InstalacionPendiente);
            return;
        }
        // sin juego: se ofrece instalarlo desde el propio launcher
        if (carpeta == null && !string.IsNullOrEmpty(config.ClienteUrl))
        {
            MessageBoxResult r = MessageBox.Show(this,
                "No se ha encontrado World of Warcraft: Legion 7.3.5.\n\nSí: instalarlo ahora (unos 66 GB; puedes cerrar el launcher y seguir otro día).\nNo: ya lo tengo, elegir su carpeta.",
                "Prodigy Custom Server", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Yes picks an install destination, No lets the user point to an existing folder, and
            // Cancel does nothing.
            if (r == MessageBoxResult.Yes) await ElegirDondeInstalar();
            else if (r == MessageBoxResult.No) ElegirCarpeta(sender, e);
            return;
        }
        if (carpeta == null)
        {
            // The button meanings differ from the dialog above: Yes picks a folder and No opens
            // the DescargaCliente link.
            MessageBoxResult r = MessageBox.Show(this,
                "No se ha encontrado el cliente de World of Warcraft 7.3.5.\n\nSí: ya lo tengo, elegir su carpeta.\nNo: descargarlo." +
                (string.IsNullOrEmpty(config.DescargaCliente) ? " (todavía no hay enlace)" : ""),
                "Prodigy Custom Server", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Yes) ElegirCarpeta(sender, e);
            else if (r == MessageBoxResult.No) Servicios.Abrir(config.DescargaCliente);
            return;
        }
        if (!clienteListo)
        {
            await Preparar();          // actualizar los archivos del cliente antes de jugar
            // If the new check still fails, the bars already show why and nothing is started.
            if (!clienteListo) return;
        }

        string exe = Path.Combine(carpeta, config.Ejecutable);
        try
        {
            // The server address is written again before every launch, not only after a successful
            // Preparar.
            Servicios.AjustarConfigWtf(carpeta, config.Servidor);
            // The working directory is set to the client folder so the game starts relative to its
            // own files.
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = carpeta!, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo abrir el juego:\n" + ex.Message, "Prodigy Custom Server",
                            MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // With CerrarAlJugar the launcher closes; otherwise it only minimizes.
        if (config.CerrarAlJugar) Close();
        else WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// This is used both as a click handler and from the No or Yes branch of Jugar.
    /// </summary>
    private async void ElegirCarpeta(object sender, RoutedEventArgs e)
    {
        // FolderBrowserDialog viene de Windows Forms
        using var dialogo = new Forms.FolderBrowserDialog
        {
            Description = "Elige la carpeta del cliente de World of Warcraft 7.3.5 (la que contiene Data)",
            SelectedPath = carpeta ?? "",
            ShowNewFolderButton = false
        };
        if (dialogo.ShowDialog() != Forms.DialogResult.OK) return;

        // comprobar que de verdad es un cliente de WoW antes de guardarla y de comprobarla
        if (!Servicios.EsCliente(dialogo.SelectedPath))
        {
            MessageBox.Show(this,
                "Esa carpeta no tiene un cliente de WoW (falta Data con data, config e indices).",
                "Prodigy Custom Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The choice is saved before Preparar so that BuscarCliente receives it as the stored
        // folder.
        ajustes.CarpetaCliente = dialogo.SelectedPath;
        ajustes.Guardar();
        await Preparar();
    }

    // JUGAR sin cliente: elegir dónde instalar el juego
    private async Task ElegirDondeInstalar()
    {
        using var dialogo = new Forms.FolderBrowserDialog
        {
            Description = "Elige dónde instalar el juego (se creará la carpeta «Prodigy Legion» si la elegida no está vacía)",
            ShowNewFolderButton = true
        };
        if (dialogo.ShowDialog() != Forms.DialogResult.OK) return;
        string elegida = dialogo.SelectedPath;

        // si la carpeta elegida no está vacía, se instala en una subcarpeta
        bool vacia = !Directory.EnumerateFileSystemEntries(elegida).Any();
        // For example, choosing a Games folder that already holds files installs into
        // Games\Prodigy Legion, while an empty folder is used as it is.
        string destino = vacia ? elegida : Path.Combine(elegida, "Prodigy Legion");
        await Instalar(destino);
    }

    // descarga e instalación del cliente dentro del propio launcher
    private async Task Instalar(string destino)
    {
        Barra(1, new Avance(0, "Preparando la instalación..."));
        ListaCliente? lista = await Servicios.LeerListaCliente(config.ClienteUrl);
        // A list that is missing or has no files stops the install before anything is written and
        // resets bar 1.
        if (lista == null || lista.Archivos.Count == 0)
        {
            MessageBox.Show(this, "No se pudo descargar la lista del juego. Comprueba tu conexión e inténtalo de nuevo.",
                            "Prodigy Custom Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            Barra(1, new Avance(0, "Juego no encontrado: pulsa JUGAR para instalarlo"));
            return;
        }

        // comprobar que se puede escribir en la carpeta de destino
        try
        {
            // Creating the folder and writing the marker also tests whether the destination can be
            // written to. The marker stays there until the install succeeds.
            Directory.CreateDirectory(destino);
            File.WriteAllText(Path.Combine(destino, Servicios.MarcaInstalando), "instalación de Prodigy sin terminar");
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "No se puede instalar ahí:\n" + e.Message,
                            "Prodigy Custom Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        long falta = Servicios.PorDescargar(lista, destino);
        long libre = Servicios.EspacioLibre(destino);
        // The space needed is what PorDescargar reports plus a 2 GiB margin. 2L keeps the product
        // in long arithmetic at 2,147,483,648 bytes; for example, 60 GiB still to fetch needs 62
        // GiB free.
        if (falta + 2L * 1024 * 1024 * 1024 > libre)
        {
            MessageBox.Show(this, $"No hay espacio suficiente en ese disco: hacen falta {Servicios.Tamano(falta + 2L * 1024 * 1024 * 1024)} y quedan {Servicios.Tamano(libre)}.",
                            "Prodigy Custom Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The pending path is saved before the download starts, so a launcher closed mid-install
        // can resume it through Jugar.
        ajustes.InstalacionPendiente = destino;
        ajustes.Guardar();
        instalando = true;
        ActualizarJugar();
        Barra(2, new Avance(0, "Instalando el juego: no hace falta que hagas nada"));

        Avance final;
        try
        {
            // No cancellation token is passed, so the install runs until it finishes or throws.
            final = await Servicios.InstalarCliente(lista, destino,
                new Progress<Avance>(a => Barra(1, a)), CancellationToken.None);
        }
        catch (Exception e) { final = new Avance(0, "Error: " + e.Message + ". Pulsa JUGAR para reintentar"); }
        // The flag is cleared before the result is checked so JUGAR is enabled again for a retry
        // when the install fails.
        instalando = false;
        Barra(1, final);
        // An incomplete result leaves the marker and InstalacionPendiente in place; that is what
        // lets the next JUGAR resume.
        if (final.Fraccion < 1) { ActualizarJugar(); return; }

        // On success the marker and pending entry are cleared, the destination becomes the client
        // folder, and Preparar then verifies it and sets the server address.
        File.Delete(Path.Combine(destino, Servicios.MarcaInstalando));
        ajustes.InstalacionPendiente = "";
        ajustes.CarpetaCliente = destino;
        ajustes.Guardar();
        await Preparar();
    }

    private void AbrirAjustes(object sender, RoutedEventArgs e)
    {
        // los menús abren centrado en la ventana de forma predeterminada
        var boton = (Button)sender;
        // Repair is offered only when a client was found, a client list URL is configured, and no
        // check or install is running.
        MenuReparar.IsEnabled = carpeta != null && !string.IsNullOrEmpty(config.ClienteUrl)
                                && !instalando && !comprobando;
        // The menu is anchored below the button instead of taking its default position.
        boton.ContextMenu.PlacementTarget = boton;
        boton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        boton.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Processes are matched by the executable's name without its extension and by a path prefix of
    /// the folder. A process whose module cannot be read counts as running, so the repair is
    /// refused.
    /// </summary>
    private bool JuegoAbierto(string enCarpeta)
    {
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(config.Ejecutable)))
        {
            try { if (p.MainModule!.FileName.StartsWith(enCarpeta, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { return true; }   // sin permiso para mirar: mejor no reparar
        }
        return false;
    }

    private async void Reparar(object sender, RoutedEventArgs e)
    {
        if (carpeta == null || instalando || comprobando) return;
        if (JuegoAbierto(carpeta))
        {
            MessageBox.Show(this, "Cierra el juego antes de repararlo.", "Prodigy Custom Server",
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this,
                "Se comprobarán todos los archivos del juego y se volverán a bajar los que falten o estén dañados.\n\nEn un disco duro puede tardar 10-20 minutos. Si cierras el launcher, al volver a abrirlo y pulsar JUGAR seguirá donde iba.\n\n¿Reparar ahora?",
                "Prodigy Custom Server", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        string destino = carpeta;
        Barra(1, new Avance(0, "Preparando la reparación..."));
        ListaCliente? lista = await Servicios.LeerListaCliente(config.ClienteUrl);
        if (lista == null || lista.Archivos.Count == 0)
        {
            MessageBox.Show(this, "No se pudo descargar la lista del juego. Comprueba tu conexión e inténtalo de nuevo.",
                            "Prodigy Custom Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Preparar runs again to replace the "Preparando" text on bar 1 with the real client
            // state.
            await Preparar();
            return;
        }
        // The marker is written before verification starts, so an interrupted repair shows up as a
        // pending install.
        try { File.WriteAllText(Path.Combine(destino, Servicios.MarcaInstalando), "reparación de Prodigy sin terminar"); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se puede reparar ahí:\n" + ex.Message,
                            "Prodigy Custom Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            await Preparar();
            return;
        }
        ajustes.InstalacionPendiente = destino;
        ajustes.Guardar();
        instalando = true;
        ActualizarJugar();
        Barra(2, new Avance(0, "Reparando el juego: no hace falta que hagas nada"));

        int estado;
        try
        {
            // This overload takes the client list and returns a number that is read below:
            // negative stops the repair, zero means nothing to fetch, and anything else leads to a
            // reinstall.
            estado = await Servicios.ComprobarCliente(lista, destino, new Progress<Avance>(a => Barra(1, a)), CancellationToken.None);
        }
        catch (Exception ex) { estado = -1; Barra(1, new Avance(0, "Error al comprobar: " + ex.Message)); }
        instalando = false;
        // On failure the marker and InstalacionPendiente stay, so JUGAR later resumes through
        // Instalar.
        if (estado < 0) { ActualizarJugar(); return; }

        if (estado == 0)
        {
            File.Delete(Path.Combine(destino, Servicios.MarcaInstalando));
            ajustes.InstalacionPendiente = "";
            ajustes.Guardar();
            await Preparar();
            // This runs after Preparar because Preparar rewrites bar 2; the order keeps the
            // success message visible.
            Barra(2, new Avance(1, "Juego comprobado: todo correcto"));
            return;
        }
        // Instalar reuses the same folder, writes the marker and InstalacionPendiente again,
        // checks the free space and downloads what is needed.
        await Instalar(destino);
    }

    private void Arrastrar(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the mouse button is down, hence the check on the button state.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Minimizar(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Cerrar(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// This is a progress report for one bar. Barra clamps Fraccion to the range 0–1, and callers treat
/// 1 or more as complete. Texto fills the left label and Derecha, empty by default, fills the right
/// one.
/// </summary>
public struct Avance
{
    public double Fraccion;
    public string Texto;
    public string Derecha;
    public Avance(double fraccion, string texto, string derecha = "")
    {
        Fraccion = fraccion; Texto = texto; Derecha = derecha;
    }
}
