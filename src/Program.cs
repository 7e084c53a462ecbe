using System;
using System.IO;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // A start at sign-in passes --background and only puts the icon in the tray.
        TelnoDex.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app"),
            Array.IndexOf(args, "--background") >= 0);
    }
}
