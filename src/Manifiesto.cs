using System;
using System.Collections.Generic;

namespace AlvoBex
{
    sealed class Entrada
    {
        public string Ruta;
        public long Bytes;
        public string Sha;            // bytes del archivo tal cual están
        /// <summary>
        /// Same form as Cdc.Perfil, for example "fastcdc1:8192". Cdc.DePerfil gives null when it
        /// cannot read it.
        /// </summary>
        public string Cdc;            // perfil del partido por contenido del archivo
        public List<TrozoMan> Trozos;
    }

    // Un trozo de la lista del manifiesto
    sealed class TrozoMan
    {
        public string Sha;            // sha256 del trozo sin comprimir
        public int Len;               // bytes sin comprimir
        public int Comp;              // bytes comprimidos: lo que cruza la red
    }

    sealed class Manifiesto
    {
        public string Version = "";      // la que describe estos mismos archivos
        public long LanzadorBytes;
        public string LanzadorSha = "";
        public string LanzadorVersion = "";
        public string Cdn = "";
        public List<Entrada> Archivos = new List<Entrada>();
    }
}
