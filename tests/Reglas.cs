// The rules that the jobs rest on: chunk reuse, Range tramos, the manifest, obsolete files, a busy
// server, the CDN and low disk space.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace AlvoBex.Pruebas
{
    public class Reglas
    {
        [Fact]
        public void UnArchivoTroceadoSoloBajaLosTrozosCambiados()
        {
            // With --cdc 4096, Origen chunks only files under gartevex_Data/ that are larger than
            // 4 × 4096 = 16384 bytes, and the 400000-byte file qualifies.
            using (OrigenPrueba o = new OrigenPrueba("--cdc", "4096"))
            {
                byte[] b = Ayuda.Azar(400000, 6);
                o.Poner("gartevex_Data/grande.bin", b);
                string raiz = Ayuda.Carpeta();
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
                // Zeroing 100 bytes in the middle leaves the size unchanged. With content-defined
                // cuts, only the chunk or chunks covering bytes 200000–200099 should change.
                for (int i = 200000; i < 200100; i++) b[i] = 0;
                o.Poner("gartevex_Data/grande.bin", b);
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
                Assert.Equal(b, File.ReadAllBytes(Path.Combine(raiz, "gartevex_Data/grande.bin")));
                // Group 1 is the number of ranges copied from the old file, and group 2 is the
                // number of chunks downloaded. The last match belongs to the second run.
                MatchCollection ms = Regex.Matches(Ayuda.Log(raiz), @"trozos de gartevex_Data/grande.bin: \d+ · copiar (\d+) tramos .* · bajar (\d+) \(");
                Match m = ms[ms.Count - 1];
                // The edit may straddle a chunk boundary, so one or two chunks are fetched. The
                // untouched bytes before and after it give one or two copied ranges.
                Assert.InRange(int.Parse(m.Groups[2].Value), 1, 2);
                Assert.InRange(int.Parse(m.Groups[1].Value), 1, 2);
            }
        }

        [Fact]
        public void UnArchivoGrandeBajaPorTramosYSeReanuda()
        {
            using (OrigenPrueba o = new OrigenPrueba())
            {
                // 70 MiB of data. Without --cdc, Origen publishes it with no chunk list.
                byte[] b = Ayuda.Azar(70 << 20, 7);
                o.Poner("grande.bin", b);
                string raiz = Ayuda.Carpeta();
                // Un parcial que ya trae el primer tramo de 32 MiB entero
                using (FileStream fs = File.Create(Path.Combine(raiz, "grande.bin.part"))) fs.Write(b, 0, 40 << 20);
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
                // 70 MiB in 32 MiB ranges makes 3 ranges (32 + 32 + 6). The 40 MiB partial file
                // fully covers the first range, so 2 are left to download.
                Assert.Contains("trozos de grande.bin: 2 por bajar de 3", Ayuda.Log(raiz));
                Assert.Equal(Sha(b), Sha(File.ReadAllBytes(Path.Combine(raiz, "grande.bin"))));
            }
        }

        static string Sha(byte[] b) { using (SHA256 s = SHA256.Create()) return Cdc.Hex(s.ComputeHash(b)); }

        [Fact]
        public void ElManifiestoDescartaLoQueNoCuadra()
        {
            byte[] juego = File.ReadAllBytes(Path.Combine(Ayuda.Bin, "gartevex.exe"));
            string sha = Sha(juego);
            string malas = "";
            // Six bad entries are listed: a parent escape, an absolute path, a drive letter, an
            // empty segment, a dot segment, and the launcher's own name. The server answers only
            // the real game's hash, so keeping any of these would make the run fail.
            foreach (string r in new[] { "../fuera.bin", "/raiz.bin", "c:/x.bin", "a//b.bin", "a/./b.bin", "AlvoBex.exe" })
                malas += "{\"ruta\":\"" + r + "\",\"bytes\":5,\"sha256\":\"" + new string('0', 64) + "\"},";
            // Una lista de trozos que no suma el tamaño se deja: el archivo baja entero
            string json = "{\"archivos\":[" + malas + "{\"ruta\":\"gartevex.exe\",\"bytes\":" + juego.Length + ",\"sha256\":\"" + sha
                + "\",\"cdc\":\"fastcdc1:4096\",\"trozos\":[[\"" + new string('1', 64) + "\",10,10]]}]}";
            // The lambda reads json at each request, so reassigning json later changes what the
            // server returns.
            using (ServidorFijo s = new ServidorFijo(c =>
            {
                if (c.Request.Url.AbsolutePath == "/version.json") ServidorFijo.Enviar(c, Encoding.UTF8.GetBytes(json));
                else if (c.Request.Url.AbsolutePath == "/archivos/" + sha) ServidorFijo.Enviar(c, juego);
                else c.Response.StatusCode = 404;
            }))
            {
                string raiz = Ayuda.Carpeta();
                Assert.Equal(0, Ayuda.Lanzar(raiz, s.Url, new UiPrueba()));
                Assert.Equal(juego, File.ReadAllBytes(Path.Combine(raiz, "gartevex.exe")));
                // The same manifest with --comprobar gives 0, because everything on disk already
                // matches.
                Assert.Equal(0, Ayuda.Lanzar(raiz, s.Url, new UiPrueba(), "--comprobar"));
                json = "{\"archivos\":[]}";
                // An empty file list gives exit 2, which is the same code --comprobar gives with
                // no server at all.
                Assert.Equal(2, Ayuda.Lanzar(raiz, s.Url, new UiPrueba(), "--comprobar"));
            }
        }

        [Fact]
        public void SoloSeBorranLosObsoletosDelJuego()
        {
            using (OrigenPrueba o = new OrigenPrueba())
            {
                string[] viejos = { "gartevex_Data/sub/viejo.bin", "viejo.dll", "notas.txt", "plugins/x.dll" };
                // All four files share one seed, so they have identical content and the same hash.
                // The origin's hash map then points at one of them for all four.
                foreach (string v in viejos) o.Poner(v, Ayuda.Azar(100, 8));
                string raiz = Ayuda.Carpeta();
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
                // Origin rebuilds the manifest on every request, so the next run sees these files
                // gone.
                foreach (string v in viejos) File.Delete(Path.Combine(o.Carpeta, v));
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
                // The old files inside gartevex_Data and the top-level .dll are removed, and so is
                // the emptied sub folder. gartevex_Data itself stays, and notas.txt and
                // plugins/x.dll are kept.
                Assert.False(Directory.Exists(Path.Combine(raiz, "gartevex_Data/sub")));
                Assert.True(Directory.Exists(Path.Combine(raiz, "gartevex_Data")));
                Assert.False(File.Exists(Path.Combine(raiz, "viejo.dll")));
                Assert.True(File.Exists(Path.Combine(raiz, "notas.txt")));
                Assert.True(File.Exists(Path.Combine(raiz, "plugins/x.dll")));
            }
        }

        [Fact]
        public void ConElServidorOcupadoSeEsperaLoQueDice()
        {
            byte[] juego = File.ReadAllBytes(Path.Combine(Ayuda.Bin, "gartevex.exe"));
            string json = "{\"archivos\":[{\"ruta\":\"gartevex.exe\",\"bytes\":" + juego.Length + ",\"sha256\":\"" + Sha(juego) + "\"}]}";
            // The set is used without a lock, which works because ServidorFijo serves requests one
            // at a time.
            HashSet<string> vistas = new HashSet<string>();
            // La primera vez, el manifiesto da 503 y el archivo 429, los dos con Retry-After
            using (ServidorFijo s = new ServidorFijo(c =>
            {
                string ruta = c.Request.Url.AbsolutePath;
                if (vistas.Add(ruta)) { c.Response.StatusCode = ruta == "/version.json" ? 503 : 429; c.Response.AddHeader("Retry-After", "1"); }
                else ServidorFijo.Enviar(c, ruta == "/version.json" ? Encoding.UTF8.GetBytes(json) : juego);
            }))
                try
                {
                    // The variable is cleared in finally, since it would otherwise leak into later
                    // tests in the same process.
                    Environment.SetEnvironmentVariable("GARTEVEX_COLA_ESPERA_SEG", "1");
                    string raiz = Ayuda.Carpeta();
                    Assert.Equal(0, Ayuda.Lanzar(raiz, s.Url, new UiPrueba()));
                    Assert.Equal(juego, File.ReadAllBytes(Path.Combine(raiz, "gartevex.exe")));
                    // There are two waits: one for the manifest's 503 and one for the file's 429.
                    Assert.Equal(2, Regex.Matches(Ayuda.Log(raiz), "servidor ocupado, se espera 1 s").Count);
                }
                finally { Environment.SetEnvironmentVariable("GARTEVEX_COLA_ESPERA_SEG", null); }
        }

        [Fact]
        public void SiLaCdnFallaSeBajaDelOrigen()
        {
            // La CDN apunta al mismo origen por https, que no habla: falla y se deja
            using (OrigenPrueba o = new OrigenPrueba("--cdn", "https://127.0.0.1:{puerto}/archivos"))
            {
                // Three files are enough to produce the three failures in a row that the log line
                // below reports.
                for (int i = 0; i < 3; i++) o.Poner("gartevex_Data/" + i + ".bin", Ayuda.Azar(1000, i));
                string raiz = Ayuda.Carpeta();
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
                Assert.Contains("la CDN directa falla 3 veces seguidas: se baja del origen", Ayuda.Log(raiz));
                // The last file still arrives intact from the origin after the fallback.
                Assert.Equal(o.Leer("gartevex_Data/2.bin"), File.ReadAllBytes(Path.Combine(raiz, "gartevex_Data/2.bin")));
            }
        }

        [Fact]
        public void SinEspacioNoSeInstalaNada()
        {
            using (OrigenPrueba o = new OrigenPrueba("--cdc", "4096"))
            {
                o.Poner("gartevex_Data/grande.bin", Ayuda.Azar(100000, 9));
                string raiz = Ayuda.Carpeta();
                UiPrueba ui = new UiPrueba();
                try
                {
                    // The free space is forced to 1 MB. The run must then end with exit 3, the
                    // same code as having no server and no game.
                    Environment.SetEnvironmentVariable("GARTEVEX_ESPACIO_LIBRE_MB", "1");
                    Assert.Equal(3, Ayuda.Lanzar(raiz, o.Url, ui));
                }
                finally { Environment.SetEnvironmentVariable("GARTEVEX_ESPACIO_LIBRE_MB", null); }
                Assert.Contains(ui.Estados, e => e.StartsWith("Sin espacio"));
                // Besides the space message, the general download-failure text is shown.
                Assert.Contains(Textos.Get("errordesc"), ui.Estados);
                // With the variable cleared, the same folder then updates normally.
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
            }
        }
    }
}
