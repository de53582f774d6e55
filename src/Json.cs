/*
 * Reads and writes the data-contract types as JSON. Leer returns null when a file is missing or
 * cannot be read or parsed, Desde parses raw bytes, and Escribir saves UTF-8 text without a
 * byte-order mark.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ProdigyLauncher;

internal static class Json
{
    public static T? Leer<T>(string ruta) where T : class
    {
        try { return File.Exists(ruta) ? Desde<T>(File.ReadAllBytes(ruta)) : null; }
        catch { return null; }
    }

    public static T Desde<T>(byte[] datos) where T : class
    {
        using var s = new MemoryStream(datos);
        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s)!;
    }

    public static void Escribir<T>(string ruta, T valor)
    {
        using var s = new MemoryStream();
        new DataContractJsonSerializer(typeof(T)).WriteObject(s, valor);
        File.WriteAllText(ruta, Encoding.UTF8.GetString(s.ToArray()), new UTF8Encoding(false));
    }
}
