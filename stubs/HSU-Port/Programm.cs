// Stand-in for HSU-Port, the program that the setup installs (another product, not part of this project).
// It only shows that it was started: it adds a line with its working folder to gestartet.txt there.
using System;
using System.IO;

namespace HsuPort
{
    internal static class Programm
    {
        private static void Main()
        {
            File.AppendAllText("gestartet.txt", Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
