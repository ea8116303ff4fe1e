// Stand-in for the game client's launcher, which the installer opens after an install: it writes
// its working folder into started.txt in that folder and exits.
using System;
using System.IO;

static class Launcher {
    static void Main() { File.WriteAllText("started.txt", Environment.CurrentDirectory); }
}
