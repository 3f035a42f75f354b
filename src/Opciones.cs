using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlvoBex
{
    /// Lo que pide la línea de órdenes. Lo que el lanzador no entiende es del juego.
    internal sealed class Opciones
    {
        // El servidor de descargas del juego; GARTEVEX_ORIGEN lo cambia
        public const string OrigenPorDefecto = "https://descargas.gartevex.com";

        public bool SoloComprobar, Verificar, Desinstalar, YaReemplazado;
        public int PidReemplazado;
        public readonly List<string> ParaJuego = new List<string>();
        public readonly List<string> ArgsOriginalesSinReemplazar = new List<string>();
        public string RutaPropia = Path.GetFullPath(typeof(Opciones).Assembly.Location);
        public string Origen;

        public Opciones(string[] args)
        {
            string origen = Environment.GetEnvironmentVariable("GARTEVEX_ORIGEN");
            Origen = string.IsNullOrWhiteSpace(origen) ? OrigenPorDefecto : origen.Trim().TrimEnd('/');
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // --reemplazar PID lo pone el lanzador viejo y no se vuelve a pasar
                if (a == "--reemplazar" && i + 1 < args.Length && int.TryParse(args[i + 1], out PidReemplazado)) { YaReemplazado = true; i++; continue; }
                if (a == "--comprobar") SoloComprobar = true;
                else if (a == "--verificar") Verificar = true;
                else if (a == "--desinstalar") Desinstalar = true;
                else ParaJuego.Add(a);
                ArgsOriginalesSinReemplazar.Add(a);
            }
        }

        /// <summary>
        /// One command line that gives the started process the same list back. An argument with a
        /// space, tab or quote goes in quotes; backslashes before a quote are doubled.
        /// </summary>
        public static string Unir(IEnumerable<string> args)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { sb.Append(a); continue; }
                sb.Append('"');
                int barras = 0;
                foreach (char c in a)
                {
                    if (c == '\\') { barras++; continue; }
                    if (c == '"') sb.Append('\\', barras * 2 + 1);
                    else sb.Append('\\', barras);
                    sb.Append(c);
                    barras = 0;
                }
                sb.Append('\\', barras * 2).Append('"');
            }
            return sb.ToString();
        }
    }
}
