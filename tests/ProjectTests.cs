using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class ProjectTests
{
    [Fact]
    public void OpeningAProjectReadsItBackAndReloadsItsDecks()
    {
        var editor = Help.Editor(Help.Folder());
        editor.PlaceAt(0, 1, 1, false, false);
        string path = Path.Combine(Help.Folder(), "mix.djhsong");
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Save project").PerformClick(), path);
        Assert.True(File.Exists(path));

        var other = Program.Open(new string[0]);
        other.Show();
        var said = Help.Answering(DialogResult.OK, () => Help.Button(other, "Open project...").PerformClick(), path);
        Assert.Empty(said);
        Assert.Single(other.Project.Notes);
        Assert.NotNull(other.Stem(0));
        Assert.NotNull(other.Stem(1));
    }
}
