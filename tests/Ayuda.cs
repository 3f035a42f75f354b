// Helpers of the tests: folders, the origin stand-in on a free port, a test server that answers
// what a test says, and a Ui that answers alone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoBex.Pruebas
{
    /// <summary>
    /// This Ui never blocks a test. It records the states, drops details and progress, returns from
    /// Pausa at once, and counts each retry question before declining it.
    /// </summary>
    sealed class UiPrueba : Ui
    {
        public readonly List<string> Estados = new List<string>();
        public int Preguntas;
        /// <summary>
        /// The list is locked because the lock lets several threads add to it at once. Tests read
        /// Estados afterwards with Assert.Contains.
        /// </summary>
        public void Estado(string texto) { lock (Estados) Estados.Add(texto); }
        public void Detalle(string texto) { }
        public void Progreso(double fraccion) { }
        public void Pausa(int ms) { }
        /// <summary>
        /// Returning false declines every retry offer. Preguntas lets a test check how many times
        /// one was offered.
        /// </summary>
        public bool Reintentar(string texto) { Preguntas++; return false; }
    }

    static class Ayuda
    {
        /// <summary>
        /// gartevex.exe, AlvoBex.exe and Origen.exe are all looked up in this folder.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string Carpeta(string nombre = "GARTEVEX")
        {
            // Each call gets its own parent, named after the first 10 hex digits of a new GUID, so
            // runs never share files. The last segment is nombre, which is GARTEVEX unless given.
            // These folders are never deleted here.
            string d = Path.Combine(Path.GetTempPath(), "alvobex-" + Guid.NewGuid().ToString("N").Substring(0, 10), nombre);
            Directory.CreateDirectory(d);
            return d;
        }

        public static int PuertoLibre()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped before returning, so
            // the caller binds that port afterwards.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Nothing listens on a port just freed this way, which is how tests model having no
        /// server.
        /// </summary>
        public static string Nadie() { return "http://127.0.0.1:" + PuertoLibre(); }

        /// <summary>
        /// A fixed seed always gives the same bytes, so a test can rebuild the same content.
        /// Different seeds give different files.
        /// </summary>
        public static byte[] Azar(int n, int semilla) { byte[] b = new byte[n]; new Random(semilla).NextBytes(b); return b; }

        public static void Poner(string raiz, string rel, byte[] datos)
        {
            string f = Path.Combine(raiz, rel);
            // Creates the folders of a rel path such as gartevex_Data/sub/a.bin before writing it.
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllBytes(f, datos);
        }

        // El núcleo tal como lo une Main, contra el origen de GARTEVEX_ORIGEN
        public static int Lanzar(string raiz, string origen, UiPrueba ui, params string[] args)
        {
            // The variable is process-wide. This is safe only because the assembly attribute above
            // turns off parallel tests.
            Environment.SetEnvironmentVariable("GARTEVEX_ORIGEN", origen);
            // Returns the exit code of Ejecutar, which the tests compare with Assert.Equal.
            return new Lanzador(raiz, new Opciones(args), ui).Ejecutar();
        }

        public static string Log(string raiz) { return File.ReadAllText(Path.Combine(raiz, "alvobex.log")); }

        // Lo que apuntó el juego de pega: su carpeta y sus argumentos
        public static string[] Juego(string raiz)
        {
            string f = Path.Combine(raiz, "juego.txt");
            // Polls for at most 200 × 50 ms = 10 s, then waits another 100 ms before reading. If
            // the file never appears, ReadAllLines throws and the test fails.
            for (int i = 0; i < 200 && !File.Exists(f); i++) Thread.Sleep(50);
            Thread.Sleep(100);
            return File.ReadAllLines(f);
        }

        // El programa como lo arranca una persona, con algunas variables de entorno más
        public static int Correr(string exe, string args, params string[] entorno)
        {
            // UseShellExecute must be false for EnvironmentVariables to take effect. The working
            // folder is the exe's own folder.
            ProcessStartInfo i = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            // entorno is read as pairs of name, value, name, value.
            for (int k = 0; k < entorno.Length; k += 2) i.EnvironmentVariables[entorno[k]] = entorno[k + 1];
            using (Process p = Process.Start(i))
            {
                // A program still running after 60 s fails the test before ExitCode is read.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }
    }

    // El origen de stubs/ sobre una carpeta nueva que ya publica gartevex.exe
    sealed class OrigenPrueba : IDisposable
    {
        public readonly string Carpeta = Ayuda.Carpeta("publicado");
        public readonly string Url;
        readonly Process p;

        // En las opciones, {puerto} es el del propio origen
        public OrigenPrueba(params string[] opciones)
        {
            // Every origin built here publishes the fake game, so a run always has gartevex.exe to
            // fetch.
            File.Copy(Path.Combine(Ayuda.Bin, "gartevex.exe"), Path.Combine(Carpeta, "gartevex.exe"));
            string puerto = Ayuda.PuertoLibre().ToString();
            Url = "http://127.0.0.1:" + puerto;
            List<string> a = new List<string> { Carpeta, puerto };
            foreach (string o in opciones) a.Add(o.Replace("{puerto}", puerto));
            p = Process.Start(new ProcessStartInfo(Path.Combine(Ayuda.Bin, "Origen.exe"), Opciones.Unir(a)) { UseShellExecute = false, RedirectStandardOutput = true });
            // Origen prints its one line only after HttpListener.Start, so once this read returns,
            // requests can be sent.
            p.StandardOutput.ReadLine();   // escucha ya
        }

        public void Poner(string rel, byte[] datos) { Ayuda.Poner(Carpeta, rel, datos); }
        public byte[] Leer(string rel) { return File.ReadAllBytes(Path.Combine(Carpeta, rel)); }

        public void Dispose()
        {
            // Kill throws if the process has already ended, and that is ignored. The published
            // folder is then deleted.
            try { p.Kill(); } catch { }
            Directory.Delete(Carpeta, true);
        }
    }

    // Contesta cada petición con lo que diga el test
    sealed class ServidorFijo : IDisposable
    {
        readonly HttpListener l = new HttpListener();
        /// <summary>
        /// The port is chosen when the field is initialized, before the constructor adds the
        /// prefix.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + Ayuda.PuertoLibre();

        public ServidorFijo(Action<HttpListenerContext> contestar)
        {
            l.Prefixes.Add(Url + "/");
            l.Start();
            // Requests are served one at a time on a single background thread, which does not keep
            // the test process alive. An exception from contestar is swallowed and the response is
            // still closed. The loop ends when Dispose closes the listener and GetContext throws.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = l.GetContext();
                        try { contestar(c); } catch { }
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public static void Enviar(HttpListenerContext c, byte[] b)
        {
            // The length is set before any byte is written.
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
        }

        public void Dispose() { l.Close(); }
    }
}
