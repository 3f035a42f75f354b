/*
 * Holds every Spanish string shown to the player: a fixed table read by short key, plus builders
 * for percentages, download progress and a disk-space message. Each builder returns a finished
 * string, while some table entries still carry a {0} placeholder for the caller to fill. Every
 * number is formatted with one fixed culture, so the output is the same on any machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlvoBex
{
    /// Los textos que ve el jugador.
    internal static class Textos
    {
        /// <summary>
        /// Used for every number formatted here, so the group and decimal separators are those of
        /// es-ES whatever the machine's current culture is.
        /// </summary>
        public static readonly CultureInfo Cultura = new CultureInfo("es-ES");

        /// <summary>
        /// Key to text. The entries des_pregunta, ins_espacio and ins_ya contain {0}, and Get
        /// returns them unformatted, so their callers must apply string.Format themselves.
        /// </summary>
        static readonly Dictionary<string, string> t = new Dictionary<string, string>
        {
            { "buscando", "Buscando actualizaciones…" },
            { "sinred", "Sin red: se juega con lo que ya hay en el disco" },
            { "errordesc", "No se pudo completar la descarga: se juega con lo que ya está bien" },
            { "lanzador", "Actualizando el lanzador…" },
            { "verificando", "Comprobando los archivos…" },
            { "descargando", "Descargando…" },
            { "calculando", "Calculando lo que hay que bajar…" },
            { "montando", "Montando con lo que ya está instalado…" },
            { "instalando", "Instalando…" },
            { "iniciando", "Iniciando GARTEVEX…" },
            { "falta", "Falta gartevex.exe: hace falta conexión para descargar el juego" },
            { "cola", "Servidor ocupado: esperando turno para descargar…" },
            { "cerrar", "GARTEVEX está abierto. Ciérralo para actualizar y pulsa Reintentar." },
            { "alescrib", "No se puede escribir un archivo del juego. Cierra lo que lo use y pulsa Reintentar." },
            { "pocoespacio", "Poco espacio: se borra el archivo viejo para bajarlo entero" },
            { "acc_desinstalar", "Desinstalar" },
            { "des_noseguro", "Esta carpeta no parece la de GARTEVEX: no se borra." },
            { "des_abierto", "GARTEVEX está abierto. Ciérralo antes de desinstalar." },
            { "des_pregunta", "¿Desinstalar GARTEVEX y borrar la carpeta?\r\n\r\n{0}" },
            { "des_hecho", "GARTEVEX se ha desinstalado. La carpeta se borra en unos segundos." },
            { "ins_titulo", "Instalar GARTEVEX" },
            { "ins_donde", "¿Dónde quieres instalar el juego? El lanzador se copia allí y descarga el resto." },
            { "ins_cambiar", "Cambiar…" },
            { "ins_instalar", "Instalar" },
            { "ins_cancelar", "Cancelar" },
            { "ins_elegir", "Elige dónde instalar GARTEVEX (dentro se crea la carpeta GARTEVEX)." },
            { "ins_espacio", "Espacio libre: {0}" },
            { "ins_poco", "Se recomiendan al menos 30 GB." },
            { "ins_ya", "GARTEVEX ya está instalado en:\r\n{0}\r\n\r\nSí: abrirlo · No: instalar en otra carpeta · Cancelar: jugar desde aquí" },
            { "ins_especial", "Esa carpeta no sirve para instalar el juego. Elige otra." },
            { "ins_noescribe", "No se puede escribir en esa carpeta." },
            { "ins_fallo", "No se pudo instalar." },
        };

        /// Una clave desconocida se devuelve tal cual.
        public static string Get(string clave)
        {
            string s;
            // On a miss the key itself comes back, so an unknown key shows on screen instead of
            // throwing. A null key still throws, because Dictionary rejects null keys.
            return t.TryGetValue(clave, out s) ? s : clave;
        }

        /// <summary>
        /// pct is neither clamped nor checked: 42 gives "Comprobando… 42 %", and 130 or -5 would be
        /// shown as they are.
        /// </summary>
        public static string Comprobando(int pct) { return "Comprobando… " + pct + " %"; }
        public static string Analizando(int pct) { return "Analizando lo instalado… " + pct + " %"; }
        public static string Montando(int pct) { return "Montando… " + pct + " %"; }

        /// "hecho / total MB", la velocidad si pasa de 0 y lo que queda si segundos ≥ 0.
        public static string Progreso(long hechoMb, long totalMb, double mbPorSegundo, double segundos, bool trozos)
        {
            // Megabyte counts are grouped by the culture: 1234 and 5000 give "1.234 / 5.000 MB".
            string s = hechoMb.ToString("N0", Cultura) + " / " + totalMb.ToString("N0", Cultura) + " MB";
            // One decimal with a comma, so 12.34 gives " · 12,3 MB/s". A speed of 0 or below adds
            // nothing.
            if (mbPorSegundo > 0) s += " · " + mbPorSegundo.ToString("0.0", Cultura) + " MB/s";
            if (segundos >= 0)
            {
                // Rounding up means 0.2 s shows as "1 s", not "0 s". Exactly 0 shows "quedan 0 s".
                // Any negative value means unknown and adds nothing.
                long q = (long)Math.Ceiling(segundos);
                // There are three ranges, and each drops the smallest unit. 3725 s gives "1 h 2
                // min", because the 5 s are lost. 125 s gives "2 min 5 s", and 59 s gives "59 s".
                // Here q % 3600 / 60 evaluates left to right, so it gives whole minutes of the
                // leftover hour.
                s += " · quedan " + (q >= 3600 ? q / 3600 + " h " + q % 3600 / 60 + " min" : q >= 60 ? q / 60 + " min " + q % 60 + " s" : q + " s");
            }
            return trozos ? s + " · por trozos" : s;
        }

        public static string SinEspacio(long necesarioMb, long libreMb)
        {
            // For example, 2048 and 512 give "Sin espacio: hacen falta 2.048 MB y hay 512 MB
            // libres".
            return "Sin espacio: hacen falta " + necesarioMb.ToString("N0", Cultura) + " MB y hay " + libreMb.ToString("N0", Cultura) + " MB libres";
        }
    }
}
