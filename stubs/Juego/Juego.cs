// Stand-in for the game, gartevex.exe, which can't be had here. It is no game: it writes its
// working folder and then its arguments, one a line, to juego.txt in its working folder, and ends.
using System;
using System.IO;

static class Juego
{
    static void Main(string[] args)
    {
        var lineas = new System.Collections.Generic.List<string> { Environment.CurrentDirectory };
        lineas.AddRange(args);
        File.WriteAllLines("juego.txt", lineas);
    }
}
