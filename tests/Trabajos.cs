// One short test for each job of shared/JOBS.md, through the code as Main joins it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace AlvoBex.Pruebas
{
    public class Trabajos
    {
        [Fact]
        public void ActualizaYArrancaElJuego()
        {
            using (OrigenPrueba o = new OrigenPrueba("--cdc", "4096"))
            {
                // Both gartevex_Data files are larger than 4 × 4096 bytes, so Origen chunks them.
                // UnityPlayer.dll is outside that folder and is published whole.
                o.Poner("gartevex_Data/sub/a.bin", Ayuda.Azar(50000, 1));
                o.Poner("gartevex_Data/grande.bin", Ayuda.Azar(200000, 2));
                o.Poner("UnityPlayer.dll", Ayuda.Azar(70000, 3));
                string raiz = Ayuda.Carpeta();
                // "a b" contains a space, so the check at the end shows that one argument reaches
                // the game intact.
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--nivel", "a b"));
                foreach (string f in new[] { "gartevex.exe", "gartevex_Data/sub/a.bin", "gartevex_Data/grande.bin", "UnityPlayer.dll" })
                    Assert.Equal(o.Leer(f), File.ReadAllBytes(Path.Combine(raiz, f)));
                // The local record alvobex.json mentions the chunked file.
                Assert.Contains("gartevex_Data/grande.bin", File.ReadAllText(Path.Combine(raiz, "alvobex.json")));
                // The fake game writes its folder, then each of its arguments, one per line.
                Assert.Equal(new[] { raiz, "--nivel", "a b" }, Ayuda.Juego(raiz));
            }
        }

        [Fact]
        public void SinServidorJuegaLoQueHay()
        {
            string raiz = Ayuda.Carpeta();
            // With no server and no game on disk, the run gives exit 3.
            Assert.Equal(3, Ayuda.Lanzar(raiz, Ayuda.Nadie(), new UiPrueba()));
            File.Copy(Path.Combine(Ayuda.Bin, "gartevex.exe"), Path.Combine(raiz, "gartevex.exe"));
            UiPrueba ui = new UiPrueba();
            // With the game present, the same offline run gives 0 and passes "x" through.
            Assert.Equal(0, Ayuda.Lanzar(raiz, Ayuda.Nadie(), ui, "x"));
            Assert.Contains(Textos.Get("sinred"), ui.Estados);
            Assert.Equal(new[] { raiz, "x" }, Ayuda.Juego(raiz));
        }

        [Fact]
        public void SoloComprobarNoBaja()
        {
            string raiz = Ayuda.Carpeta();
            // With --comprobar and no server, the run gives 2.
            Assert.Equal(2, Ayuda.Lanzar(raiz, Ayuda.Nadie(), new UiPrueba(), "--comprobar"));
            using (OrigenPrueba o = new OrigenPrueba())
            {
                o.Poner("gartevex_Data/viejo.bin", Ayuda.Azar(1000, 5));
                // When updates are pending, --comprobar gives 10 and downloads nothing.
                Assert.Equal(10, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--comprobar"));
                Assert.False(File.Exists(Path.Combine(raiz, "gartevex.exe")));
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
                // Right after a full install, the check finds nothing to do.
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--comprobar"));
                File.Delete(Path.Combine(o.Carpeta, "gartevex_Data/viejo.bin"));
                // A file removed from the origin counts as a change again (10), but --comprobar
                // leaves the local copy where it is.
                Assert.Equal(10, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--comprobar"));
                Assert.True(File.Exists(Path.Combine(raiz, "gartevex_Data/viejo.bin")));
            }
        }

        [Fact]
        public void VerificarVuelveALeerloTodo()
        {
            using (OrigenPrueba o = new OrigenPrueba("--cdc", "4096"))
            {
                o.Poner("gartevex_Data/grande.bin", Ayuda.Azar(100000, 4));
                string raiz = Ayuda.Carpeta();
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba()));
                // Mismo tamaño y misma fecha: la caché lo da por bueno
                string f = Path.Combine(raiz, "gartevex_Data/grande.bin");
                // A fixed date, so that the same timestamp can be restored after the content is
                // edited.
                DateTime t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(f, t);
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--comprobar"));
                byte[] b = File.ReadAllBytes(f);
                // Flipping one bit keeps the size the same. Restoring the date then hides the
                // change from the cache, so --comprobar still gives 0.
                b[50000] ^= 1;
                File.WriteAllBytes(f, b);
                File.SetLastWriteTimeUtc(f, t);
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--comprobar"));
                // --verificar makes the check reread the bytes, so the changed bit is found and 10
                // comes back.
                Assert.Equal(10, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--comprobar", "--verificar"));
                // Without --comprobar, --verificar repairs the file. The log shows the installed
                // copy being chunked again, and its content matches the origin once more.
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--verificar"));
                Assert.Contains("troceando el archivo instalado gartevex_Data/grande.bin", Ayuda.Log(raiz));
                Assert.Equal(o.Leer("gartevex_Data/grande.bin"), File.ReadAllBytes(f));
            }
        }

        [Fact]
        public void ElLanzadorSeActualizaASiMismo()
        {
            // El juego de pega hace de lanzador nuevo: apunta con qué se le arranca
            string nuevo = Path.Combine(Ayuda.Carpeta("lanzador"), "AlvoBex.exe");
            File.Copy(Path.Combine(Ayuda.Bin, "gartevex.exe"), nuevo);
            // --lanzador makes the manifest advertise this file's hash, size and timestamp as the
            // launcher.
            using (OrigenPrueba o = new OrigenPrueba("--lanzador", nuevo))
            {
                string raiz = Ayuda.Carpeta();
                Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, new UiPrueba(), "--nivel", "3"));
                // The new launcher is stored beside the old one as AlvoBex.exe.nuevo.
                Assert.Equal(File.ReadAllBytes(nuevo), File.ReadAllBytes(Path.Combine(raiz, "AlvoBex.exe.nuevo")));
                // It is started with the folder, --reemplazar, this process's PID, and then the
                // original arguments. The game is not downloaded in that run.
                Assert.Equal(new[] { raiz, "--reemplazar", Process.GetCurrentProcess().Id.ToString(), "--nivel", "3" }, Ayuda.Juego(raiz));
                Assert.False(File.Exists(Path.Combine(raiz, "gartevex.exe")));
            }
            // El nuevo se copia encima de AlvoBex.exe y sigue sin volver a mirar el lanzador
            string otra = Ayuda.Carpeta();
            File.WriteAllText(Path.Combine(otra, "AlvoBex.exe"), "viejo");
            string exe = Path.Combine(otra, "AlvoBex.exe.nuevo");
            File.Copy(Path.Combine(Ayuda.Bin, "AlvoBex.exe"), exe);
            int viejo;
            // The PID of a process that has already exited is what the new launcher is told to
            // wait on.
            using (Process p = Process.Start("true")) { p.WaitForExit(); viejo = p.Id; }
            // No server is reachable, so --comprobar gives 2. The start-menu folder is pointed at
            // a temporary folder.
            Assert.Equal(2, Ayuda.Correr(exe, "--reemplazar " + viejo + " --comprobar", "GARTEVEX_ORIGEN", Ayuda.Nadie(), "GARTEVEX_INICIO", Ayuda.Carpeta("inicio")));
            // The old AlvoBex.exe, which held the text "viejo", now has the bytes of the .nuevo
            // file.
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(otra, "AlvoBex.exe")));
        }

        [Fact]
        public void InstalaEnLaCarpetaPedida()
        {
            string descargas = Ayuda.Carpeta("descargas"), destino = Path.Combine(Ayuda.Carpeta("juegos"), "GARTEVEX");
            string exe = Path.Combine(descargas, "AlvoBex.exe");
            File.Copy(Path.Combine(Ayuda.Bin, "AlvoBex.exe"), exe);
            // The target folder and the "don't open" flag come from the environment. Exit 0 means
            // the install finished with no server reachable.
            Assert.Equal(0, Ayuda.Correr(exe, "", "GARTEVEX_INSTALAR_EN", destino, "GARTEVEX_INSTALAR_SIN_ABRIR", "1", "GARTEVEX_ORIGEN", Ayuda.Nadie()));
            // The launcher is copied byte for byte into the chosen folder.
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(destino, "AlvoBex.exe")));
            // Sin la ventana del lanzador: aquí no ha corrido nada
            Assert.False(File.Exists(Path.Combine(descargas, "alvobex.log")));
        }

        [Fact]
        public void AnotaLaCarpetaYSigueSinAccesos()
        {
            string raiz = Ayuda.Carpeta(), escritorio = Ayuda.Carpeta("escritorio");
            Environment.SetEnvironmentVariable("GARTEVEX_ESCRITORIO", escritorio);
            Environment.SetEnvironmentVariable("GARTEVEX_INICIO", Ayuda.Carpeta("inicio"));
            // Mono no tiene el COM de Windows: el .lnk falla, se apunta y no se deja marca
            Assert.False(Accesos.CrearSiFaltan(raiz, Path.Combine(Ayuda.Bin, "AlvoBex.exe")));
            // The folder is stored in the registry under Software\GARTEVEX, value Carpeta, even
            // though the shortcut failed.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\GARTEVEX"))
                Assert.Equal(raiz, k.GetValue("Carpeta"));
            Assert.False(File.Exists(Path.Combine(raiz, "gartevex_accesos.txt")));
            // The log that receives the shortcut path is the one in Bin, next to the exe path
            // passed in.
            Assert.Contains("accesos: " + Path.Combine(escritorio, "GARTEVEX 星.lnk"), File.ReadAllText(Path.Combine(Ayuda.Bin, "alvobex.log")));
        }

        [Fact]
        public void DesinstalaSoloLaCarpetaDelJuego()
        {
            string raiz = Ayuda.Carpeta(), exe = Path.Combine(raiz, "AlvoBex.exe");
            File.Copy(Path.Combine(Ayuda.Bin, "AlvoBex.exe"), exe);
            // The stubs folder four levels above Bin goes first in PATH, so commands started by
            // the uninstaller are found there first. The separator is ":", as on Unix.
            string path = Path.GetFullPath(Path.Combine(Ayuda.Bin, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
            string inicio = Ayuda.Carpeta("inicio");
            // A folder without gartevex_Data gives exit 4.
            Assert.Equal(4, Ayuda.Correr(exe, "--desinstalar", "GARTEVEX_DESINSTALAR_SI", "1", "PATH", path));
            Directory.CreateDirectory(Path.Combine(raiz, "gartevex_Data"));
            // Once gartevex_Data exists, uninstalling gives 0 and removes the Accesos.Nombre
            // folder from the start-menu folder.
            Assert.Equal(0, Ayuda.Correr(exe, "--desinstalar", "GARTEVEX_DESINSTALAR_SI", "1", "PATH", path, "GARTEVEX_INICIO", inicio));
            Assert.False(Directory.Exists(Path.Combine(inicio, Accesos.Nombre)));
            // The folder is deleted a little later, so this polls for at most 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && Directory.Exists(raiz); i++) System.Threading.Thread.Sleep(100);
            Assert.False(Directory.Exists(raiz));
        }

        [Fact]
        public void ConElJuegoAbiertoNoSeTocaNada()
        {
            using (OrigenPrueba o = new OrigenPrueba())
            {
                string raiz = Ayuda.Carpeta(), juego = Path.Combine(raiz, "gartevex.exe");
                // Un proceso nativo con ese nombre, que Mono sí ve como gartevex
                File.Copy("/bin/sleep", juego);
                using (Process p = Process.Start(new ProcessStartInfo(juego, "30") { UseShellExecute = false }))
                    try
                    {
                        UiPrueba ui = new UiPrueba();
                        // The run still gives 0. It asks once about retrying, and UiPrueba
                        // declines. The game is not started, alvobex.json is written, and the
                        // running file is left byte for byte unchanged.
                        Assert.Equal(0, Ayuda.Lanzar(raiz, o.Url, ui));
                        Assert.Equal(1, ui.Preguntas);
                        Assert.DoesNotContain(Textos.Get("iniciando"), ui.Estados);
                        Assert.True(File.Exists(Path.Combine(raiz, "alvobex.json")));
                        Assert.Equal(File.ReadAllBytes("/bin/sleep"), File.ReadAllBytes(juego));
                    }
                    finally { p.Kill(); }
            }
        }
    }
}
