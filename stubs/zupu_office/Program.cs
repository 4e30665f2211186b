// Stand-in for zupu_office.exe, the product's main program, which is another program and not
// here. The installer packs it as the payload and starts it; it only records where it was started.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        File.AppendAllText("started.txt", "zupu_office started in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
