/*
 * Data-contract types whose DataMember names map fields to JSON keys. Configuracion holds launcher
 * settings read from launcher.json beside the executable. Ajustes holds per-user state saved under
 * the application-data folder. The remaining types describe news, the update manifest and the
 * client file list that MainWindow gets through Servicios. Each Cargar falls back to a new default
 * instance when its file is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace ProdigyLauncher;

[DataContract]
public class Configuracion
{
    [DataMember(Name = "servidor")] public string Servidor = "127.0.0.1";
    [DataMember(Name = "puertoEstado")] public int PuertoEstado = 1119;
    [DataMember(Name = "noticiasUrl")] public string NoticiasUrl = "";
    [DataMember(Name = "manifiestoUrl")] public string ManifiestoUrl = "";
    [DataMember(Name = "descargaCliente")] public string DescargaCliente = "";
    [DataMember(Name = "clienteUrl")] public string ClienteUrl = "";
    [DataMember(Name = "ejecutable")] public string Ejecutable = "Wow-64_Prodigy.exe";
    [DataMember(Name = "web")] public string Web = "";
    [DataMember(Name = "cerrarAlJugar")] public bool CerrarAlJugar;

    /// <summary>
    /// The field initializers above only take effect through this fallback.
    /// DataContractJsonSerializer does not run them when it deserializes, so keys missing from an
    /// existing file leave strings null and numbers zero.
    /// </summary>
    public static Configuracion Cargar() =>
        Json.Leer<Configuracion>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json"))
        ?? new Configuracion();
}

[DataContract]
public class Ajustes
{
    [DataMember(Name = "carpetaCliente")] public string CarpetaCliente = "";
    // carpeta donde estaba instalándose el cliente, si el launcher se cerró antes de terminar
    [DataMember(Name = "instalacionPendiente")] public string InstalacionPendiente = "";

    /// <summary>
    /// This is a per-user path, so the saved client folder and pending install belong to the
    /// Windows account, not to the launcher folder.
    /// </summary>
    private static string Ruta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ProdigyLauncher", "ajustes.json");

    public static Ajustes Cargar() => Json.Leer<Ajustes>(Ruta) ?? new Ajustes();

    public void Guardar()
    {
        // The directory is created first because writing the file fails when it does not exist
        // yet, as on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
        Json.Escribir(Ruta, this);
    }
}

[DataContract]
public class Noticia
{
    [DataMember(Name = "titulo")] public string Titulo = "";
    [DataMember(Name = "fecha")] public string Fecha = "";
    [DataMember(Name = "texto")] public string Texto = "";
    [DataMember(Name = "url")] public string Url = "";

    /// <summary>
    /// These read-only properties mirror the fields because WPF data binding resolves properties,
    /// not fields.
    /// </summary>
    public string TituloV => Titulo;
    public string FechaV => Fecha;
    public string TextoV => Texto;
}

[DataContract]
public class ListaNoticias
{
    [DataMember(Name = "noticias")] public List<Noticia> Noticias = new();
}

[DataContract]
public class ArchivoManifiesto
{
    [DataMember(Name = "ruta")] public string Ruta = "";
    [DataMember(Name = "url")] public string Url = "";
    [DataMember(Name = "tamano")] public long Tamano;
    [DataMember(Name = "sha256")] public string Sha256 = "";
}

[DataContract]
public class Manifiesto
{
    [DataMember(Name = "archivos")] public List<ArchivoManifiesto> Archivos = new();
}

// tamaño y MD5 de los archivos del cliente: permiten saber si falta o está dañado uno
[DataContract]
public class ArchivoCliente
{
    [DataMember(Name = "ruta")] public string Ruta = "";
    [DataMember(Name = "tamano")] public long Tamano;
    [DataMember(Name = "md5")] public string Md5 = "";
}

[DataContract]
public class ListaCliente
{
    [DataMember(Name = "version")] public string Version = "";
    [DataMember(Name = "base")] public string Base = "";
    [DataMember(Name = "archivos")] public List<ArchivoCliente> Archivos = new();
}
