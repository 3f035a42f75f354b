// Stand-in for the game's download server (the origin), which can't be had here. It publishes the
// files of one folder on http://127.0.0.1:PUERTO/ the way the launcher reads them:
//   Origen.exe CARPETA PUERTO [--cdc MEDIO] [--lanzador ARCHIVO] [--cdn URL]
// GET /version.json is made from the folder at each request; GET /archivos/{sha256} gives the
// file, the launcher or the raw-Deflate chunk with that hash, with Range (206, 416) and 404.
// Chunks are cut with the launcher's own src/Cdc.cs, so both sides cut the same.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using AlvoBex;

static class Origen
{
    sealed class Publicado { public long Bytes, Ticks; public string Sha; public List<object[]> Trozos; }

    static string carpeta, lanzador, cdn;
    static Cdc cdc;
    static readonly Dictionary<string, Publicado> vistos = new Dictionary<string, Publicado>();
    // sha256 → la ruta de un archivo entero o los bytes comprimidos de un trozo
    static readonly Dictionary<string, object> porSha = new Dictionary<string, object>();

    static void Main(string[] args)
    {
        carpeta = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
        for (int i = 2; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--cdc") cdc = new Cdc(int.Parse(args[i + 1]));
            else if (args[i] == "--lanzador") lanzador = Path.GetFullPath(args[i + 1]);
            else if (args[i] == "--cdn") cdn = args[i + 1];
        }
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        l.Start();
        Console.WriteLine("origen en http://127.0.0.1:" + args[1] + "/ con " + carpeta);
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Atender(c));
        }
    }

    static void Atender(HttpListenerContext c)
    {
        try
        {
            string ruta = c.Request.Url.AbsolutePath;
            if (ruta == "/version.json")
            {
                byte[] b = System.Text.Encoding.UTF8.GetBytes(Manifiesto());
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
            }
            else if (ruta.StartsWith("/archivos/"))
            {
                object o;
                lock (porSha) porSha.TryGetValue(ruta.Substring(10).ToLowerInvariant(), out o);
                if (o == null) c.Response.StatusCode = 404;
                else using (Stream s = o is string ? (Stream)File.OpenRead((string)o) : new MemoryStream((byte[])o))
                    Enviar(c, s);
            }
            else c.Response.StatusCode = 404;
        }
        catch (Exception e) { Console.WriteLine(e.Message); try { c.Response.StatusCode = 500; } catch { } }
        try { c.Response.Close(); } catch { }
    }

    // Todo el flujo, o la parte que pida Range: bytes=a-b o bytes=a-
    static void Enviar(HttpListenerContext c, Stream s)
    {
        long largo = s.Length, desde = 0, hasta = largo - 1;
        string rango = c.Request.Headers["Range"];
        if (rango != null && rango.StartsWith("bytes="))
        {
            // Only the forms bytes=a-b and bytes=a- are read. HTTP also allows a suffix range such
            // as bytes=-500 and lists of ranges such as bytes=0-1,5-6, but here either one makes
            // long.Parse throw, and Atender answers that with a 500.
            string[] ab = rango.Substring(6).Split('-');
            desde = long.Parse(ab[0]);
            if (ab[1].Length > 0) hasta = Math.Min(hasta, long.Parse(ab[1]));
            if (desde >= largo || desde > hasta)
            {
                c.Response.StatusCode = 416;
                c.Response.AddHeader("Content-Range", "bytes */" + largo);
                return;
            }
            c.Response.StatusCode = 206;
            c.Response.AddHeader("Content-Range", "bytes " + desde + "-" + hasta + "/" + largo);
        }
        c.Response.ContentLength64 = hasta - desde + 1;
        s.Position = desde;
        byte[] b = new byte[1 << 16];
        for (long resta = hasta - desde + 1; resta > 0; )
        {
            int n = s.Read(b, 0, (int)Math.Min(b.Length, resta));
            if (n <= 0) break;
            c.Response.OutputStream.Write(b, 0, n);
            resta -= n;
        }
    }

    static string Manifiesto()
    {
        lock (vistos)
        {
            List<object> archivos = new List<object>();
            long ultimo = 0;
            foreach (string f in Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories))
            {
                string ruta = f.Substring(carpeta.Length + 1).Replace('\\', '/');
                Publicado p = Publicar(f, ruta.StartsWith("gartevex_Data/"));
                ultimo = Math.Max(ultimo, p.Ticks);
                Dictionary<string, object> d = new Dictionary<string, object> { { "ruta", ruta }, { "bytes", p.Bytes }, { "sha256", p.Sha } };
                if (p.Trozos != null) { d["cdc"] = cdc.Perfil; d["trozos"] = p.Trozos; }
                archivos.Add(d);
            }
            Dictionary<string, object> m = new Dictionary<string, object> { { "version", ultimo.ToString() }, { "archivos", archivos } };
            if (cdn != null) m["cdn2"] = cdn;
            if (lanzador != null)
            {
                Publicado p = Publicar(lanzador, false);
                m["lanzador"] = new Dictionary<string, object> { { "sha256", p.Sha }, { "bytes", p.Bytes }, { "version", p.Ticks.ToString() } };
            }
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(m);
        }
    }

    // Los hashes se guardan por tamaño y fecha; los trozos, comprimidos en memoria
    static Publicado Publicar(string f, bool trocear)
    {
        FileInfo fi = new FileInfo(f);
        Publicado p;
        if (vistos.TryGetValue(f, out p) && p.Bytes == fi.Length && p.Ticks == fi.LastWriteTimeUtc.Ticks) return p;
        p = new Publicado { Bytes = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
        using (FileStream fs = File.OpenRead(f))
        using (SHA256 sha = SHA256.Create())
            p.Sha = Cdc.Hex(sha.ComputeHash(fs));
        lock (porSha) porSha[p.Sha] = f;
        if (cdc != null && trocear && fi.Length > 4L * cdc.Medio)
        {
            Dictionary<string, int> comp = new Dictionary<string, int>();
            List<TrozoCdc> ts;
            using (FileStream fs = File.OpenRead(f))
                ts = cdc.Trocear(fs, null, (buf, len, h) =>
                {
                    MemoryStream ms = new MemoryStream();
                    using (DeflateStream z = new DeflateStream(ms, CompressionLevel.Optimal, true)) z.Write(buf, 0, len);
                    lock (porSha) { porSha[h] = ms.ToArray(); comp[h] = (int)ms.Length; }
                });
            p.Trozos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ts, t => new object[] { t.Sha, t.Len, comp[t.Sha] }));
        }
        vistos[f] = p;
        return p;
    }
}
