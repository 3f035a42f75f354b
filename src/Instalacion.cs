using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlvoBex
{
    /// La carpeta de instalación, dónde se recuerda en el registro y la copia del
    /// lanzador a ella.
    internal static class Instalacion
    {
        public const string NombreLanzador = "AlvoBex.exe";

        // Por debajo de este espacio libre se avisa.
        const long EspacioRecomendado = 30L << 30;

        /// <summary>
        /// True for a folder with the game's marks, with any of the launcher's own files, or simply
        /// named GARTEVEX unless it is a special folder.
        /// </summary>
        public static bool CarpetaPropia(string raiz)
        {
            if (Accesos.EsCarpetaDelJuego(raiz)) return true;
            // El lanzador también reconoce su propio rastro, aunque el sello se perdiese.
            foreach (string f in new[] { "alvobex.log", "alvobex.json", "gartevex_accesos.txt" })
                if (File.Exists(Path.Combine(raiz, f))) return true;
            // Una carpeta llamada GARTEVEX cuenta, salvo que sea una carpeta especial.
            try { return string.Equals(new DirectoryInfo(raiz).Name, "GARTEVEX", StringComparison.OrdinalIgnoreCase) && !Accesos.EsCarpetaEspecial(raiz); }
            catch { return false; }
        }

        public static string CarpetaPorDefecto()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GARTEVEX");
        }

        const string ClaveRegistro = @"Software\GARTEVEX";

        /// Recuerda en el registro la carpeta de instalación.
        public static void Anotar(string raiz)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClaveRegistro))
                    k.SetValue("Carpeta", raiz);
            }
            catch { }   // no impide nada
        }

        /// La carpeta anotada en el registro, si aún tiene el lanzador.
        static string Instalada()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ClaveRegistro))
                {
                    string c = (k == null ? null : k.GetValue("Carpeta") as string);
                    // The registry value is ignored unless the launcher file still exists there,
                    // so a deleted install is not offered.
                    return (!string.IsNullOrEmpty(c) && File.Exists(Path.Combine(c, NombreLanzador))) ? c : null;
                }
            }
            catch { return null; }
        }

        // Abrir ya dejó la copia instalada: a este proceso no le queda nada que hacer
        public static bool Abierto;

        /// <returns>0 sigue hacia el juego; cualquier otra cosa termina aquí.</returns>
        public static int Ofrecer(string exePropio, string argumentos)
        {
            // Con GARTEVEX_INSTALAR_EN se instala en esa carpeta sin preguntar.
            string carpetaPorOrden = Environment.GetEnvironmentVariable("GARTEVEX_INSTALAR_EN");
            // GARTEVEX_INSTALAR_EN skips both the "already installed" question and the window. Return
            // codes: 0 continue, 3 unsuitable folder, 1 failure.
            bool porOrden = !string.IsNullOrWhiteSpace(carpetaPorOrden);
            string carpeta;
            if (porOrden)
            {
                carpeta = carpetaPorOrden.Trim();
            }
            else
            {
                // Si ya hay una copia instalada, se ofrece abrirla.
                string ya = Instalada();
                if (ya != null)
                {
                    var r = MessageBox.Show(string.Format(Textos.Get("ins_ya"), ya), "GARTEVEX", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                    // Cancel goes on to the game from where it runs now. No falls through to the
                    // install window.
                    if (r == DialogResult.Cancel) return 0;
                    if (r == DialogResult.Yes) return Abrir(Path.Combine(ya, NombreLanzador), ya, argumentos);
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var v = new VentanaInstalar(CarpetaPorDefecto()))
                {
                    if (v.ShowDialog() != DialogResult.OK) return 0;
                    carpeta = v.Carpeta;
                }
            }
            try
            {
                // The trimmed full path lets propio compare directly with the full path of
                // exePropio.
                carpeta = Path.GetFullPath(carpeta).TrimEnd('\\');
                Directory.CreateDirectory(carpeta);
                string mal = Ubicacion.Motivo(carpeta);
                // A non-empty result of Ubicacion.Motivo is used as a Textos key for the message.
                if (mal.Length > 0 || Accesos.EsCarpetaEspecial(carpeta))
                {
                    MessageBox.Show((mal.Length > 0 ? Textos.Get(mal) : Textos.Get("ins_especial")) + "\r\n\r\n" + carpeta,
                        "GARTEVEX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 3;
                }
                // Se copia el lanzador a la carpeta, salvo que ya se ejecute desde ahí.
                string propio = Path.Combine(carpeta, NombreLanzador);
                if (!string.Equals(Path.GetFullPath(exePropio), propio, StringComparison.OrdinalIgnoreCase))
                    File.Copy(exePropio, propio, true);
                return Abrir(propio, carpeta, argumentos);
            }
            catch (Exception e)
            {
                MessageBox.Show(Textos.Get("ins_fallo") + "\r\n\r\n" + e.Message, "GARTEVEX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Always returns 0, whether or not the copy is started.
        /// </summary>
        static int Abrir(string exe, string carpeta, string argumentos)
        {
            Abierto = true;
            // El instalador se limita a dejar la copia lista, para preparar un paquete
            // o comprobarlo sin que salga el lanzador en medio.
            if (Environment.GetEnvironmentVariable("GARTEVEX_INSTALAR_SIN_ABRIR") == "1") return 0;
            Process.Start(new ProcessStartInfo { FileName = exe, Arguments = argumentos ?? "", WorkingDirectory = carpeta, UseShellExecute = false });
            return 0;
        }

        /// Bytes libres en la unidad de la carpeta, o -1 si no se puede.
        public static long Libre(string carpeta)
        {
            // Only the root is used, so the folder does not need to exist yet.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta))).AvailableFreeSpace; }
            catch { return -1L; }
        }

        /// <summary>
        /// 30L &lt;&lt; 30 is 30 GiB, which is 32,212,254,720 bytes. An unknown free space (-1)
        /// gives false, so no warning appears.
        /// </summary>
        public static bool PocoEspacio(string carpeta)
        {
            long l = Libre(carpeta);
            return l >= 0 && l < EspacioRecomendado;
        }
    }

    // Ventana para elegir la carpeta de instalación, con aviso del espacio libre.
    internal sealed class VentanaInstalar : Form
    {
        /// <summary>
        /// ruta is read-only, so Carpeta changes only through the folder picker.
        /// </summary>
        public string Carpeta { get { return ruta.Text; } }
        readonly TextBox ruta = new TextBox();
        readonly Label espacio = new Label();

        public VentanaInstalar(string porDefecto)
        {
            Text = "GARTEVEX";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 236);
            BackColor = Color.FromArgb(20, 23, 28); ForeColor = Color.FromArgb(230, 233, 238);
            Font = new Font("Segoe UI", 9.5f);

            var titulo = new Label { Text = Textos.Get("ins_titulo"), Font = new Font("Segoe UI", 16f), AutoSize = true, Location = new Point(22, 16) };
            var pregunta = new Label { Text = Textos.Get("ins_donde"), AutoSize = false, Location = new Point(24, 64), Size = new Size(472, 40) };
            ruta.SetBounds(24, 108, 368, 26); ruta.Text = porDefecto; ruta.ReadOnly = true;
            ruta.BackColor = Color.FromArgb(34, 38, 46); ruta.ForeColor = ForeColor; ruta.BorderStyle = BorderStyle.FixedSingle;
            var cambiar = Boton(Textos.Get("ins_cambiar"), 400, 106, 96, false);
            espacio.SetBounds(24, 140, 472, 34); espacio.ForeColor = Color.FromArgb(154, 163, 175); espacio.Font = new Font("Segoe UI", 8.5f);
            var instalar = Boton(Textos.Get("ins_instalar"), 296, 186, 112, true);
            var cancelar = Boton(Textos.Get("ins_cancelar"), 416, 186, 80, false);

            cambiar.Click += (s, e) =>
            {
                // La carpeta que se escoge en la ventana suele ser "Documentos" o
                // "Disco local (D:)", así que GARTEVEX va un nivel más abajo, dentro de la
                // que ha escogido.
                var f = new FolderBrowserDialog { Description = Textos.Get("ins_elegir"), ShowNewFolderButton = true };
                using (f)
                {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    string p = f.SelectedPath;
                    // A drive root keeps its '\': "D:" alone would name the drive's current folder.
                    if (p != Path.GetPathRoot(p)) p = p.TrimEnd('\\');
                    // A chosen folder already named GARTEVEX is kept as it is, so it is not nested
                    // twice.
                    if (!string.Equals(Path.GetFileName(p), "GARTEVEX", StringComparison.OrdinalIgnoreCase))
                        p = Path.Combine(p, "GARTEVEX");
                    ruta.Text = p;
                    Actualizar();
                }
            };
            instalar.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            cancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            AcceptButton = instalar; CancelButton = cancelar;
            Controls.AddRange(new Control[] { titulo, pregunta, ruta, cambiar, espacio, instalar, cancelar });
            // Shows the free space for the default folder before anything is chosen.
            Actualizar();
        }

        void Actualizar()
        {
            long l = Instalacion.Libre(ruta.Text);
            // l >> 30 truncates to whole GiB, so 32,212,254,719 bytes shows as 29 GB.
            string txt = l >= 0 ? (l >> 30).ToString("N0", Textos.Cultura) + " GB" : "?";
            espacio.Text = string.Format(Textos.Get("ins_espacio"), txt) + (Instalacion.PocoEspacio(ruta.Text) ? "  " + Textos.Get("ins_poco") : "");
            espacio.ForeColor = Instalacion.PocoEspacio(ruta.Text) ? Color.FromArgb(224, 160, 90) : Color.FromArgb(154, 163, 175);
        }

        Button Boton(string texto, int x, int y, int ancho, bool principal)
        {
            return new Button
            {
                Text = texto, FlatStyle = FlatStyle.Flat, Location = new Point(x, y), Size = new Size(ancho, 32),
                Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Color.FromArgb(79, 143, 203) },
                BackColor = principal ? Color.FromArgb(79, 143, 203) : Color.FromArgb(34, 38, 46),
                ForeColor = principal ? Color.White : ForeColor
            };
        }
    }
}
