// Stand-in for the DordeRel game client (bin/client.exe), a separate program this project does not
// have. When started, it writes one line naming its working directory into client-started.txt in that
// directory, so a run can see where the launcher started it, and exits.
using System;
using System.IO;

class Client
{
    static void Main()
    {
        File.WriteAllText("client-started.txt", Environment.CurrentDirectory + Environment.NewLine);
    }
}
