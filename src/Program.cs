using System;
using System.IO;
using System.Windows.Forms;

// The start: the folders come from the command line, each optional, in this order - the custom
// songs folder, the game's folder (the one holding DISC0.IMG), the first game's custom songs
// folder, the first game's folder, the venue tools' folder.
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(Open(args));
    }

    // The editor with what it leaves to its creator set from the command line.
    internal static SongEditorForm Open(string[] args)
    {
        Func<int, string> arg = i => i < args.Length && args[i] != "" ? args[i] : null;
        var editor = new SongEditorForm(arg(0) ?? Environment.CurrentDirectory, arg(1));
        string djh1Songs = arg(2), djh1Game = arg(3);
        // Null when the first game's songs folder wasn't given or isn't there: Export says so.
        editor.Djh1SongsDir = () => djh1Songs != null && Directory.Exists(djh1Songs) ? djh1Songs : null;
        // The venue view lists the first game's venues only when its folder was given.
        if (djh1Game != null) editor.Djh1X360 = () => djh1Game;
        editor.ToolsDir = arg(4) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
        return editor;
    }
}
