// Oyun istemcisi yerine (stubs): çalıştığını, çalışma klasörünü ve argümanlarını oradaki oyun_calisti.txt'ye yazar.
using System;
using System.IO;

static class Oyun
{
    static void Main(string[] args)
    {
        File.AppendAllText("oyun_calisti.txt", "calisti " + Environment.CurrentDirectory + " " + string.Join(" ", args) + "\n");
    }
}
