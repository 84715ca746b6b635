// Stand-in for the game client executable (口子编年史.exe), which is an outside program.
// Built with: mcs -out:口子编年史.exe stubs/KzClient.cs
// It writes client_started.txt, holding its current directory, into its working folder.
using System.IO;

static class KzClient
{
    static void Main()
    {
        File.WriteAllText("client_started.txt", Directory.GetCurrentDirectory());
    }
}
