/*
 * Exports one tap from an editor whose songs folder came from the command line, with no message
 * box shown, and checks the files land under My mix/DJH2/CS_MYMIX with the two info files beside
 * that folder.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheEditorExportsIntoTheCustomSongsFolderGivenOnTheCommandLine()
    {
        string songs = Help.Folder();
        var editor = Help.Editor(songs);
        editor.PlaceAt(0, 2, 1, false, false);
        var said = Help.Answering(DialogResult.OK, () => Help.Button(editor, "Export song...").PerformClick());
        Assert.Empty(said);
        string song = Path.Combine(songs, "My mix", "DJH2", "CS_MYMIX");
        foreach (string f in new[] { "DJ.fsb", "DJ_Expert.xmk", "Visual_Markup.xmk" })
            Assert.True(File.Exists(Path.Combine(song, f)), f);
        Assert.True(File.Exists(Path.Combine(songs, "My mix", "DJH2", "Info for TRAC.csv")));
        Assert.True(File.Exists(Path.Combine(songs, "My mix", "DJH2", "Info for TrackListing.xml")));
        editor.Close();
    }
}
