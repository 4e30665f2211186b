// Stand-in for the Windows shell's WScript.Shell object, which this machine lacks. Under Mono,
// Interaction.CreateObject("WScript.Shell") creates this class from the installer's folder. It
// has only what MakeShortcut uses; a link it saves is a text file of the target, the working
// folder and the description, one a line.
using System.IO;
using System.Runtime.InteropServices;

namespace WScriptShell
{
    [ProgId("WScript.Shell")]
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public class Shortcut
    {
        private readonly string path;

        public Shortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }

        // Like the real one, it creates no missing folder.
        public void Save()
        {
            File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, Description });
        }
    }
}
