// Stand-in for ZalneRel_CAD.exe, the CAD application that the installer installs and starts.
// That application is a whole host program and is not rebuilt here: this exe only leaves a sign
// that it was started, a line with its working folder and arguments in ZalneRel_CAD.started there.
using System;
using System.IO;

static class StandIn
{
    static void Main(string[] args)
    {
        File.AppendAllText("ZalneRel_CAD.started", Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
