using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlvoBex
{
    /// Acceso directo del escritorio (icono de GARTEVEX) y acceso en el menú Inicio. Se
    /// crea una vez en cada carpeta del juego (se recuerda en "gartevex_accesos.txt" para
    /// no repetirse y para no volver si el jugador lo borra).
    /// También incluye desinstalar: solo sobre una carpeta que de verdad sea el juego
    /// y con confirmación.
    internal static class Accesos
    {
        /// <summary>
        /// Used as the Start-menu folder name and in the names and descriptions of the shortcuts.
        /// </summary>
        public const string Nombre = "GARTEVEX 星";
        const string Marca = "gartevex_accesos.txt";

        // La carpeta real del escritorio (aunque esté redirigida a OneDrive).
        static string Escritorio()
        {
            string forzado = Environment.GetEnvironmentVariable("GARTEVEX_ESCRITORIO");
            if (!string.IsNullOrWhiteSpace(forzado)) return forzado;
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        static string CarpetaInicio()
        {
            string forzado = Environment.GetEnvironmentVariable("GARTEVEX_INICIO");
            string raizMenu = !string.IsNullOrWhiteSpace(forzado)
                ? forzado : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            return Path.Combine(raizMenu, Nombre);
        }

        /// <summary>
        /// Returns true only when all three shortcuts were written by this call. It returns false
        /// both when the marker already holds this exact folder and on any failure. forzar skips
        /// the marker check.
        /// </summary>
        public static bool CrearSiFaltan(string raiz, string exeLanzador, bool forzar = false)
        {
            try
            {
                string marca = Path.Combine(raiz, Marca);
                string hecho = File.Exists(marca) ? File.ReadAllText(marca).Trim() : "";
                // The registry entry is refreshed on every call, before the marker check, so it
                // follows the folder even when the shortcuts are not recreated.
                Instalacion.Anotar(raiz);
                // The marker stores the folder path. After the game is moved the text no longer
                // matches, so the shortcuts are made again for the new place.
                if (!forzar && string.Equals(hecho, raiz, StringComparison.OrdinalIgnoreCase)) return false;

                // El icono se toma del juego si está; si no, del lanzador.
                string destino = File.Exists(Path.Combine(raiz, "gartevex.exe"))
                    ? Path.Combine(raiz, "gartevex.exe") : exeLanzador;
                string inicio = CarpetaInicio();
                Directory.CreateDirectory(inicio);
                // The non-short-circuit & makes sure all three shortcuts are attempted even if an
                // earlier one fails.
                bool ok =
                    Crear(Path.Combine(Escritorio(), Nombre + ".lnk"), exeLanzador, "", raiz, destino, Nombre) &
                    Crear(Path.Combine(inicio, Nombre + ".lnk"), exeLanzador, "", raiz, destino, Nombre) &
                    Crear(Path.Combine(inicio, Textos.Get("acc_desinstalar") + " " + Nombre + ".lnk"),
                          exeLanzador, "--desinstalar", raiz, destino, Textos.Get("acc_desinstalar") + " " + Nombre);
                // The marker is written only when all three succeeded, so a partial failure is
                // retried on the next call.
                if (ok) File.WriteAllText(marca, raiz);
                return ok;
            }
            catch (Exception e) { Anotar(raiz, e); return false; }   // no impide jugar
        }

        static void Anotar(string que, Exception e)
        {
            try {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "alvobex.log"),
                    "accesos: " + que + ": " + e.GetType().Name + ": " + (e.InnerException ?? e).Message + "\r\n");
            } catch { }
        }

        // Archivo .lnk escrito directamente (COM ShellLink), sin depender de scripting
        // del sistema, que a veces está bloqueado por políticas de empresa.
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }

        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// Returns true only if the .lnk exists after saving. Any COM or file error is logged and
        /// gives false.
        /// </summary>
        static bool Crear(string lnk, string destino, string argumentos, string carpetaTrabajo, string icono, string descripcion)
        {
            object shellLink = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                shellLink = new ShellLink();
                IShellLinkW sl = (IShellLinkW)shellLink;
                sl.SetPath(destino);
                sl.SetArguments(argumentos ?? "");
                sl.SetWorkingDirectory(carpetaTrabajo);
                sl.SetIconLocation(icono, 0);
                sl.SetDescription(descripcion);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink).Save(lnk, true);
                return File.Exists(lnk);
            }
            catch (Exception e) { Anotar(lnk, e); return false; }   // si el sistema lo bloquea, no pasa nada
            finally { try { if (shellLink != null) Marshal.ReleaseComObject(shellLink); } catch { } }
        }

        // Borra los accesos de GARTEVEX (escritorio y menú Inicio). El resto de archivos lo hace otro proceso.
        public static void QuitarAccesos()
        {
            try { string f = Path.Combine(Escritorio(), Nombre + ".lnk"); if (File.Exists(f)) File.Delete(f); } catch { }
            // This removes the whole Start-menu folder, the uninstall shortcut included. Each
            // deletion has its own try, so one failing does not stop the other.
            try { string c = CarpetaInicio(); if (Directory.Exists(c)) Directory.Delete(c, true); } catch { }
        }

        /// <summary>¿Es una carpeta que nunca debe usarse de instalación?</summary>
        public static bool EsCarpetaEspecial(string raiz)
        {
            // After trimming, "C:\" becomes "c:", two characters, so any drive root has 3
            // characters or fewer.
            string n = Path.GetFullPath(raiz).TrimEnd('\\').ToLowerInvariant();
            if (n.Length <= 3) return true;   // raíz de una unidad
            foreach (var sf in new[] {
                Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments,
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos })
            {
                string p = Environment.GetFolderPath(sf);
                // Folders that do not exist on this system come back empty and are skipped.
                if (!string.IsNullOrEmpty(p) && string.Equals(Path.GetFullPath(p).TrimEnd('\\'), n, StringComparison.OrdinalIgnoreCase)) return true;
            }
            string descargas = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return string.Equals(Path.GetFullPath(descargas).TrimEnd('\\'), n, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Parece una carpeta del juego: trae sello propio.</summary>
        public static bool EsCarpetaDelJuego(string raiz)
        {
            if (Directory.Exists(Path.Combine(raiz, "gartevex_Data"))) return true;
            string exe = Path.Combine(raiz, "gartevex.exe");
            // gartevex.exe counts only when it is not the running launcher itself, so starting a
            // launcher under that name does not mark its own folder as the game.
            return File.Exists(exe) && !string.Equals(Path.GetFullPath(exe), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase);
        }

        static bool JuegoAbierto(string raiz)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName("gartevex"))
                    using (p)
                    {
                        // The trailing backslash keeps "C:\Juegos\GARTEVEX2" from matching the folder
                        // "C:\Juegos\GARTEVEX".
                        try { if (p.MainModule.FileName.StartsWith(raiz.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true; }
                        catch { return true; }   // si no se puede leer, se asume que es ella
                    }
            }
            catch { }
            // If the process list itself cannot be read, the game is taken as closed.
            return false;
        }

        // 0 desinstalado, 1 cancelado, 4 carpeta no segura o que no parece el juego, 5 está abierto
        public static int Desinstalar(string raiz)
        {
            // With GARTEVEX_DESINSTALAR_SI=1 every dialog is skipped, including the yes/no
            // confirmation.
            bool silencioso = Environment.GetEnvironmentVariable("GARTEVEX_DESINSTALAR_SI") == "1";
            // The checks below and the removal all work on this one full, trimmed form.
            raiz = Path.GetFullPath(raiz).TrimEnd('\\');

            if (EsCarpetaEspecial(raiz) || !EsCarpetaDelJuego(raiz))
            {
                if (!silencioso) MessageBox.Show(Textos.Get("des_noseguro") + "\r\n\r\n" + raiz, "GARTEVEX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 4;
            }
            if (JuegoAbierto(raiz))
            {
                if (!silencioso) MessageBox.Show(Textos.Get("des_abierto"), "GARTEVEX", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 5;
            }
            // The default button is No, so pressing Enter cancels.
            if (!silencioso && MessageBox.Show(string.Format(Textos.Get("des_pregunta"), raiz),
                    "GARTEVEX", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return 1;

            QuitarAccesos();
            // Un proceso suelto lo borra todo una vez nos vamos; va sin ventana y desde
            // el padre, para no quedarse dentro de la carpeta que quiere quitar.
            string padre = Path.GetDirectoryName(raiz) ?? Path.GetTempPath();
            // The first ping waits about three seconds for this process to exit. If the folder is
            // still there, it waits about six more and tries once again.
            string guion = "ping -n 4 127.0.0.1 >nul & rd /s /q \"%GARTEVEX_BORRAR%\" & if exist \"%GARTEVEX_BORRAR%\" (ping -n 7 127.0.0.1 >nul & rd /s /q \"%GARTEVEX_BORRAR%\")";
            var inicio = new ProcessStartInfo("cmd.exe", "/s /c \"" + guion + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false,
                WorkingDirectory = padre, WindowStyle = ProcessWindowStyle.Hidden
            };
            // The folder goes through an environment variable, not inside the command text, so
            // spaces or quotes in the path do not change how cmd parses the line.
            inicio.EnvironmentVariables["GARTEVEX_BORRAR"] = raiz;
            Process.Start(inicio);
            if (!silencioso) MessageBox.Show(Textos.Get("des_hecho"), "GARTEVEX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // 0 means the removal was started. The folder still exists when this returns.
            return 0;
        }
    }
}
