/*
 * Splits a file or stream into content-defined chunks and computes the SHA-256 of each. Trocear
 * reads into a large buffer on the calling thread, asks Corte for each chunk's length, copies the
 * chunk into a pooled buffer and queues it. Two to four worker threads hash the queued chunks,
 * optionally pass them to alTrozo, and store Sha and Len at the chunk's index. After every worker
 * has finished, the start positions recorded by the reader are filled in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AlvoBex
{
    // Un trozo de un archivo instalado
    internal struct TrozoCdc
    {
        public long Pos;
        public int Len;
        public string Sha;
    }

    // Partido por contenido (FastCDC): estable aunque añadan o quiten cosas delante.
    internal sealed class Cdc
    {
        public const string Algoritmo = "fastcdc1";
        public readonly int Medio, Min, Max;
        private readonly ulong maskS, maskL;
        private static readonly ulong[] G = Tabla();

        public Cdc(int medio)
        {
            // bits ends as the floor of log2(medio); for medio 8192 it is 13, giving Min 2048, Max
            // 32768, maskS with 15 spread bits and maskL with 11.
            int bits = 0;
            while ((1 << (bits + 1)) <= medio) bits++;
            // Zero, negative, non-power-of-two values and values below 4096 all throw here.
            if ((1 << bits) != medio || bits < 12) throw new ArgumentException("el tamaño medio debe ser potencia de 2 ≥ 4096");
            Medio = medio; Min = medio / 4; Max = medio * 4;
            maskS = Repartida(bits + 2);   // FastCDC: más difícil cortar antes de lo normal...
            maskL = Repartida(bits - 2);   // ...más fácil cortar si se pasa del medio
        }

        public string Perfil { get { return Algoritmo + ":" + Medio; } }

        public static Cdc DePerfil(string p)
        {
            if (string.IsNullOrEmpty(p)) return null;
            string[] partes = p.Split(':');
            // Only a string of exactly the form "fastcdc1:65536" is accepted; anything else,
            // including a size the constructor rejects, gives null.
            int medio; if (partes.Length != 2 || partes[0] != Algoritmo || !int.TryParse(partes[1], out medio)) return null;
            try { return new Cdc(medio); } catch { return null; }
        }

        static ulong[] Tabla()
        {
            var t = new ulong[256];
            // The table is fixed by this seed, so every run cuts identically; changing any
            // constant here moves every cut point.
            ulong x = 0x5e1a0c0de11aUL;
            for (int i = 0; i < 256; i++)
            {
                x += 0x9e3779b97f4a7c15UL;
                ulong z = x;
                z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
                z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
                t[i] = z ^ (z >> 31);
            }
            return t;
        }

        static ulong Repartida(int k)
        {
            ulong m = 0;
            // Spreads k one-bits evenly over the 64-bit word; k = 4 sets bits 0, 16, 32 and 48.
            for (int i = 0; i < k; i++) m |= 1UL << (i * 64 / k);
            return m;
        }

        /// Longitud del trozo que empieza en b[off], como máximo n.
        public int Corte(byte[] b, int off, int n)
        {
            // A remainder no longer than Min is not searched and becomes one whole chunk.
            if (n <= Min) return n;
            int tope = Math.Min(n, Max);
            int cambio = Math.Min(Medio, tope);
            ulong h = 0;
            // h shifts one bit per byte, so only the last 64 bytes affect it; starting 64 bytes
            // before Min gives the same h as hashing from off.
            int i = Math.Max(0, Min - 64);
            for (; i < Min; i++) h = (h << 1) + G[b[off + i]];
            // Between Min and Medio the mask with more bits makes a cut rarer; the returned length
            // includes the byte that matched.
            for (; i < cambio; i++) { h = (h << 1) + G[b[off + i]]; if ((h & maskS) == 0) return i + 1; }
            for (; i < tope; i++) { h = (h << 1) + G[b[off + i]]; if ((h & maskL) == 0) return i + 1; }
            // With no match, the chunk is min(n, Max) bytes long.
            return tope;
        }

        private sealed class Tarea
        {
            public int Idx;        // orden del trozo
            public byte[] Buf;
            public int Len;
        }

        public List<TrozoCdc> Trocear(string ruta, Action<long> avance)
        {
            using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
                return Trocear(fs, avance, null);
        }

        /// Parte el flujo por lo que diga Corte y calcula el sha de cada trozo.
        /// alTrozo recibe cada trozo cuando sale el sha, desde el hilo que lo calcula;
        /// el buffer solo vive durante la llamada y luego vuelve al montón.
        public List<TrozoCdc> Trocear(Stream fs, Action<long> avance, Action<byte[], int, string> alTrozo)
        {
            var res = new List<TrozoCdc>();

            // For 8 processors this gives 4 workers; for 1 or 2 it gives 2.
            int hilos = Math.Max(2, Math.Min(4, Environment.ProcessorCount - 1));
            var libres = new BlockingCollection<byte[]>();
            // Take below blocks once all hilos*4 buffers are in use, which bounds memory.
            for (int i = 0; i < hilos * 4; i++) libres.Add(new byte[Max]);
            var cola = new BlockingCollection<Tarea>(hilos * 4);
            Exception error = null;
            var trabajadores = new List<Thread>();
            for (int i = 0; i < hilos; i++)
            {
                var t = new Thread(() =>
                {
                    using (var sha = SHA256.Create())
                    {
                        foreach (var tarea in cola.GetConsumingEnumerable())
                        {
                            try {
                                string h = Hex(sha.ComputeHash(tarea.Buf, 0, tarea.Len));
                                if (alTrozo != null) alTrozo(tarea.Buf, tarea.Len, h);
                                // Workers finish out of order, so the list is padded with default
                                // entries and each chunk's slot is set by index.
                                lock (res) { while (res.Count <= tarea.Idx) res.Add(default(TrozoCdc)); var r = res[tarea.Idx]; r.Sha = h; r.Len = tarea.Len; res[tarea.Idx] = r; }
                            } catch (Exception e) { error = e; }
                            libres.Add(tarea.Buf);
                        }
                    }
                }) { IsBackground = true };
                t.Start(); trabajadores.Add(t);
            }

            try
            {
                // The buffer is refilled whenever fewer than Max bytes are pending, so Corte sees
                // either Max bytes or the true end of the stream.
                int cap = Max * 2 + (1 << 20);   // colchón para no cortar trozos por el buffer
                byte[] buf = new byte[cap];
                int hasta = 0, inicio = 0, idx = 0;
                long posicion = 0;
                bool fin = false;
                var ini = new List<long>();
                while (true)
                {
                    if (!fin && hasta - inicio < Max)
                    {
                        if (inicio > 0) { Buffer.BlockCopy(buf, inicio, buf, 0, hasta - inicio); hasta -= inicio; inicio = 0; }
                        while (!fin && hasta < cap)
                        {
                            int l = fs.Read(buf, hasta, cap - hasta);
                            if (l <= 0) fin = true; else { hasta += l; if (avance != null) avance(l); }
                        }
                    }
                    int pend = hasta - inicio;
                    // An empty stream returns an empty list.
                    if (pend <= 0) break;
                    int n = Corte(buf, inicio, pend);
                    if (error != null) throw error;
                    var copia = libres.Take();   // vuelve a los libres cuando se ha calculado el sha
                    Buffer.BlockCopy(buf, inicio, copia, 0, n);
                    ini.Add(posicion);
                    cola.Add(new Tarea { Idx = idx++, Buf = copia, Len = n });
                    inicio += n; posicion += n;
                }
                // Ends each worker's consuming loop; Join then ensures every result has been
                // stored before positions are added.
                cola.CompleteAdding();
                foreach (var t in trabajadores) t.Join();
                if (error != null) throw error;
                // Positions come from ini, which the reader filled in chunk order.
                for (int i = 0; i < res.Count; i++) { var r = res[i]; r.Pos = ini[i]; res[i] = r; }
                return res;
            }
            finally { cola.CompleteAdding(); }
        }

        /// <summary>
        /// Lowercase hex, two digits per byte.
        /// </summary>
        public static string Hex(byte[] b)
        { var s = new StringBuilder(b.Length * 2); foreach (byte x in b) s.Append(x.ToString("x2")); return s.ToString(); }
    }
}
