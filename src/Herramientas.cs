using System;
using System.IO;
using System.IO.Compression;

namespace AlvoBex
{
    internal static class Herramientas
    {
        /// <summary>
        /// Inflates the first n bytes of a raw-Deflate chunk into exactly len bytes. Anything
        /// shorter or longer throws InvalidDataException.
        /// </summary>
        public static byte[] Descomprimir(byte[] datos, int n, int len)
        {
            byte[] res = new byte[len];
            using (DeflateStream d = new DeflateStream(new MemoryStream(datos, 0, n), CompressionMode.Decompress))
            {
                int hecho = 0, l;
                while (hecho < len && (l = d.Read(res, hecho, len - hecho)) > 0) hecho += l;
                if (hecho != len || d.Read(new byte[1], 0, 1) > 0) throw new InvalidDataException("el trozo no mide " + len + " bytes");
            }
            return res;
        }
    }

    internal static class Ubicacion
    {
        /// "" si la carpeta sirve; si no, la clave de Textos que dice por qué.
        public static string Motivo(string carpeta)
        {
            try
            {
                string prueba = Path.Combine(carpeta, "alvobex_prueba.tmp");
                File.WriteAllText(prueba, "");
                File.Delete(prueba);
                return "";
            }
            catch { return "ins_noescribe"; }
        }
    }
}
