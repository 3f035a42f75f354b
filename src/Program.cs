/*
 * Keeps a game install folder in step with a remote version.json manifest, then starts the game
 * executable. Main opens a window and runs Lanzador.Ejecutar on a background thread, and the core
 * reaches the window only through the Ui interface. Ejecutar loads alvobex.json, reads the
 * manifest, may replace the launcher, then hashes every listed file and collects the pending and
 * obsolete ones. Pending files are fetched in one of three ways: small ones whole on a few
 * threads, large ones as 32 MiB Range sections, and ones with a chunk list rebuilt from the
 * installed copy plus downloaded chunks. Each download ends as a verified .listo file that is
 * swapped in only after all downloads succeed. All download threads share a request slot limit
 * that shrinks on busy answers from the origin, a CDN on/off switch with growing back-off, and
 * progress counters that failed attempts take back through Descontar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AlvoBex
{
    // ---------------------------------------------------------------
    // Núcleo. No sabe de ventanas: informa a la interfaz y esta pregunta.
    // ---------------------------------------------------------------
    internal sealed class Lanzador
    {
        /// <summary>
        /// Manifest entries with this exact name are dropped in Analizar, so the launcher file
        /// itself is changed only through AutoActualizar.
        /// </summary>
        private const string NombreLanzador = "AlvoBex.exe";

        /// <summary>
        /// Install folder; every relative manifest path is resolved under it by Ruta, and the state
        /// and log files sit in it.
        /// </summary>
        private readonly string raiz;
        private readonly Opciones op;
        private readonly Ui ui;
        private readonly string rutaEstado;
        private readonly string rutaLog;
        /// <summary>
        /// Denominator of the progress bar: whole-file sizes, or compressed sizes for chunked
        /// files, minus what planning finds reusable; it is reset by AutoActualizar and Sincronizar
        /// and changed concurrently through Interlocked.
        /// </summary>
        private long totalAProcesar;
        /// <summary>
        /// Bytes counted as done, added by Avanza and taken back by Descontar; it includes bytes
        /// reused from disk as well as network bytes.
        /// </summary>
        private long hecho;
        /// <summary>
        /// Set only in check-only mode when the launcher's hash differs, so that Sincronizar
        /// reports 10 even when every game file is current.
        /// </summary>
        private bool LanzadorNuevoPendiente;

        // --- cola de descargas compartida ---
        private const int TopeCola = 8;
        /// <summary>
        /// After this many consecutive connection-refused errors EsCola stops treating refusals as
        /// a busy server; any good response resets the count in RespuestaBuena.
        /// </summary>
        private const int MaxRechazosSeguidos = 40;
        private readonly object cerrojoLog = new object();
        private readonly object cerrojoCola = new object();
        /// <summary>
        /// enUso is the number of origin slots held; permitidas is the current cap, starting at
        /// TopeCola, cut by EsperarCola down to 1 and raised again by RespuestaBuena.
        /// </summary>
        private int enUso, permitidas = TopeCola;
        private int rechazosSeguidos;
        /// <summary>
        /// The negative starts make the first checks against the stopwatch see the last rejection
        /// and last byte as long past, so EsperarCola may cut the cap at once and shows the waiting
        /// text when no data has arrived yet.
        /// </summary>
        private long ultimaSubidaMs, ultimoRechazoMs = -100000, ultimoByteMs = -100000;
        private readonly Random azar = new Random();

        // Un archivo grande se baja en tramos con Range, varios a la vez
        private const long UmbralGrande = 64L << 20;
        /// <summary>
        /// Section size for Range downloads; it is written into the .trozos header, so saved
        /// section progress only matches while this value and the file size match.
        /// </summary>
        private const int Trozo = 32 << 20;
        /// <summary>
        /// Parallel threads for sections or chunks: this many against the origin, ConexionesCdn
        /// while the CDN is in use (see Conexiones).
        /// </summary>
        private const int ConexionesVps = 8;
        private const int ConexionesCdn = 32;

        // --- CDN y origen ---
        private string baseArchivos;
        /// <summary>
        /// Volatile so CdnEnUso and FalloArchivo can read it from any download thread without
        /// taking cerrojoCdn on the fast path.
        /// </summary>
        private volatile bool cdnFallida;
        private int fallosCdn;
        /// <summary>
        /// UTC ticks after which CdnEnUso tries the CDN again; written and read with Interlocked
        /// because it is a 64-bit field shared across threads.
        /// </summary>
        private long cdnVuelveEn;
        /// <summary>
        /// Back-off in seconds for the next CDN switch-off: it doubles on each trip up to
        /// EsperaCdnMax and returns to EsperaCdnMin after a CDN success.
        /// </summary>
        private int esperaCdn = EsperaCdnMin;
        private readonly object cerrojoCdn = new object();
        private const int EsperaCdnMin = 60;
        private const int EsperaCdnCertificado = 300;
        private const int EsperaCdnMax = 1800;

        // --- estado local ---
        private List<string> instalados = new List<string>();
        /// <summary>
        /// Per-file hash cache keyed by relative path, case-insensitive; each value is {length,
        /// last-write UTC ticks, lowercase SHA-256 hex}, the same shape CargarEstado reads and
        /// GuardarEstado writes.
        /// </summary>
        private Dictionary<string, object[]> cache = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only written back when GuardarEstado is called without a manifest, so a failed or
        /// check-only run keeps the previous version.
        /// </summary>
        private string versionLocal = "";

        // --- descarga ---
        private const long MargenEspacio = 64L << 20;
        /// <summary>
        /// Worker threads for the small-file list; each takes the next file from a shared index.
        /// </summary>
        private const int ArchivosEnParalelo = 6;
        private const int BufferRed = 256 * 1024;

        // Ventana deslizante de la velocidad
        readonly object cerrojoMedida = new object();
        /// <summary>
        /// Parallel queues of sample times and cumulative network bytes; they are always enqueued
        /// and dequeued together so their heads describe the same moment.
        /// </summary>
        readonly Queue<long> muestraT = new Queue<long>(), muestraB = new Queue<long>();
        readonly Stopwatch reloj = Stopwatch.StartNew();
        /// <summary>
        /// Only real network bytes, unlike hecho, so the speed shown ignores data reused from disk.
        /// </summary>
        long descargado;
        long ultimoInforme;
        /// <summary>
        /// Passed to Textos.Progreso; true when any pending file is chunked, since totals are then
        /// in compressed bytes.
        /// </summary>
        volatile bool modoTrozos;
        /// <summary>
        /// Once set by a failed section download, BajarVerificado fetches every later file in one
        /// sequential request for the rest of the run.
        /// </summary>
        volatile bool SinRango;

        // Espacio liberado durante la descarga; se suma al libre fingido
        long liberadoSim;
        /// <summary>
        /// Time of the last GuardarBits write; unforced saves are skipped within 2 s of it.
        /// </summary>
        long ultimoGuardado;

        // Lo que el plan previo ya restó del total, por archivo
        private readonly Dictionary<string, long> restadoAntes = new Dictionary<string, long>();

        /// <summary>
        /// One held origin slot. Dispose can be reached from both a catch block and a finally
        /// block; Interlocked.Exchange flips libre from 0 to 1 only on the first call, so the slot
        /// count drops once and waiters in Plaza are woken.
        /// </summary>
        private sealed class PlazaCola : IDisposable
        {
            readonly Lanzador l;
            int libre;
            public PlazaCola(Lanzador l) { this.l = l; }
            public void Dispose()
            {
                if (Interlocked.Exchange(ref libre, 1) == 0)
                    lock (l.cerrojoCola) { l.enUso--; Monitor.PulseAll(l.cerrojoCola); }
            }
        }

        /// <summary>
        /// Raised when a Range request gets any status other than 206; BajarTrozo lets it through
        /// without retrying and BajarTrozos turns it into the SinRango flag.
        /// </summary>
        private sealed class SinRangoException : Exception
        {
            public SinRangoException() : base("el servidor no admite Range") { }
        }

        /// <summary>
        /// A run of bytes copied from the installed file at Src to the .part at Dst; Idx0..Idx1 are
        /// the manifest chunk indices it fills, marked written only after a flush.
        /// </summary>
        private struct Copia
        {
            public long Src;
            public long Dst;
            public int Len;
            public int Idx0;
            public int Idx1;
        }

        /// <summary>
        /// The core keeps references to its options and to the Ui it reports to; a log over 200000
        /// bytes is deleted at start-up, and any failure there is ignored.
        /// </summary>
        public Lanzador(string raiz, Opciones op, Ui ui)
        {
            this.raiz = raiz;
            this.op = op;
            this.ui = ui;
            rutaEstado = Path.Combine(raiz, "alvobex.json");
            rutaLog = Path.Combine(raiz, "alvobex.log");
            try { if (File.Exists(rutaLog) && new FileInfo(rutaLog).Length > 200000) File.Delete(rutaLog); }
            catch { }
        }

        /// <summary>
        /// Download threads log at the same time, so appends are serialised; write errors are
        /// swallowed so logging can never stop a download.
        /// </summary>
        private void Log(string s)
        {
            lock (cerrojoLog)
            {
                try { File.AppendAllText(rutaLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + "\r\n"); }
                catch { }
            }
        }

        /// <summary>
        /// Exit codes: 0 when the game or a new launcher was started, or the user chose not to
        /// close the game. 2 when a check-only run has no manifest or fails. 3 when gartevex.exe is
        /// missing. 10 when a check-only run finds pending files, obsolete files or a different
        /// launcher.
        /// </summary>
        public int Ejecutar()
        {
            // State is loaded before the manifest so the hash cache and previous installed list
            // are ready for Sincronizar.
            Log("inicio · origen " + op.Origen + (op.SoloComprobar ? " · solo comprobar" : ""));
            CargarEstado();

            // Sin red no hay manifiesto y se arranca lo que haya en disco
            Manifiesto m = null;
            try
            {
                ui.Estado(Textos.Get("buscando"));
                m = LeerManifiesto();
                // An http CDN value or a missing one leaves baseArchivos null, so every file is
                // then fetched from the origin.
                if (m != null && m.Cdn.StartsWith("https://", StringComparison.Ordinal))
                    baseArchivos = m.Cdn.TrimEnd('/');
            }
            catch (Exception e) { Log("manifiesto: " + e.Message); }

            if (m == null)
            {
                if (op.SoloComprobar) return 2;
                ui.Estado(Textos.Get("sinred"));
                ui.Pausa(1500);
                return Arrancar();
            }

            try
            {
                // YaReemplazado marks a process that was itself started to replace the old
                // launcher, so it skips the hash check; when AutoActualizar starts a new launcher,
                // this process returns 0 and does not sync.
                if (!op.YaReemplazado && AutoActualizar(m)) return 0;
                return Sincronizar(m);
            }
            catch (Exception e)
            {
                Log("fallo: " + e);
                if (op.SoloComprobar) return 2;
                ui.Estado(Textos.Get("errordesc"));
                ui.Pausa(1500);
                // Lo que ya esté bien se puede jugar
                return Arrancar();
            }
        }

        // ---------------- manifiesto ----------------

        private Manifiesto LeerManifiesto()
        {
            Exception ultimo = null;
            // Two attempts for ordinary errors, sleeping 600 then 1200 ms; busy answers (503/429)
            // wait in EsperarCola and do not use up an attempt, except in check-only mode, and
            // refused connections are not treated as busy here.
            for (int intento = 0; intento < 2; intento++)
            {
                try
                {
                    // The ticks query value changes on every request, so no cache along the way
                    // can return an older manifest.
                    using (HttpWebResponse r = (HttpWebResponse)Peticion(op.Origen + "/version.json?t=" + DateTime.UtcNow.Ticks, 8000).GetResponse())
                    using (StreamReader sr = new StreamReader(r.GetResponseStream(), System.Text.Encoding.UTF8))
                        return Analizar(sr.ReadToEnd());
                }
                catch (Exception e)
                {
                    int espera;
                    // Servidor ocupado: espera y se pide otra vez
                    if (!op.SoloComprobar && EsCola(e, out espera, false))
                    {
                        EsperarCola(espera, null);
                        intento--;
                        continue;
                    }
                    ultimo = e;
                    Thread.Sleep(600 * (intento + 1));
                }
            }
            // Reached only after both attempts failed with ordinary errors; Ejecutar catches it
            // and starts whatever is on disk.
            throw ultimo;
        }

        /// <summary>
        /// The same timeout applies to connecting and to each read or write, and local caching is
        /// turned off for every request.
        /// </summary>
        private static HttpWebRequest Peticion(string url, int ms)
        {
            HttpWebRequest h = (HttpWebRequest)WebRequest.Create(url);
            h.Timeout = ms;
            h.ReadWriteTimeout = ms;
            h.UserAgent = "AlvoBex/1.2";
            h.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return h;
        }

        // Se lee con diccionarios, igual que el estado
        private static Manifiesto Analizar(string json)
        {
            // RecursionLimit bounds nesting depth; anything but a top-level JSON object is
            // rejected.
            Dictionary<string, object> raiz = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 20 }.DeserializeObject(json) as Dictionary<string, object>;
            if (raiz == null) throw new InvalidDataException("version.json no es un objeto");
            Manifiesto m = new Manifiesto { Version = Cad(raiz, "version"), Cdn = Cad(raiz, "cdn2") };
            Dictionary<string, object> l = Obj(raiz, "lanzador");
            if (l != null)
            {
                // Hashes are lowercased so they compare directly with the lowercase output of Hex.
                m.LanzadorSha = Cad(l, "sha256").ToLowerInvariant();
                m.LanzadorVersion = Cad(l, "version");
                m.LanzadorBytes = Num(l, "bytes");
            }
            object arch;
            raiz.TryGetValue("archivos", out arch);
            System.Collections.IEnumerable lista = arch as System.Collections.IEnumerable;
            if (lista == null) throw new InvalidDataException("version.json sin archivos");
            foreach (object o in lista)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                // Backslashes become forward slashes before validation, so a path like a\..\b is
                // caught by RutaValida as a/../b.
                string ruta = Cad(d, "ruta").Replace('\\', '/').Trim();
                // Invalid paths and the launcher's own name are skipped silently rather than
                // failing the whole manifest.
                if (!RutaValida(ruta) || string.Equals(ruta, NombreLanzador, StringComparison.OrdinalIgnoreCase)) continue;
                Entrada e = new Entrada { Ruta = ruta, Bytes = Num(d, "bytes"), Sha = Cad(d, "sha256").ToLowerInvariant() };
                // Trozos que no cuadran con el archivo se descartan y el
                // archivo sigue por su vía entera
                object troz;
                // A chunk list is considered only when Cdc.DePerfil accepts the cdc profile. Each
                // item must be an array of at least three values: hash, length, compressed size.
                // Any malformed item, or a length sum that differs from the file size, drops the
                // list; for example lengths 10, 20 and 30 fit a 60-byte file, but not a 59-byte
                // one.
                if (d.TryGetValue("trozos", out troz) && troz is System.Collections.IEnumerable && Cdc.DePerfil(Cad(d, "cdc")) != null)
                {
                    List<TrozoMan> ts = new List<TrozoMan>();
                    long suma = 0;
                    bool fiable = true;
                    foreach (object tr in (System.Collections.IEnumerable)troz)
                    {
                        System.Collections.IEnumerable ee = tr as System.Collections.IEnumerable;
                        object[] a = ee == null ? null : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(ee));
                        if (a == null || a.Length < 3) { fiable = false; break; }
                        TrozoMan t = new TrozoMan { Sha = Convert.ToString(a[0]).ToLowerInvariant(), Len = Convert.ToInt32(a[1]), Comp = Convert.ToInt32(a[2]) };
                        // A chunk is accepted only with a 64-character hash and a positive length;
                        // the compressed size is not checked here.
                        if (t.Sha.Length != 64 || t.Len <= 0) { fiable = false; break; }
                        ts.Add(t); suma += t.Len;
                    }
                    if (fiable && ts.Count > 0 && suma == e.Bytes) { e.Cdc = Cad(d, "cdc"); e.Trozos = ts; }
                }
                m.Archivos.Add(e);
            }
            // An empty list is an error, so Ejecutar falls back to starting what is installed.
            if (m.Archivos.Count == 0) throw new InvalidDataException("lista de archivos vacía");
            return m;
        }

        // Nada de rutas absolutas ni ".." en lo que viene del manifiesto
        private static bool RutaValida(string r)
        {
            // Rejects empty paths, a leading slash, any colon (drive letters, stream names) and
            // any empty, "." or ".." segment; for example "a//b" fails on its empty segment and
            // "a/b.dll" passes.
            if (r.Length == 0 || r.StartsWith("/") || r.Contains(":")) return false;
            foreach (string p in r.Split('/')) if (p == ".." || p == "." || p.Length == 0) return false;
            return true;
        }

        /// <summary>
        /// Missing or null keys give an empty string, so later hash comparisons simply fail to
        /// match.
        /// </summary>
        private static string Cad(Dictionary<string, object> d, string k)
        { object o; return d.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : ""; }
        /// <summary>
        /// Missing, null or non-numeric values give 0.
        /// </summary>
        private static long Num(Dictionary<string, object> d, string k)
        { try { object o; return d.TryGetValue(k, out o) && o != null ? Convert.ToInt64(o) : 0; } catch { return 0; } }
        /// <summary>
        /// Returns null when the key is missing or its value is not a JSON object.
        /// </summary>
        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        { object o; return d.TryGetValue(k, out o) ? o as Dictionary<string, object> : null; }

        // ---------------- estado local ----------------

        private void CargarEstado()
        {
            // A missing file leaves empty state; any parse error clears both lists, so every file
            // is hashed again on this run.
            try
            {
                if (!File.Exists(rutaEstado)) return;
                Dictionary<string, object> raiz = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(rutaEstado, System.Text.Encoding.UTF8)) as Dictionary<string, object>;
                if (raiz == null) return;
                versionLocal = Cad(raiz, "version");
                object o;
                if (raiz.TryGetValue("instalados", out o) && o is System.Collections.IEnumerable)
                    foreach (object x in (System.Collections.IEnumerable)o)
                    { string r = Convert.ToString(x); if (RutaValida(r)) instalados.Add(r); }
                if (raiz.TryGetValue("cache", out o) && o is Dictionary<string, object>)
                    foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)o)
                    {
                        Dictionary<string, object> c = p.Value as Dictionary<string, object>;
                        // Num turns the JSON numbers into long, the type HashLocal casts the
                        // cached values to.
                        if (c != null) cache[p.Key] = new object[] { Num(c, "s"), Num(c, "t"), Cad(c, "h") };
                    }
            }
            catch (Exception e) { Log("estado ilegible, se ignora: " + e.Message); instalados.Clear(); cache.Clear(); }
        }

        private void GuardarEstado(Manifiesto m)
        {
            try
            {
                // With a manifest, the version and installed list come from it; with null, the
                // previous version and installed list are kept and only the cache is refreshed.
                Dictionary<string, object> e = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object[]> x in cache) e[x.Key] = new Dictionary<string, object> { { "s", x.Value[0] }, { "t", x.Value[1] }, { "h", x.Value[2] } };
                Dictionary<string, object> d = new Dictionary<string, object> { { "version", m != null ? m.Version : versionLocal }, { "instalados", System.Linq.Enumerable.ToList(m == null ? instalados : System.Linq.Enumerable.Select(m.Archivos, a => a.Ruta)) }, { "cache", e } };
                // The full JSON is written to a .tmp file first and only then moved over the old
                // state file.
                string tmp = rutaEstado + ".tmp";
                JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                File.WriteAllText(tmp, s.Serialize(d), new System.Text.UTF8Encoding(false));
                if (File.Exists(rutaEstado)) File.Delete(rutaEstado);
                File.Move(tmp, rutaEstado);
            }
            catch (Exception e) { Log("no se pudo guardar el estado: " + e.Message); }
        }

        // ---------------- comprobación ----------------

        private static string Hex(byte[] b)
        {
            // Two lowercase hex digits per byte, the form every hash comparison in this class
            // expects.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        private static string Sha(string ruta, Action<long> avance)
        {
            // FileShare.ReadWrite lets a file that another handle still has open be hashed; the
            // callback gets each block's byte count.
            using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] b = new byte[1024 * 1024];
                int n;
                while ((n = fs.Read(b, 0, b.Length)) > 0)
                {
                    sha.TransformBlock(b, 0, n, null, 0);
                    if (avance != null) avance(n);
                }
                sha.TransformFinalBlock(b, 0, 0);
                return Hex(sha.Hash);
            }
        }

        private string ShaConAvance(string ruta, long bytes)
        {
            long visto = 0; int ult = -1;
            // The percent shown changes only when its integer value changes; Math.Max avoids
            // dividing by zero for an empty file. Example: 200 MiB expected, 3 MiB read gives 1.
            return Sha(ruta, n => { visto += n; int p = (int)(visto * 100 / Math.Max(1, bytes)); if (p != ult) { ult = p; ui.Detalle(Textos.Comprobando(p)); } });
        }

        // Un archivo con el tamaño y la fecha de la última comprobación no se
        // vuelve a abrir. "verificar" fuerza la comprobación entera.
        private string HashLocal(string rel, string full, FileInfo fi, Action<long> avance)
        {
            object[] h;
            // The cached hash is reused only when verification is not forced, size and last-write
            // ticks both match and the cached value is 64 characters; the callback still gets the
            // full length so the bar moves as if the file had been read.
            if (!op.Verificar && cache.TryGetValue(rel, out h) && (long)h[0] == fi.Length && (long)h[1] == fi.LastWriteTimeUtc.Ticks && ((string)h[2]).Length == 64)
            {
                if (avance != null) avance(fi.Length);
                return (string)h[2];
            }
            string s = Sha(full, avance);
            // A fresh hash replaces the cache entry together with the size and time it was taken
            // at.
            cache[rel] = new object[] { fi.Length, fi.LastWriteTimeUtc.Ticks, s };
            return s;
        }

        private void Recordar(string rel, string full, string sha)
        {
            // Stores the expected hash without reading the file again, paired with the file's size
            // and time after the move, so the next run's HashLocal trusts it.
            FileInfo fi = new FileInfo(full);
            if (fi.Exists) cache[rel] = new object[] { fi.Length, fi.LastWriteTimeUtc.Ticks, sha };
        }

        private string Ruta(string rel)
        {
            // Manifest paths use '/', converted to the platform separator under the install
            // folder.
            return Path.Combine(raiz, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        // ---------------- autoactualización ----------------

        private bool AutoActualizar(Manifiesto m)
        {
            // No 64-character launcher hash in the manifest means no self-update; a launcher
            // running from a .nuevo file never updates itself, which prevents a relaunch loop.
            if (m.LanzadorSha.Length != 64) return false;
            string propia = Path.GetFullPath(op.RutaPropia);
            if (propia.EndsWith(".nuevo", StringComparison.OrdinalIgnoreCase)) return false;
            string actual = Sha(propia, null);
            if (actual == m.LanzadorSha) return false;
            Log("lanzador distinto (" + actual.Substring(0, 8) + " → " + m.LanzadorSha.Substring(0, 8) + ")");
            // Check-only runs only record the difference; Sincronizar turns it into exit code 10.
            if (op.SoloComprobar) { LanzadorNuevoPendiente = true; return false; }

            ui.Estado(Textos.Get("lanzador"));
            string nuevo = Path.Combine(raiz, NombreLanzador + ".nuevo");
            if (File.Exists(nuevo))
                try { File.Delete(nuevo); } catch { }
            // Downloaded as AlvoBex.exe.nuevo through a .part file with full size and hash checks,
            // like any other file.
            string parte = nuevo + ".part";
            // Progress for this download runs from zero over the launcher's size, kept at least 1.
            totalAProcesar = Math.Max(1L, m.LanzadorBytes);
            hecho = 0;
            if (!BajarVerificado(m.LanzadorSha, m.LanzadorBytes, parte, nuevo))
            {
                Log("no se pudo bajar el lanzador nuevo");
                return false;
            }
            // The new process gets --reemplazar and this process's id, plus the original arguments
            // without the replacement ones, so its Reemplazar waits for this process to exit
            // before copying itself.
            List<string> args = new List<string> { "--reemplazar", Process.GetCurrentProcess().Id.ToString() };
            args.AddRange(op.ArgsOriginalesSinReemplazar);
            Process.Start(new ProcessStartInfo { FileName = nuevo, Arguments = Opciones.Unir(args), WorkingDirectory = raiz, UseShellExecute = false });
            Log("lanzador nuevo relanzado");
            return true;
        }

        // ---------------- sincronización ----------------

        private int Sincronizar(Manifiesto m)
        {
            ui.Estado(Textos.Get("verificando"));
            // leidos counts bytes hashed or skipped; the bar shows it as a fraction of all
            // manifest bytes.
            long totalBytes = System.Linq.Enumerable.Sum(m.Archivos, a => a.Bytes), leidos = 0;
            Action<long> cuenta = n => { leidos += n; if (totalBytes > 0) ui.Progreso((double)Math.Min(leidos, totalBytes) / totalBytes); };

            List<Entrada> pendientes = new List<Entrada>();
            int hechos = 0;
            foreach (Entrada e in m.Archivos)
            {
                hechos++;
                string full = Ruta(e.Ruta);
                FileInfo fi = new FileInfo(full);
                bool vigente = false;
                // Only files of exactly the expected size are hashed; a missing or wrong-sized
                // file goes straight to pending without being read.
                if (fi.Exists && fi.Length == e.Bytes)
                {
                    long antes = leidos;
                    try { vigente = HashLocal(e.Ruta, full, fi, cuenta) == e.Sha; }
                    catch (IOException) { vigente = false; leidos = antes + e.Bytes; }
                }
                if (!vigente) pendientes.Add(e);
                // Con miles de archivos pequeños no se avisa de cada uno
                if (hechos % 25 == 0 || e.Bytes > 50L << 20)
                {
                    ui.Detalle(hechos + " / " + m.Archivos.Count);
                    ui.Progreso(totalBytes > 0 ? (double)Math.Min(leidos, totalBytes) / totalBytes : 0);
                }
            }

            // Obsolete files are paths from the last saved installed list that EsBorrable allows,
            // that no longer appear in the manifest (compared without case) and that still exist.
            List<string> obsoletos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(instalados, r =>
                EsBorrable(r) &&
                !System.Linq.Enumerable.Any(m.Archivos, a => string.Equals(a.Ruta, r, StringComparison.OrdinalIgnoreCase)) &&
                File.Exists(Ruta(r))));
            Log("pendientes " + pendientes.Count + " · obsoletos " + obsoletos.Count);

            if (op.SoloComprobar)
            {
                // Saving with null keeps the hashes computed during this check, while the
                // installed list and version stay as they were.
                GuardarEstado(null);
                return pendientes.Count > 0 || obsoletos.Count > 0 || LanzadorNuevoPendiente ? 10 : 0;
            }

            bool ok = true;
            if (pendientes.Count > 0 || obsoletos.Count > 0)
            {
                // If the user declines to close the game, the state is saved and 0 is returned
                // without starting the game.
                if (!EsperarJuegoCerrado()) { GuardarEstado(null); return 0; }
                ui.Estado(Textos.Get("descargando"));
                // Chunked files count their summed compressed sizes, others their full size;
                // example: a 10 MiB whole file plus a chunked file whose compressed sizes sum to
                // 30 MiB gives 40 MiB.
                totalAProcesar = Math.Max(1L, System.Linq.Enumerable.Sum(pendientes, a => a.Trozos == null ? a.Bytes : System.Linq.Enumerable.Sum(a.Trozos, t => (long)t.Comp)));
                hecho = 0;
                IniciarMedida();
                modoTrozos = System.Linq.Enumerable.Any(pendientes, a => a.Trozos != null);
                // Must run after the total is set, because it subtracts reusable compressed bytes
                // from it.
                PlanificarAntes(pendientes);

                // Chunked files always go to the large list regardless of size, since BajarCdc
                // handles them one at a time.
                List<Entrada> pequenos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(pendientes, a => a.Trozos == null && a.Bytes < UmbralGrande));
                List<Entrada> grandes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(pendientes, a => a.Trozos != null || a.Bytes >= UmbralGrande));

                // Small files go first; any failure skips every large file.
                if (!BajarPequenos(pequenos)) ok = false;
                foreach (Entrada en in grandes)
                {
                    if (!ok) break;
                    string full = Ruta(en.Ruta);
                    // Both routes leave a verified .listo file next to the target and do not touch
                    // the installed file.
                    if (!(en.Trozos != null ? BajarCdc(en) : BajarVerificado(en.Sha, en.Bytes, full + ".part", full + ".listo")))
                    {
                        ok = false;
                        break;
                    }
                }

                // Replacement starts only after every pending download succeeded, and the game is
                // checked again because it may have been started during the download.
                if (ok)
                {
                    ui.Estado(Textos.Get("instalando"));
                    ui.Progreso(1);
                    if (!EsperarJuegoCerrado()) { GuardarEstado(null); return 0; }
                    foreach (Entrada en in pendientes)
                        if (!Sustituir(en)) { ok = false; break; }
                }

                // Obsolete files are removed only after all replacements succeeded; each deletion
                // failure is logged and skipped.
                if (ok)
                    foreach (string rel in obsoletos)
                    {
                        try
                        {
                            File.SetAttributes(Ruta(rel), FileAttributes.Normal);
                            File.Delete(Ruta(rel));
                            cache.Remove(rel);
                            Log("borrado: " + rel);
                            LimpiarCarpetas(rel);
                        }
                        catch (Exception e) { Log("no se pudo borrar " + rel + ": " + e.Message); }
                    }
            }

            // The manifest is saved only on full success, so after a failure the old installed
            // list still drives obsolete detection next run.
            GuardarEstado(ok ? m : null);
            if (!ok)
            {
                ui.Estado(Textos.Get("errordesc"));
                ui.Pausa(1500);
            }
            // The game is started even after a failed update, using whatever is on disk.
            return Arrancar();
        }

        // Solo se retira lo que es del juego: su carpeta de datos y las dll sueltas
        private static bool EsBorrable(string rel)
        {
            // Example: "gartevex_Data/x/y.bin" and "foo.dll" are deletable. "sub/foo.dll" and
            // "readme.txt" are not.
            if (rel.StartsWith("gartevex_Data/", StringComparison.OrdinalIgnoreCase)) return true;
            return rel.IndexOf('/') < 0 && rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        }

        private void LimpiarCarpetas(string rel)
        {
            try
            {
                // Bounds the upward walk of empty-folder removal to folders strictly inside
                // gartevex_Data.
                string tope = Path.Combine(raiz, "gartevex_Data");
                // Walks up from the deleted file's folder, removing each empty folder. It stops at
                // the first non-empty one and never removes gartevex_Data itself, since the length
                // must exceed it.
                for (string dir = Path.GetDirectoryName(Ruta(rel));
                     dir != null && dir.Length > tope.Length && dir.StartsWith(tope, StringComparison.OrdinalIgnoreCase) &&
                     Directory.Exists(dir) && !System.Linq.Enumerable.Any(Directory.EnumerateFileSystemEntries(dir));
                     dir = Path.GetDirectoryName(dir))
                    Directory.Delete(dir);
            }
            catch { }
        }

        private bool Sustituir(Entrada a)
        {
            // Loops until the .listo file is moved into place or the user cancels the retry
            // dialog.
            string full = Ruta(a.Ruta);
            string listo = full + ".listo";
            while (true)
            {
                try
                {
                    if (File.Exists(full))
                    {
                        // The read-only attribute is cleared first so Delete does not fail on it.
                        File.SetAttributes(full, FileAttributes.Normal);
                        File.Delete(full);
                    }
                    File.Move(listo, full);
                    Recordar(a.Ruta, full, a.Sha);
                    // For chunked files the manifest's chunk list becomes the saved local list, so
                    // the next update need not scan the new file.
                    if (a.Trozos != null) GuardarListaDeManifiesto(a);
                    return true;
                }
                catch (Exception e)
                {
                    Log("sustituir " + a.Ruta + ": " + e.Message);
                    Thread.Sleep(500);
                    if (!ui.Reintentar(Textos.Get("alescrib"))) return false;
                }
            }
        }

        private bool JuegoAbierto()
        {
            // Only a gartevex process started from this folder counts. A process with the same
            // name elsewhere is ignored.
            string lugar = Path.GetFullPath(Path.Combine(raiz, "gartevex.exe"));
            foreach (Process p in Process.GetProcessesByName("gartevex"))
            {
                try
                {
                    // The launcher's own process is skipped by id.
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    // A process that throws while its path is read is treated as the game being
                    // open.
                    if (string.Equals(p.MainModule.FileName, lugar, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { return true; }
                finally { p.Dispose(); }
            }
            return false;
        }

        private bool EsperarJuegoCerrado()
        {
            // Asks until the game's process is gone; returns false as soon as the user cancels.
            while (JuegoAbierto())
            {
                Log("gartevex.exe abierto: se pide cerrarlo");
                if (!ui.Reintentar(Textos.Get("cerrar"))) return false;
            }
            return true;
        }

        // ---------------- cola de descargas ----------------

        // 503/429 del servidor, o conexión rehusada mientras no se repita demasiado
        private bool EsCola(Exception e, out int espera, bool incluirRechazo = true)
        {
            // Walks the InnerException chain so a busy status or refusal wrapped in another
            // exception is still found.
            espera = 0;
            for (Exception c = e; c != null; c = c.InnerException)
            {
                WebException w = c as WebException;
                if (w != null)
                {
                    HttpWebResponse rsp = w.Response as HttpWebResponse;
                    if (rsp != null)
                    {
                        int code = (int)rsp.StatusCode;
                        if (code == 503 || code == 429)
                        {
                            int s;
                            // Retry-After is used only in its integer-seconds form, capped at 300;
                            // a date form fails TryParse and leaves 0, which EsperarCola replaces
                            // with its default.
                            if (int.TryParse(rsp.Headers["Retry-After"], out s) && s > 0) espera = Math.Min(s, 300);
                            // The error response is closed on both branches.
                            try { rsp.Close(); } catch { }
                            return true;
                        }
                        try { rsp.Close(); } catch { }
                    }
                }
                System.Net.Sockets.SocketException so = c as System.Net.Sockets.SocketException;
                // A refused connection counts as busy only while consecutive refusals stay at or
                // below MaxRechazosSeguidos.
                if (incluirRechazo && so != null && so.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
                    return Interlocked.Increment(ref rechazosSeguidos) <= MaxRechazosSeguidos;
            }
            return false;
        }

        private PlazaCola Plaza(Func<bool> abortar)
        {
            // Blocks while every permitted slot is taken, waking on PulseAll or every 500 ms to
            // poll abortar; an abort throws IOException. The caller must dispose the returned
            // PlazaCola.
            lock (cerrojoCola)
            {
                while (enUso >= permitidas)
                {
                    if (abortar != null && abortar()) throw new IOException("abortado");
                    Monitor.Wait(cerrojoCola, 500);
                }
                enUso++;
            }
            return new PlazaCola(this);
        }

        private void RespuestaBuena()
        {
            // Any good response clears the refusal streak.
            Interlocked.Exchange(ref rechazosSeguidos, 0);
            // La subida es despacio y solo lejos del último rechazo
            lock (cerrojoCola)
            {
                long ya = reloj.ElapsedMilliseconds;
                // The cap rises by one only when 45 s have passed since the last rejection and 15
                // s since the last rise; example: cut at 100 s, rises happen no earlier than 145
                // s, 160 s, 175 s and so on.
                if (permitidas < TopeCola && ya - ultimoRechazoMs > 45000 && ya - ultimaSubidaMs > 15000)
                { permitidas++; ultimaSubidaMs = ya; Monitor.PulseAll(cerrojoCola); }
            }
        }

        private void EsperarCola(int retryAfter, Func<bool> abortar)
        {
            int s;
            lock (cerrojoCola)
            {
                long ya = reloj.ElapsedMilliseconds;
                // The cap is lowered at most once per 2 s and never below 1, so a burst of busy
                // answers from many threads counts as one.
                if (permitidas > 1 && ya - ultimoRechazoMs > 2000) permitidas--;
                ultimoRechazoMs = ya;
                // Con algo de azar para que los reintentos no caigan a la vez
                s = (retryAfter > 0 ? retryAfter : 20) + azar.Next(-5, 21);
            }
            // Kept between 15 and 40 s. A positive GARTEVEX_COLA_ESPERA_SEG replaces the result.
            s = Math.Max(15, Math.Min(40, s));
            int env; if (int.TryParse(Environment.GetEnvironmentVariable("GARTEVEX_COLA_ESPERA_SEG"), out env) && env > 0) s = env;
            Log("cola de descargas: servidor ocupado, se espera " + s + " s y se reintenta (paralelismo " + permitidas + ")");
            long hasta = reloj.ElapsedMilliseconds + s * 1000L;
            // Waits in 500 ms steps so an abort ends the wait early; an abort returns normally and
            // the caller's next check throws.
            while (reloj.ElapsedMilliseconds < hasta)
            {
                if (abortar != null && abortar()) return;
                // Si no llegan datos se avisa de la espera
                if (reloj.ElapsedMilliseconds - Interlocked.Read(ref ultimoByteMs) > 3000) ui.Detalle(Textos.Get("cola"));
                Thread.Sleep(500);
            }
        }

        private int Conexiones
        {
            // Read when threads are started, so a CDN switch mid-download does not change the
            // thread count already running.
            get { return CdnEnUso() ? ConexionesCdn : ConexionesVps; }
        }

        // Tras un fallo se vuelve a probar sola pasado un tiempo
        private bool CdnEnUso()
        {
            // No CDN configured means origin only; the unlocked checks avoid cerrojoCdn while the
            // CDN is healthy or still in back-off.
            if (baseArchivos == null) return false;
            if (!cdnFallida) return true;
            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref cdnVuelveEn)) return false;
            // The flag is checked again under the lock so only one caller switches the CDN back on
            // and logs it.
            lock (cerrojoCdn)
                if (cdnFallida && DateTime.UtcNow.Ticks >= cdnVuelveEn)
                {
                    cdnFallida = false;
                    // Una prueba merece un intento: si vuelve a fallar se
                    // cuenta de nuevo y la siguiente espera se alarga
                    Interlocked.Exchange(ref fallosCdn, 2);
                    Log("se vuelve a probar la CDN");
                }
            return !cdnFallida;
        }

        private string UrlArchivo(string sha)
        {
            // Files are addressed by their SHA-256 hex under the CDN base or the origin's
            // /archivos path.
            return (CdnEnUso() ? baseArchivos : op.Origen + "/archivos") + "/" + sha;
        }

        /// <summary>
        /// The trailing slash stops a different host whose name starts with the same text from
        /// matching.
        /// </summary>
        private bool DeLaCdn(string url) { return baseArchivos != null && url != null && url.StartsWith(baseArchivos + "/", StringComparison.Ordinal); }

        // Un éxito de la CDN devuelve la espera a su escalón bajo
        private void ExitoArchivo(string url)
        {
            // Un éxito del origen no dice nada de la CDN
            if (!DeLaCdn(url) || cdnFallida) return;
            // Resets the failure count and the back-off after a successful CDN download.
            Interlocked.Exchange(ref fallosCdn, 0);
            if (esperaCdn != EsperaCdnMin) lock (cerrojoCdn) esperaCdn = EsperaCdnMin;
        }

        private void FalloArchivo(Exception e = null, string url = null)
        {
            // Failures are ignored when no CDN is configured or it is already off; a null url, as
            // from BajarVerificado's hash mismatch, still counts.
            if (baseArchivos == null || cdnFallida) return;
            // Solo cuenta lo que ha fallado en la CDN
            if (url != null && !DeLaCdn(url)) return;
            // Un certificado ajeno basta para dejarla; lo demás necesita tres fallos
            WebException w = e as WebException;
            bool porCert = w != null && w.Status == WebExceptionStatus.TrustFailure;
            if (!porCert && Interlocked.Increment(ref fallosCdn) < 3) return;
            lock (cerrojoCdn)
            {
                if (cdnFallida) return;
                // A certificate failure waits at least 300 s. Examples: back-off 60 and a third
                // failure waits 60 and sets the next to 120; a certificate failure at 60 waits 300
                // and sets the next to 600; the cap is 1800.
                int dar = porCert ? Math.Max(esperaCdn, EsperaCdnCertificado) : esperaCdn;
                Interlocked.Exchange(ref cdnVuelveEn, DateTime.UtcNow.AddSeconds(dar).Ticks);
                // La siguiente espera se dobla, con tope
                esperaCdn = Math.Min(EsperaCdnMax, dar * 2);
                cdnFallida = true;
                Log((porCert
                    ? "la CDN contesta con un certificado que no es el suyo (¿bloqueo de la operadora?): se baja del origen"
                    : "la CDN directa falla 3 veces seguidas: se baja del origen")
                    + " y se vuelve a probar la CDN en " + dar + " s");
            }
        }

        // ---------------- progreso ----------------

        private void IniciarMedida()
        {
            lock (cerrojoMedida)
            {
                // Clears the speed window and byte count at the start of a download phase; hecho
                // is reset by the caller.
                descargado = 0; muestraT.Clear(); muestraB.Clear(); ultimoInforme = 0;
            }
        }

        // real es lo que de verdad ha entrado por la red y cuenta para la velocidad
        private void Avanza(long n, bool real = true)
        {
            // real is false for bytes taken from disk (a reused .listo, resumed .part, completed
            // sections), which move the bar but not the speed.
            long h = Interlocked.Add(ref hecho, n);
            if (real)
            {
                Interlocked.Add(ref descargado, n);
                Interlocked.Exchange(ref ultimoByteMs, reloj.ElapsedMilliseconds);
            }
            // Clamped because totals shrink and Descontar can take progress back.
            ui.Progreso(Math.Max(0, Math.Min(1, (double)h / totalAProcesar)));
            Informar(false);
        }

        private void Informar(bool fuerza)
        {
            string texto;
            lock (cerrojoMedida)
            {
                long ya = reloj.ElapsedMilliseconds;
                // Unforced reports run at most every 500 ms.
                if (!fuerza && ya - ultimoInforme < 500) return;
                ultimoInforme = ya;

                long b = Interlocked.Read(ref descargado), t = Interlocked.Read(ref hecho);
                muestraT.Enqueue(ya); muestraB.Enqueue(b);
                // Ventana de unos 8 s
                while (muestraT.Count > 2 && ya - muestraT.Peek() > 8000) { muestraT.Dequeue(); muestraB.Dequeue(); }

                double mb = 0, seg = -1;
                long ancho = ya - muestraT.Peek();
                // Speed is shown only once the window spans 1.5 s; remaining time = (total − done)
                // / speed. Example: 50 MiB in 5 s is 10 MiB/s, and with 300 MiB left that gives 30
                // s.
                if (ancho >= 1500)
                {
                    double bps = (b - muestraB.Peek()) * 1000.0 / ancho;
                    mb = bps / 1048576.0;
                    if (bps > 1) seg = Math.Max(0, totalAProcesar - t) / bps;
                }

                // Totals under 1 MiB show no detail text.
                if (totalAProcesar < 1048576) return;
                texto = Textos.Progreso(t >> 20, totalAProcesar >> 20, mb, seg, modoTrozos);
            }
            ui.Detalle(texto);
        }

        // ---------------- descarga ----------------

        // Pocos hilos para todos los archivos pequeños, no uno por archivo
        private bool BajarPequenos(List<Entrada> lista)
        {
            // Up to six threads take files by an Interlocked index; once a failure is flagged no
            // new file is started, but ones in progress finish before the join returns.
            if (lista.Count == 0) return true;
            int sig = 0;
            bool fallo = false;
            List<Thread> hs = new List<Thread>();
            for (int h = 0; h < Math.Min(ArchivosEnParalelo, lista.Count); h++)
            {
                Thread t = new Thread(delegate ()
                {
                    while (!fallo)
                    {
                        int i = Interlocked.Increment(ref sig) - 1;
                        if (i >= lista.Count) break;
                        Entrada a = lista[i];
                        string full = Ruta(a.Ruta);
                        // Each file is fetched into its .part, verified and left as .listo; a
                        // false result or an exception stops the other threads.
                        try { if (!BajarVerificado(a.Sha, a.Bytes, full + ".part", full + ".listo")) fallo = true; }
                        catch (Exception e) { Log("hilo de descarga " + a.Ruta + ": " + e.Message); fallo = true; }
                    }
                }) { IsBackground = true };
                t.Start();
                hs.Add(t);
            }
            foreach (Thread t in hs) t.Join();
            return !fallo;
        }

        // ---------------- descarga por tramos con Range ----------------

        private static string CabeceraTrozos(long bytes)
        {
            // Binds the saved section record to the file size and the section size.
            return "GARTEVEX-TROZOS 1 " + bytes + " " + Trozo;
        }

        private static bool[] CargarTrozos(string fichero, string parte, long bytes, int n)
        {
            bool[] ok = new bool[n];
            try
            {
                if (File.Exists(fichero))
                {
                    string[] l = File.ReadAllLines(fichero);
                    // The saved record is used only if its header matches, its bitmap length
                    // equals the section count and the .part exists at exactly the final size;
                    // otherwise it is deleted.
                    if (l.Length >= 2 && l[0] == CabeceraTrozos(bytes) && l[1].Length == n && File.Exists(parte) && new FileInfo(parte).Length == bytes)
                    {
                        for (int i = 0; i < n; i++) ok[i] = l[1][i] == '1';
                        return ok;
                    }
                    File.Delete(fichero);
                }
            }
            catch { ok = new bool[n]; }
            // Sin registro vale lo que el parcial ya tenga de seguido desde el principio
            long tam = File.Exists(parte) ? new FileInfo(parte).Length : 0;
            // Without a record, sections fully covered by the existing .part count as done.
            // Example: 100 MiB file, 70 MiB .part: sections ending at 32 and 64 MiB count, the one
            // ending at 96 MiB does not.
            for (int i = 0; i < n; i++) ok[i] = Math.Min(bytes, (i + 1) * (long)Trozo) <= tam;
            return ok;
        }

        private void GuardarTrozos(string fichero, long bytes, bool[] ok)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(ok.Length);
                foreach (bool b in ok) sb.Append(b ? '1' : '0');
                // Two lines: the header and one '0' or '1' per section.
                File.WriteAllText(fichero, CabeceraTrozos(bytes) + "\n" + sb + "\n", new System.Text.UTF8Encoding(false));
            }
            catch (Exception e) { Log("no se pudo guardar los trozos: " + e.Message); }
        }

        private bool BajarTrozos(string sha, long bytes, string parte, string nombre, out long contado)
        {
            contado = 0;
            // Section count rounds up; a 100 MiB file gives 4 sections, the last 4 MiB long.
            int n = (int)((bytes + Trozo - 1) / Trozo);
            string fichTrozos = parte + ".trozos";
            // A .part larger than the file cannot belong to it, so it and its record are
            // discarded.
            if (File.Exists(parte) && new FileInfo(parte).Length > bytes)
            {
                File.Delete(parte);
                if (File.Exists(fichTrozos)) File.Delete(fichTrozos);
            }
            bool[] ok = CargarTrozos(fichTrozos, parte, bytes, n);
            // The .part is sized to the final length so each thread can write its section at its
            // own offset.
            using (FileStream fs = new FileStream(parte, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                if (fs.Length != bytes) fs.SetLength(bytes);

            List<int> pend = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (ok[i])
                {
                    // Sections already on disk count as progress from disk and into contado, so
                    // the caller can take them back if the whole attempt fails.
                    long len = Math.Min(Trozo, bytes - i * (long)Trozo);
                    Avanza(len, false);
                    contado += len;
                }
                else pend.Add(i);
            }
            Log("trozos de " + nombre + ": " + pend.Count + " por bajar de " + n);
            if (pend.Count == 0) return true;
            // The record is written before threads start, so an interruption resumes from this
            // bitmap.
            GuardarTrozos(fichTrozos, bytes, ok);

            int sig = 0;
            bool fallo = false;
            SinRangoException sinRango = null;
            long contadoNuevo = 0;
            object cerrojo = new object();
            List<Thread> hs = new List<Thread>();
            // Threads are capped by Conexiones and by the number of pending sections.
            for (int h = 0; h < Math.Min(Conexiones, pend.Count); h++)
            {
                Thread t = new Thread(delegate ()
                {
                    while (!fallo)
                    {
                        int p = Interlocked.Increment(ref sig) - 1;
                        if (p >= pend.Count) break;
                        int idx = pend[p];
                        try
                        {
                            BajarTrozo(sha, parte, bytes, idx, nombre, () => fallo, r => Interlocked.Add(ref contadoNuevo, r));
                            // A section is marked and the record saved under one lock, only after
                            // BajarTrozo returned having flushed it to disk.
                            lock (cerrojo)
                            {
                                ok[idx] = true;
                                GuardarTrozos(fichTrozos, bytes, ok);
                            }
                        }
                        catch (SinRangoException e) { sinRango = e; fallo = true; }
                        catch (Exception e) { Log("trozo " + idx + " de " + nombre + ": " + e.Message); fallo = true; }
                    }
                }) { IsBackground = true };
                t.Start();
                hs.Add(t);
            }
            foreach (Thread t in hs) t.Join();
            // contado ends as sections found on disk plus network bytes of this call, including
            // partial ones from failed sections.
            contado += Interlocked.Read(ref contadoNuevo);
            if (sinRango != null) SinRango = true;
            // True only with no failure and every section marked.
            return !fallo && System.Linq.Enumerable.All(ok, x => x);
        }

        private long BajarTrozo(string sha, string parte, long bytes, int idx, string nombre, Func<bool> abortar, Action<long> cuenta)
        {
            // Inclusive byte range. Example for a 100 MiB file: section 2 covers 64 MiB to 96
            // MiB−1 (32 MiB); section 3 covers 96 MiB to 100 MiB−1 (4 MiB).
            long desde = idx * (long)Trozo;
            long hasta = Math.Min(bytes, desde + Trozo) - 1;
            long len = hasta - desde + 1;
            long llevado = 0;
            Exception ultimo = null;
            // Five attempts; busy waits give the attempt back.
            for (int intento = 1; intento <= 5; intento++)
            {
                if (abortar()) throw new IOException("abortado");
                PlazaCola pl = null;
                string url = null;
                try
                {
                    url = UrlArchivo(sha);
                    // Origin requests take a slot; CDN requests are not limited.
                    pl = DeLaCdn(url) ? null : Plaza(abortar);
                    HttpWebRequest h = Peticion(url, 30000);
                    // Se reanuda donde se quedó el intento anterior
                    h.AddRange(desde + llevado, hasta);
                    using (HttpWebResponse r = (HttpWebResponse)h.GetResponse())
                    {
                        RespuestaBuena();
                        // A 200 or any other non-206 success means Range is not honoured; the
                        // catch below rethrows it at once.
                        if (r.StatusCode != HttpStatusCode.PartialContent) throw new SinRangoException();
                        // A one-byte buffer so writes go straight through; the seek resumes after
                        // bytes written by an earlier attempt.
                        using (FileStream fs = new FileStream(parte, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                        using (Stream s = r.GetResponseStream())
                        {
                            fs.Seek(desde + llevado, SeekOrigin.Begin);
                            byte[] b = new byte[BufferRed];
                            int n;
                            // Reads never ask for more than what is left of the section.
                            while (llevado < len && (n = s.Read(b, 0, (int)Math.Min(b.Length, len - llevado))) > 0)
                            {
                                fs.Write(b, 0, n);
                                llevado += n;
                                Avanza(n, true);
                                cuenta(n);
                                if (abortar()) throw new IOException("abortado");
                            }
                            // Forces the section's data to disk before BajarTrozos marks it done.
                            fs.Flush(true);
                        }
                    }
                    if (llevado == len)
                    {
                        ExitoArchivo(url);
                        return len;
                    }
                    // A response that ends early leaves llevado set, so the next attempt asks only
                    // for the rest.
                    ultimo = new IOException("trozo incompleto " + llevado + "/" + len);
                }
                catch (SinRangoException) { throw; }
                catch (Exception e)
                {
                    int espera;
                    if (EsCola(e, out espera))
                    {
                        // The slot is released before the wait; the finally block's Dispose then
                        // does nothing.
                        if (pl != null) pl.Dispose();
                        EsperarCola(espera, abortar);
                        intento--;
                        continue;
                    }
                    ultimo = e;
                    FalloArchivo(e, url);
                    if (abortar()) throw;
                }
                finally { if (pl != null) pl.Dispose(); }
                // Back-off after a failed attempt: 800, 1600, 3200, 6400, then 8000 ms.
                Thread.Sleep(Math.Min(8000, 800 << (intento - 1)));
            }
            throw new IOException("trozo " + idx + " de " + nombre + ": " + (ultimo != null ? ultimo.Message : "sin respuesta"));
        }

        private bool BajarVerificado(string sha, long bytes, string parte, string listo)
        {
            // The target folder may not exist yet for a new file.
            Directory.CreateDirectory(Path.GetDirectoryName(listo));
            // Suffixes are removed only for the name used in logs and progress text.
            string nombre = Path.GetFileName(listo).Replace(".listo", "").Replace(".nuevo", "");
            if (File.Exists(listo))
            {
                try
                {
                    // A .listo left from an earlier run is reused when its size and hash match,
                    // counted as progress from disk.
                    if (new FileInfo(listo).Length == bytes && Sha(listo, null) == sha)
                    { Avanza(bytes, false); return true; }
                    File.Delete(listo);
                }
                catch (Exception e) { Log("listo previo: " + e.Message); }
            }
            // Five attempts; a busy wait gives its attempt back, while a short .part, a hash
            // mismatch or a switch to sequential mode each use one up.
            for (int intento = 1; intento <= 5; intento++)
            {
                long contado = 0;
                PlazaCola pl = null;
                try
                {
                    string url = UrlArchivo(sha);
                    // Los grandes van por tramos mientras el servidor admita Range
                    bool porTramos = bytes >= UmbralGrande && !SinRango;
                    // A failed section run takes back what it counted. If Range was refused, the
                    // .part and record are deleted and the loop goes on sequentially; otherwise it
                    // backs off and retries sections, where saved section progress is kept.
                    if (porTramos) { if (!BajarTrozos(sha, bytes, parte, nombre, out contado)) { Descontar(contado); contado = 0; if (SinRango) { Log("el servidor no admite Range: descarga en secuencia"); BorrarParte(parte); continue; } Thread.Sleep(Math.Min(8000, 800 << (intento - 1))); continue; } }
                    // After successful sections the .part is complete, so no sequential request is
                    // made.
                    long tam = porTramos ? bytes : (File.Exists(parte) ? new FileInfo(parte).Length : 0);
                    // A .part left by section mode is pre-sized with gaps and cannot be appended
                    // to, so it is discarded.
                    if (!porTramos && File.Exists(parte + ".trozos")) { BorrarParte(parte); tam = 0; }
                    // A .part larger than the expected size is discarded.
                    if (tam > bytes) { File.Delete(parte); tam = 0; }
                    if (tam < bytes)
                    {
                        pl = DeLaCdn(url) ? null : Plaza(null);
                        HttpWebRequest h = Peticion(url, 30000);
                        // An open-ended Range resumes the sequential download after the bytes
                        // already in the .part.
                        if (tam > 0) h.AddRange(tam);
                        try
                        {
                            using (HttpWebResponse r = (HttpWebResponse)h.GetResponse())
                            {
                                RespuestaBuena();
                                // Un servidor que no admite secciones devuelve
                                // 200 y el archivo entero: se trata como tal
                                // en vez de añadirlo al final del parcial.
                                bool parcial = r.StatusCode == HttpStatusCode.PartialContent;
                                if (!parcial) tam = 0;
                                if (!parcial && File.Exists(parte)) File.Delete(parte);
                                // Resumed bytes count as progress from disk and into contado, so
                                // Descontar can take them back if the attempt fails.
                                contado = tam;
                                Avanza(tam, false);
                                // 206 appends to the .part; a full 200 response recreates it.
                                using (FileStream fs = new FileStream(parte, parcial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20))
                                using (Stream s = r.GetResponseStream())
                                {
                                    byte[] b = new byte[BufferRed];
                                    int n;
                                    while ((n = s.Read(b, 0, b.Length)) > 0)
                                    {
                                        fs.Write(b, 0, n);
                                        contado += n;
                                        Avanza(n, true);
                                    }
                                }
                            }
                        }
                        catch (WebException e) when (e.Response is HttpWebResponse r && r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            // El parcial ya no corresponde a este archivo: se rehace
                            r.Close();
                            File.Delete(parte);
                            throw new IOException("416 rango fuera de límites");
                        }
                        // The slot is released before hashing so other threads can use it
                        // meanwhile.
                        if (pl != null) { pl.Dispose(); pl = null; }
                    }

                    // The .part's length on disk decides the outcome: shorter is resumed, equal is
                    // hashed, longer falls through to deletion.
                    long actual = new FileInfo(parte).Length;
                    if (actual < bytes)
                    {
                        Log("descarga incompleta de " + nombre + " (" + actual + " / " + bytes + "), se reanuda");
                        Descontar(contado);
                        Thread.Sleep(500);
                        continue;
                    }
                    if (actual == bytes)
                    {
                        // Large files show a hashing percentage; small ones hash without progress.
                        string calculado = bytes >= UmbralGrande ? ShaConAvance(parte, bytes) : Sha(parte, null);
                        if (calculado == sha)
                        {
                            if (File.Exists(listo)) File.Delete(listo);
                            File.Move(parte, listo);
                            if (File.Exists(parte + ".trozos")) File.Delete(parte + ".trozos");
                            // Section downloads already reported each success inside BajarTrozo.
                            if (!porTramos) ExitoArchivo(url);
                            return true;
                        }
                    }
                    // A hash mismatch or oversized .part is deleted with its record, its counted
                    // bytes are taken back and a CDN failure is counted without a URL.
                    Log("verificación fallida de " + nombre + " (intento " + intento + "): se borra y se rebaja");
                    BorrarParte(parte);
                    Descontar(contado);
                    FalloArchivo();
                    continue;
                }
                catch (Exception e)
                {
                    int espera;
                    // The slot is released and counted bytes taken back before the wait, and the
                    // attempt is given back.
                    if (EsCola(e, out espera))
                    {
                        // La plaza se suelta antes de esperar
                        if (pl != null) { pl.Dispose(); pl = null; }
                        Descontar(contado);
                        EsperarCola(espera, null);
                        intento--;
                        continue;
                    }
                    Log("descarga " + nombre + " intento " + intento + ": " + e.Message);
                    FalloArchivo(e);
                    Descontar(contado);
                    Thread.Sleep(Math.Min(8000, 800 << (intento - 1)));
                }
                finally { if (pl != null) pl.Dispose(); }
            }
            return false;
        }

        // Devuelve al progreso lo que un intento fallido había contado
        private void Descontar(long n)
        {
            // Subtracts at most the current value, so hecho never goes below zero; example: hecho
            // 10 and n 15 gives 0.
            Interlocked.Add(ref hecho, -Math.Min(Interlocked.Read(ref hecho), n));
        }

        private static void BorrarParte(string parte)
        { try { if (File.Exists(parte)) File.Delete(parte); } catch { } try { if (File.Exists(parte + ".trozos")) File.Delete(parte + ".trozos"); } catch { } }

        // GARTEVEX_ESPACIO_LIBRE_MB finge el espacio libre; lo liberado se le suma
        private long EspacioLibre()
        {
            try
            {
                // The variable is in MiB; for example 500 gives 524288000 bytes plus whatever was
                // freed during the download.
                string env = Environment.GetEnvironmentVariable("GARTEVEX_ESPACIO_LIBRE_MB");
                long mb;
                if (!string.IsNullOrWhiteSpace(env) && long.TryParse(env, out mb))
                    return (mb << 20) + Interlocked.Read(ref liberadoSim);
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(raiz))).AvailableFreeSpace;
            }
            catch { return long.MaxValue; }
        }

        // ---------------- descarga por trozos comprimidos ----------------

        private string RutaLista(string rel)
        {
            // All lists sit flat in one folder. Example: "gartevex_Data/a/b.bin" becomes
            // "gartevex_Data_a_b.bin.txt".
            return Path.Combine(raiz, "alvobex_trozos", rel.Replace('/', '_') + ".txt");
        }

        private void BorrarLista(string rel)
        {
            // Failures are ignored; a stale list is rejected later by its header anyway.
            try { if (File.Exists(RutaLista(rel))) File.Delete(RutaLista(rel)); } catch { }
        }

        private static string CabLista(string perfil, long bytes, long ticks)
        {
            // Binds a saved list to the chunking profile and to the file's size and last-write
            // ticks.
            return "GARTEVEX-CDC 1 " + perfil + " " + bytes + " " + ticks;
        }

        private void GuardarLista(string rel, string perfil, FileInfo fi, IEnumerable<KeyValuePair<string, int>> trozos)
        {
            try
            {
                string ruta = RutaLista(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(CabLista(perfil, fi.Length, fi.LastWriteTimeUtc.Ticks)).Append('\n');
                // One "hash length" line per chunk, in file order; the reader rebuilds positions
                // from the running sum.
                foreach (KeyValuePair<string, int> t in trozos) sb.Append(t.Key).Append(' ').Append(t.Value).Append('\n');
                // Written to .tmp and then moved over the old list.
                File.WriteAllText(ruta + ".tmp", sb.ToString(), new System.Text.UTF8Encoding(false));
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(ruta + ".tmp", ruta);
            }
            catch (Exception e) { Log("no se pudo guardar la lista de trozos de " + rel + ": " + e.Message); }
        }

        // Lo recién instalado tiene los trozos del manifiesto: no hace falta trocearlo
        private void GuardarListaDeManifiesto(Entrada a)
        {
            FileInfo fi = new FileInfo(Ruta(a.Ruta));
            // Written only if the installed file has the manifest's size, using its current time
            // so ListaLocal accepts it.
            if (fi.Exists && fi.Length == a.Bytes)
                GuardarLista(a.Ruta, a.Cdc, fi, System.Linq.Enumerable.Select(a.Trozos, t => new KeyValuePair<string, int>(t.Sha, t.Len)));
        }

        /// <summary>
        /// Returns the chunk hashes, offsets and lengths of the installed file, from the saved list
        /// when valid or by scanning with Cdc.Trocear; null when the file is missing.
        /// </summary>
        private List<TrozoCdc> ListaLocal(Entrada a, Cdc cdc, bool forzar)
        {
            string full = Ruta(a.Ruta);
            FileInfo fi = new FileInfo(full);
            if (!fi.Exists) return null;
            string lista = RutaLista(a.Ruta);
            // The saved list is skipped when a rescan is forced or full verification is on.
            if (!forzar && !op.Verificar)
            {
                try
                {
                    if (File.Exists(lista))
                    {
                        string[] l = File.ReadAllLines(lista);
                        if (l.Length > 1)
                        {
                            // La cabecera ata la lista al tamaño y la fecha del
                            // archivo, y la suma de los trozos ha de dar su tamaño
                            if (l[0] == CabLista(cdc.Perfil, fi.Length, fi.LastWriteTimeUtc.Ticks))
                            {
                                List<TrozoCdc> ts = new List<TrozoCdc>(l.Length);
                                long p = 0;
                                for (int i = 1; i < l.Length; i++)
                                {
                                    string[] campos = l[i].Split(' ');
                                    // Any malformed line drops the list and leads to a rescan; a
                                    // non-numeric length throws and is caught below with the same
                                    // result.
                                    if (campos.Length != 2 || campos[0].Length != 64) { ts = null; break; }
                                    int n = int.Parse(campos[1]);
                                    ts.Add(new TrozoCdc { Pos = p, Len = n, Sha = campos[0] });
                                    p += n;
                                }
                                // The lengths must add up to the file size, otherwise the file is
                                // scanned again.
                                if (ts != null && p == fi.Length) return ts;
                            }
                        }
                    }
                }
                catch (Exception e) { Log("lista de trozos ilegible, se recalcula: " + e.Message); }
            }
            Log("troceando el archivo instalado " + a.Ruta + (forzar ? " (forzado)" : ""));
            long visto = 0;
            long t0 = Environment.TickCount;
            int ult = -1;
            List<TrozoCdc> troceados = cdc.Trocear(full, n =>
            {
                // The percentage is shown only on change and only after 300 ms, so quick scans
                // show nothing.
                visto += n; int p = (int)(visto * 100 / Math.Max(1, fi.Length));
                if (p != ult && Environment.TickCount - t0 > 300) { ult = p; ui.Detalle(Textos.Analizando(p)); }
            });
            FileInfo fc = new FileInfo(full);
            // The list is saved only if the file did not change during the scan, stamped with the
            // size and time seen before it.
            if (fc.Length == fi.Length && fc.LastWriteTimeUtc == fi.LastWriteTimeUtc)
                GuardarLista(a.Ruta, cdc.Perfil, fi, System.Linq.Enumerable.Select(troceados, t => new KeyValuePair<string, int>(t.Sha, t.Len)));
            return troceados;
        }

        /// <summary>
        /// Binds the written-chunk bitmap to the expected hash, size and chunk count of this
        /// manifest entry.
        /// </summary>
        private static string CabBits(Entrada a) { return "GARTEVEX-CDC 1 " + a.Sha + " " + a.Bytes + " " + a.Trozos.Count; }

        // Los trozos ya escritos en el .part se recuerdan aparte, y solo valen
        // para un .part de este mismo archivo y tamaño
        private static bool[] CargarBits(Entrada a, string fich, string parte)
        {
            bool[] ok = new bool[a.Trozos.Count];
            try
            {
                // The bitmap is trusted only while the .part exists at exactly the final size and
                // the header matches; anything else starts with nothing written.
                if (File.Exists(fich) && File.Exists(parte) && new FileInfo(parte).Length == a.Bytes)
                {
                    string[] l = File.ReadAllLines(fich);
                    if (l.Length >= 2 && l[0] == CabBits(a) && l[1].Length == ok.Length)
                    {
                        for (int i = 0; i < ok.Length; i++) ok[i] = l[1][i] == '1';
                        return ok;
                    }
                }
            }
            catch { }
            return new bool[ok.Length];
        }

        private void GuardarBits(string fich, Entrada a, bool[] ok, bool fuerza)
        {
            // El volcado y un hilo que acaba de terminar pueden llegar a la vez
            lock (ok)
            {
                long ya = reloj.ElapsedMilliseconds;
                // Unforced saves run at most every 2 s; ultimoGuardado is shared by every file.
                if (!fuerza && ya - ultimoGuardado < 2000) return;
                ultimoGuardado = ya;
                try
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(ok.Length + 100);
                    sb.Append(CabBits(a)).Append('\n');
                    foreach (bool b in ok) sb.Append(b ? '1' : '0');
                    // The bitmap is one character per manifest chunk, '1' for written and '0' for
                    // missing.
                    File.WriteAllText(fich, sb.Append('\n').ToString(), new System.Text.UTF8Encoding(false));
                }
                catch (Exception e) { Log("no se pudo guardar los trozos escritos: " + e.Message); }
            }
        }

        private bool BajarCdc(Entrada a)
        {
            string full = Ruta(a.Ruta);
            string listo = full + ".listo";
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // Sum of compressed sizes; this is what the progress total holds for the file before
            // planning.
            long comprimidos = System.Linq.Enumerable.Sum(a.Trozos, t => (long)t.Comp);

            if (File.Exists(listo))
                try
                {
                    // A valid .listo from an earlier run needs no download, so its compressed size
                    // leaves the total.
                    if (new FileInfo(listo).Length == a.Bytes && Sha(listo, null) == a.Sha)
                    { Interlocked.Add(ref totalAProcesar, -comprimidos); return true; }
                    File.Delete(listo);
                }
                catch (Exception e) { Log("listo previo: " + e.Message); }

            Cdc cdc = Cdc.DePerfil(a.Cdc);
            if (cdc == null) { Log("perfil de troceado desconocido: " + a.Cdc); return false; }

            // modo 0: lista guardada; 1: retrocear lo instalado; 2: todo de la red
            int modo = 0, reintentos = 0;
            // Result 2 moves to the next mode; 1 retries the same mode with back-off of 1600,
            // 3200, 6400 and 8000 ms, the count shared across modes, and a fifth retry gives up; 3
            // (no space) fails at once.
            while (modo < 3)
            {
                int r = IntentoCdc(a, cdc, modo, comprimidos);
                if (r == 0) return true;
                if (r == 3) return false;
                if (r == 2) modo++;
                else
                {
                    if (++reintentos >= 5) return false;
                    Thread.Sleep(Math.Min(8000, 800 << reintentos));
                }
            }
            return false;
        }

        // Antes de empezar se calcula lo que de verdad hay que bajar de cada
        // archivo troceado, para que el total y la velocidad salgan bien desde
        // el principio
        private void PlanificarAntes(List<Entrada> pendientes)
        {
            // For each chunked pending file without a .listo, counts compressed bytes of chunks
            // not yet written, not found in the installed file and not repeats within the file,
            // and removes the rest from the total ahead of time.
            List<Entrada> con = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(pendientes, a => a.Trozos != null && Cdc.DePerfil(a.Cdc) != null));
            if (con.Count == 0) return;
            ui.Detalle(Textos.Get("calculando"));
            foreach (Entrada a in con)
            {
                try
                {
                    Cdc cdc = Cdc.DePerfil(a.Cdc);
                    string full = Ruta(a.Ruta);
                    string parte = full + ".part";
                    string fich = parte + ".cdc";
                    if (File.Exists(full + ".listo")) continue;
                    // This may scan the installed file, and the saved list it produces is reused
                    // by IntentoCdc mode 0.
                    List<TrozoCdc> loc = File.Exists(full) ? ListaLocal(a, cdc, false) : null;
                    bool[] ok = CargarBits(a, fich, parte);
                    HashSet<string> instalados = new HashSet<string>();
                    if (loc != null) foreach (TrozoCdc t in loc) instalados.Add(t.Sha);
                    HashSet<string> meter = new HashSet<string>();
                    long bajar = 0, total = 0;
                    for (int i = 0; i < a.Trozos.Count; i++)
                    {
                        TrozoMan t = a.Trozos[i];
                        total += t.Comp;
                        // Example: three chunks with compressed sizes 10, 20, 30; the second is
                        // installed and the third has the first's hash, so 10 is to download and
                        // 50 is subtracted.
                        if (ok[i] || instalados.Contains(t.Sha) || !meter.Add(t.Sha)) continue;
                        bajar += t.Comp;
                    }
                    long quitado = total - bajar;
                    Interlocked.Add(ref totalAProcesar, -quitado);
                    // IntentoCdc subtracts only the difference from this amount; on error nothing
                    // is recorded and the file keeps its full compressed count.
                    restadoAntes[a.Ruta] = quitado;
                    Log("plan previo de " + a.Ruta + ": bajar " + (bajar >> 20) + " MB comprimidos de " + (total >> 20));
                }
                catch (Exception e) { Log("plan previo de " + a.Ruta + " no se pudo: " + e.Message); }
            }
            // Forced so the corrected total shows at once.
            Informar(true);
        }

        // 0 hecho, 1 reintentar, 2 probar el modo siguiente, 3 sin espacio
        private int IntentoCdc(Entrada a, Cdc cdc, int modo, long totComp)
        {
            string full = Ruta(a.Ruta);
            string parte = full + ".part", listo = full + ".listo", fich = parte + ".cdc";

            // Modes above 0 start from scratch, since the earlier .part failed verification or
            // produced no result.
            if (modo > 0)
            {
                // Lo de antes no sirvió: se empieza de nuevo
                BorrarParte(parte);
                try { if (File.Exists(fich)) File.Delete(fich); }
                catch { }
            }
            // A .part is already sized to the final length, so its size counts as reserved space.
            long reservado = File.Exists(parte) ? Math.Min(a.Bytes, new FileInfo(parte).Length) : 0;
            // Examples: a 2 GiB file with no .part needs 2 GiB + 64 MiB; with a full-size .part,
            // 64 MiB.
            long necesario = (a.Bytes - reservado) + MargenEspacio;
            if (EspacioLibre() < necesario)
            {
                // Si borrando lo instalado cabe, se borra y se baja entero
                if (File.Exists(full) && EspacioLibre() + new FileInfo(full).Length >= necesario)
                {
                    Log("poco espacio (" + (EspacioLibre() >> 20) + " MB libres, hacen falta " + (necesario >> 20) + " MB): se borra " + a.Ruta + " y se baja entero");
                    ui.Estado(Textos.Get("pocoespacio"));
                    ui.Pausa(3000);
                    try
                    {
                        long tam = new FileInfo(full).Length;
                        File.SetAttributes(full, FileAttributes.Normal);
                        File.Delete(full);
                        Interlocked.Add(ref liberadoSim, tam);
                        cache.Remove(a.Ruta);
                        BorrarLista(a.Ruta);
                    }
                    catch (Exception e2) { Log("no se pudo borrar " + a.Ruta + ": " + e2.Message); return 1; }
                    ui.Estado(Textos.Get("descargando"));
                }
                if (EspacioLibre() < necesario)
                {
                    Log("sin espacio: " + (EspacioLibre() >> 20) + " MB libres, hacen falta " + (necesario >> 20));
                    ui.Estado(Textos.SinEspacio(necesario >> 20, EspacioLibre() >> 20));
                    ui.Pausa(5000);
                    // Not enough space even after any deletion: the user is told the needed and
                    // free MiB and the file fails.
                    return 3;
                }
            }

            // --- lo que ya hay instalado: para copiar lo que toque ---
            List<TrozoCdc> loc = null;
            // Mode 0 may use the saved list, mode 1 forces a rescan, mode 2 copies nothing from
            // the installed file.
            try { if (modo < 2 && File.Exists(full)) loc = ListaLocal(a, cdc, modo == 1); }
            catch (Exception e) { Log("no se pudo trocear lo instalado de " + a.Ruta + ": " + e.Message); loc = null; }

            bool[] ok = CargarBits(a, fich, parte);
            Dictionary<string, TrozoCdc> instalados = new Dictionary<string, TrozoCdc>();
            if (loc != null)
                foreach (TrozoCdc t in loc) if (!instalados.ContainsKey(t.Sha)) instalados[t.Sha] = t;

            long[] pos = new long[a.Trozos.Count];
            long p0 = 0;
            for (int i = 0; i < a.Trozos.Count; i++)
            {
                // pos[i] is chunk i's offset in the new file, the sum of earlier lengths.
                pos[i] = p0;
                p0 += a.Trozos[i].Len;
            }

            // Un trozo repetido dentro del mismo archivo se baja una vez y vale
            // para todas sus posiciones
            Dictionary<string, List<int>> remotos = new Dictionary<string, List<int>>();
            List<string> orden = new List<string>();
            List<Copia> copias = new List<Copia>();
            long aBajar = 0;
            for (int i = 0; i < a.Trozos.Count; i++)
            {
                // Chunks marked in the bitmap are already in the .part and are neither copied nor
                // downloaded.
                if (ok[i]) continue;
                TrozoMan t = a.Trozos[i];
                TrozoCdc igual;
                if (instalados.TryGetValue(t.Sha, out igual))
                {
                    // Copias contiguas en origen y destino se juntan en un tramo
                    Copia c = new Copia { Src = igual.Pos, Dst = pos[i], Len = t.Len, Idx0 = i, Idx1 = i };
                    if (copias.Count > 0)
                    {
                        Copia u = copias[copias.Count - 1];
                        // Merged when indices are consecutive, source and destination both
                        // continue the last run and the run stays within 256 MiB. Example: 1 MiB
                        // chunks 5 and 6 at source 10 and 11 MiB, destination 40 and 41 MiB,
                        // become one 2 MiB copy.
                        if (u.Idx1 + 1 == i && u.Src + u.Len == c.Src && u.Dst + u.Len == c.Dst && (long)u.Len + c.Len <= 256L << 20)
                        {
                            u.Len += c.Len; u.Idx1 = i; copias[copias.Count - 1] = u;
                            continue;
                        }
                    }
                    copias.Add(c);
                    continue;
                }
                List<int> lista;
                // Each distinct hash is downloaded once and its compressed size counted once;
                // orden keeps first-appearance order.
                if (!remotos.TryGetValue(t.Sha, out lista)) { remotos[t.Sha] = lista = new List<int>(); orden.Add(t.Sha); aBajar += t.Comp; }
                lista.Add(i);
            }
            // delta is the compressed size this attempt will not download.
            long delta = totComp - aBajar;
            long previo;
            if (restadoAntes.TryGetValue(a.Ruta, out previo)) restadoAntes.Remove(a.Ruta);
            else previo = 0;
            // Lo que ya restó el plan previo no se resta dos veces
            Interlocked.Add(ref totalAProcesar, -(delta - previo));
            long aportado = 0;
            long aCopiar = 0; long mismo = 0;
            foreach (Copia c in copias) { aCopiar += c.Len; if (c.Src == c.Dst) mismo += c.Len; }
            Log("trozos de " + a.Ruta + ": " + a.Trozos.Count + " · copiar " + copias.Count + " tramos (" + (aCopiar >> 20) + " MB, " + (mismo >> 20) + " en la misma posición que en lo instalado) · bajar " + orden.Count + " (" + (aBajar >> 20) + " MB comprimidos) · ya escritos " + (System.Linq.Enumerable.Count(ok, x => x)));
            // Adds the whole delta back, so after a failed attempt the total is back to its value
            // before planning; network bytes from this attempt are taken back too.
            Action deshacer = delegate { Interlocked.Add(ref totalAProcesar, delta); Descontar(Interlocked.Read(ref aportado)); };
            if (orden.Count == 0 && copias.Count > 0) ui.Detalle(Textos.Get("montando"));

            bool fallo = false;
            // escritos holds chunk indices written to the .part but not yet flushed and marked.
            List<int> escritos = new List<int>(); long ultimoVolcado = 0; object cerrojoVolcado = new object();
            // Un trozo solo se marca como escrito después de volcar el .part al
            // disco, como mucho cada 2 s salvo que se fuerce
            Action<bool> volcar = fuerza =>
            {
                // A forced call waits for the lock; an unforced call returns when another thread
                // is already flushing.
                if (fuerza) Monitor.Enter(cerrojoVolcado);
                else if (!Monitor.TryEnter(cerrojoVolcado)) return;
                try
                {
                    long ahora = reloj.ElapsedMilliseconds;
                    if (!fuerza && ahora - ultimoVolcado < 2000) return;
                    List<int> v;
                    lock (ok)
                    {
                        // With nothing collected, only the timer moves.
                        if (escritos.Count == 0) { ultimoVolcado = ahora; return; }
                        v = new List<int>(escritos); escritos.Clear();
                    }
                    // The .part is flushed to disk before any collected index is marked, so a
                    // saved '1' never points at data that did not reach the disk.
                    using (FileStream fs = new FileStream(parte, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                        fs.Flush(true);
                    lock (ok) foreach (int i in v) ok[i] = true;
                    ultimoVolcado = reloj.ElapsedMilliseconds;
                    // Forced save so the bitmap follows every flush.
                    GuardarBits(fich, a, ok, true);
                }
                finally { Monitor.Exit(cerrojoVolcado); }
            };
            try
            {
                // The .part is sized to the final length so copies and downloads can write at any
                // offset in any order.
                using (FileStream fs = new FileStream(parte, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                    if (fs.Length != a.Bytes) fs.SetLength(a.Bytes);
                // Saved before any writes so the record matches this .part from the start.
                GuardarBits(fich, a, ok, true);

                List<Thread> hs = new List<Thread>();
                if (copias.Count > 0)
                {
                    // A single thread copies every run in order, reading the installed file once
                    // from start to end of the copy list.
                    Thread tc = new Thread(delegate ()
                    {
                        // La instalación actual se recorre una sola vez, tramo a tramo
                        try
                        {
                            using (FileStream src = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
                            using (FileStream dst = new FileStream(parte, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1024 * 1024))
                            {
                                byte[] b = new byte[4 << 20];
                                long copiado = 0;
                                int ultimoPct = -1;
                                foreach (Copia c in copias)
                                {
                                    if (fallo) break;
                                    src.Position = c.Src; dst.Position = c.Dst;
                                    long resta = c.Len;
                                    while (resta > 0)
                                    {
                                        int n = src.Read(b, 0, (int)Math.Min(b.Length, resta));
                                        // An installed file shorter than its list implies fails
                                        // the attempt.
                                        if (n <= 0) throw new EndOfStreamException("el archivo instalado es más corto de lo esperado");
                                        dst.Write(b, 0, n);
                                        resta -= n;
                                        copiado += n;
                                        int pct = (int)(copiado * 100 / Math.Max(1, aCopiar));
                                        // Shown only on a new percentage and when Informar has not
                                        // written for a second, so the two texts do not flicker.
                                        if (pct != ultimoPct && reloj.ElapsedMilliseconds - Interlocked.Read(ref ultimoInforme) > 1000) { ultimoPct = pct; ui.Detalle(Textos.Montando(pct)); }
                                    }
                                    // Pushes buffered data out; the chunks are marked only by the
                                    // next flush in volcar.
                                    dst.Flush();
                                    lock (ok) for (int i = c.Idx0; i <= c.Idx1; i++) escritos.Add(i);
                                    volcar(false);
                                }
                            }
                        }
                        catch (Exception e) { Log("copia local de " + a.Ruta + ": " + e.Message); fallo = true; }
                    }) { IsBackground = true };
                    tc.Start();
                    hs.Add(tc);
                }

                int sig = 0;
                // Download threads are capped by Conexiones and by the number of distinct hashes.
                for (int h = 0; h < Math.Min(Conexiones, orden.Count); h++)
                {
                    Thread t = new Thread(delegate ()
                    {
                        try
                        {
                            using (FileStream dst = new FileStream(parte, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                            {
                                while (!fallo)
                                {
                                    int i = Interlocked.Increment(ref sig) - 1;
                                    if (i >= orden.Count) break;
                                    string s = orden[i];
                                    List<int> idxs = remotos[s];
                                    // Downloaded, unpacked and verified once, then written at
                                    // every position that uses this hash.
                                    byte[] b = BajarTrozoCdc(s, a.Trozos[idxs[0]], () => fallo, r => Interlocked.Add(ref aportado, r));
                                    foreach (int k in idxs) { dst.Position = pos[k]; dst.Write(b, 0, b.Length); }
                                    dst.Flush();
                                    lock (ok) escritos.AddRange(idxs);
                                    volcar(false);
                                }
                            }
                        }
                        catch (Exception e) { Log("trozo de " + a.Ruta + ": " + e.Message); fallo = true; }
                    }) { IsBackground = true };
                    t.Start();
                    hs.Add(t);
                }
                foreach (Thread t in hs) t.Join();
                // Forced so chunks written after the last timed flush are marked too.
                volcar(true);
            }
            catch (Exception e) { Log("armando " + a.Ruta + ": " + e.Message); fallo = true; }
            // The bitmap is saved even after a failure, so a retry in the same mode resumes from
            // it.
            GuardarBits(fich, a, ok, true);

            // Any failure or unmarked chunk undoes the progress and returns 1, a retry in the same
            // mode that keeps the .part.
            if (fallo || !System.Linq.Enumerable.All(ok, x => x)) { deshacer(); return 1; }

            // The assembled file must match the manifest's size and whole-file hash before it
            // becomes the .listo file.
            if (new FileInfo(parte).Length == a.Bytes && ShaConAvance(parte, a.Bytes) == a.Sha)
            {
                if (File.Exists(listo)) File.Delete(listo);
                File.Move(parte, listo);
                try { File.Delete(fich); }
                catch { }
                return 0;
            }
            Log("verificación fallida de " + a.Ruta + " tras armar con trozos (modo " + modo + ")");
            deshacer();
            // A hash mismatch returns 2, so the next mode discards this .part and relies less on
            // the installed file.
            return 2;
        }

        // Un trozo se baja entero a memoria, se descomprime y se comprueba
        private byte[] BajarTrozoCdc(string sha, TrozoMan t, Func<bool> abortar, Action<long> cuenta)
        {
            // The URL is chosen before the loop and chosen again after each failure, since
            // FalloArchivo may switch the CDN off.
            string url = UrlArchivo(sha);
            Exception ultimo = null;
            for (int intento = 1; intento <= 5; intento++)
            {
                if (abortar()) throw new IOException("abortado");
                long contado = 0;
                PlazaCola pl = null;
                try
                {
                    // Mismo arbitraje que los archivos completos
                    pl = DeLaCdn(url) ? null : Plaza(abortar);
                    using (HttpWebResponse r = (HttpWebResponse)Peticion(url, 30000).GetResponse())
                    using (MemoryStream ms = new MemoryStream(t.Comp > 0 ? t.Comp : t.Len))
                    {
                        RespuestaBuena();
                        using (Stream s = r.GetResponseStream())
                        {
                            byte[] b = new byte[BufferRed];
                            int n;
                            while ((n = s.Read(b, 0, b.Length)) > 0)
                            {
                                ms.Write(b, 0, n);
                                contado += n;
                                Avanza(n, true);
                                cuenta(n);
                                if (abortar()) throw new IOException("abortado");
                            }
                        }
                        // GetBuffer avoids a copy; the real length is passed because the buffer
                        // may be larger. The result, expected to be t.Len bytes, is hashed against
                        // the chunk's hash.
                        byte[] data = Herramientas.Descomprimir(ms.GetBuffer(), (int)ms.Length, t.Len);
                        using (SHA256 sha2 = SHA256.Create())
                            if (Hex(sha2.ComputeHash(data)) != sha) throw new InvalidDataException("sha256 del trozo " + sha.Substring(0, 12) + " no cuadra");
                        ExitoArchivo(url);
                        return data;
                    }
                }
                catch (Exception e)
                {
                    int espera;
                    if (EsCola(e, out espera))
                    {
                        // La plaza se suelta antes de esperar
                        if (pl != null) pl.Dispose();
                        EsperarCola(espera, abortar);
                        intento--;
                        continue;
                    }
                    ultimo = e;
                    // Network bytes of the failed attempt are taken back from both the overall
                    // progress and the caller's counter.
                    Descontar(contado);
                    cuenta(-contado);
                    FalloArchivo(e, url);
                    url = UrlArchivo(sha);
                    if (abortar()) throw;
                }
                finally { if (pl != null) pl.Dispose(); }
                // Back-off after a failed attempt: 800, 1600, 3200, 6400, then 8000 ms.
                Thread.Sleep(Math.Min(8000, 800 << (intento - 1)));
            }
            throw new IOException("trozo " + sha.Substring(0, 12) + ": " + (ultimo == null ? "sin respuesta" : ultimo.Message));
        }

        // ---------------- arranque ----------------

        private int Arrancar()
        {
            // Exit code 3 when the game executable is missing.
            string exe = Path.Combine(raiz, "gartevex.exe");
            if (!File.Exists(exe))
            {
                ui.Estado(Textos.Get("falta"));
                ui.Pausa(2500);
                return 3;
            }
            ui.Estado(Textos.Get("iniciando"));
            ui.Progreso(1);
            // The game receives op.ParaJuego and runs from the install folder; the launcher does
            // not wait for it.
            Process.Start(new ProcessStartInfo { FileName = exe, Arguments = Opciones.Unir(op.ParaJuego), WorkingDirectory = raiz, UseShellExecute = false });
            Log("juego iniciado");
            return 0;
        }
    }

    // Lo único que el núcleo sabe de la persona
    internal interface Ui
    {
        void Estado(string texto);
        void Detalle(string texto);
        void Progreso(double fraccion);   // de 0 a 1
        /// <summary>
        /// Blocks the calling thread; the window keeps running on its own thread.
        /// </summary>
        void Pausa(int ms);
        bool Reintentar(string texto);    // true: se prueba otra vez
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Opciones op = new Opciones(args);
            string raiz = Path.GetDirectoryName(op.RutaPropia);
            // Uninstalling returns before replacement, the install offer or the window.
            if (op.Desinstalar) return Accesos.Desinstalar(raiz);
            // Replacement runs first so RutaPropia then points at AlvoBex.exe, which every later
            // step uses.
            if (op.YaReemplazado) Reemplazar(op, raiz);
            if (!Instalacion.CarpetaPropia(raiz))
            {
                // Returns at once on a non-zero result or when the installed copy was opened;
                // otherwise the launcher goes on from its current folder.
                int r = Instalacion.Ofrecer(op.RutaPropia, Opciones.Unir(args));
                // Cancelar sigue hacia el juego desde aquí; tras abrir la copia instalada se acaba
                if (r != 0 || Instalacion.Abierto) return r;
            }
            Accesos.CrearSiFaltan(raiz, op.RutaPropia);
            using (VentanaLanzador v = new VentanaLanzador())
            {
                int codigo = 0;
                // El núcleo trabaja en su hilo; al acabar se cierra la ventana
                v.Shown += (s, e) => new Thread(() =>
                {
                    try { codigo = new Lanzador(raiz, op, v).Ejecutar(); }
                    finally { v.EnVentana(v.Close); }
                }) { IsBackground = true }.Start();
                Application.Run(v);
                return codigo;
            }
        }

        // El lanzador nuevo espera a que acabe el viejo y se copia encima de AlvoBex.exe
        static void Reemplazar(Opciones op, string raiz)
        {
            // Waits up to 30 s for the old process; if it is already gone, GetProcessById throws
            // and the wait is skipped.
            try { using (Process p = Process.GetProcessById(op.PidReemplazado)) p.WaitForExit(30000); }
            catch { }   // ya había terminado
            string destino = Path.Combine(raiz, Instalacion.NombreLanzador);
            // Up to 20 tries 500 ms apart; success switches RutaPropia to the copied file.
            for (int intento = 1; ; intento++)
            {
                try { File.Copy(op.RutaPropia, destino, true); op.RutaPropia = destino; return; }
                catch (Exception e)
                {
                    // Mientras el viejo lo tenga abierto se reintenta un rato
                    if (intento < 20) { Thread.Sleep(500); continue; }
                    // No Lanzador exists yet, so the log line is written directly; the run
                    // continues from the .nuevo file, where AutoActualizar does nothing.
                    try { File.AppendAllText(Path.Combine(raiz, "alvobex.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " no se pudo reemplazar el lanzador: " + e.Message + "\r\n"); }
                    catch { }
                    return;
                }
            }
        }
    }

    // La ventana del lanzador: estado, barra y detalle
    internal sealed class VentanaLanzador : Form, Ui
    {
        readonly Label estado = new Label(), detalle = new Label();
        /// <summary>
        /// 1000 steps give 0.1% resolution; Progreso multiplies the fraction by 1000, so 0.4567
        /// becomes 456.
        /// </summary>
        readonly ProgressBar barra = new ProgressBar { Maximum = 1000 };

        /// <summary>
        /// Fixed-size window with status text, bar and detail line; a missing icon is ignored.
        /// </summary>
        public VentanaLanzador()
        {
            Text = "GARTEVEX";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 140);
            BackColor = Color.FromArgb(20, 23, 28); ForeColor = Color.FromArgb(230, 233, 238);
            Font = new Font("Segoe UI", 9.5f);
            estado.SetBounds(24, 20, 472, 30); estado.Font = new Font("Segoe UI", 12f);
            barra.SetBounds(24, 58, 472, 16);
            detalle.SetBounds(24, 86, 472, 34); detalle.ForeColor = Color.FromArgb(154, 163, 175); detalle.Font = new Font("Segoe UI", 8.5f);
            Controls.AddRange(new Control[] { estado, barra, detalle });
        }

        // Cada llamada pasa al hilo de la ventana sin que el que llama espere
        internal void EnVentana(Action a)
        {
            // BeginInvoke returns without waiting; once the window is gone, the call fails and is
            // ignored.
            try { BeginInvoke(a); } catch (InvalidOperationException) { }   // ya cerrada
        }

        public void Estado(string texto) { EnVentana(() => estado.Text = texto); }
        public void Detalle(string texto) { EnVentana(() => detalle.Text = texto); }
        public void Progreso(double fraccion) { EnVentana(() => barra.Value = (int)(fraccion * barra.Maximum)); }
        /// <summary>
        /// Sleeps the calling thread, which is the core's thread.
        /// </summary>
        public void Pausa(int ms) { Thread.Sleep(ms); }

        public bool Reintentar(string texto)
        {
            // Invoke waits for the dialog, so the core thread blocks until the user answers; only
            // Retry returns true.
            return (DialogResult)Invoke((Func<DialogResult>)(() => MessageBox.Show(this, texto, "GARTEVEX", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning))) == DialogResult.Retry;
        }
    }
}
