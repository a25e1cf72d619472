/*
 * Drives the freestyle sounds dialog through its grid. Row 1 is the first red sound and row 5 the
 * blue freestyle scratch. Column 0 holds the Play button, 1 the moment, 2 the source choice, 4 the
 * length and 5 the Auto box. Help.Answering's fill callback runs while the dialog is open and
 * decides how it closes.
 */
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class FreestyleSoundTests
{
    [Fact]
    public void EachSampleComesFromAMomentOfTheSongOrAFile()
    {
        var editor = Help.Editor(Help.Folder());
        string wav = Path.Combine(Help.Folder(), "horn.wav");
        string heard = null;
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Freestyle sounds...").PerformClick(), fill: form =>
        {
            var grid = Help.All(form).OfType<TableLayoutPanel>().First();
            System.Func<int, int, Control> cell = (col, row) => grid.GetControlFromPosition(col, row);
            // the first red sound: 12.5 s into the song, a second long, heard with its Play button
            cell(1, 1).Controls.OfType<NumericUpDown>().First().Value = 12.5M;
            ((NumericUpDown)cell(4, 1)).Value = 1;
            cell(0, 1).Controls.OfType<Button>().First().PerformClick();
            // Mci reports the preview position in milliseconds, so 12.5 s reads as 12500 or a
            // little more for the time already played.
            heard = Mci.Send("status preview position");
            // the blue freestyle scratch: a file
            cell(2, 5).Controls.OfType<RadioButton>().First().Checked = true;
            cell(2, 5).Controls.OfType<TextBox>().First().Text = wav;
            Help.Button(form, "OK").PerformClick();
        });
        Assert.InRange(int.Parse(heard), 12500, 12600);
        // Only the two rows that were changed become entries, and the file sound is sample 7.
        var sounds = editor.Project.FreestyleSounds.OrderBy(f => f.Sample).ToList();
        Assert.Equal(2, sounds.Count);
        Assert.Equal(0, sounds[0].Sample);
        Assert.Null(sounds[0].File);
        Assert.Equal(12.5, sounds[0].Seconds);
        Assert.Equal(1, sounds[0].Length);
        Assert.Equal(7, sounds[1].Sample);
        Assert.Equal(wav, sounds[1].File);

        // Cancel leaves them as they were, "Auto" takes one out
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Freestyle sounds...").PerformClick(), fill: form =>
        {
            var grid = Help.All(form).OfType<TableLayoutPanel>().First();
            ((CheckBox)grid.GetControlFromPosition(5, 1)).Checked = true;
            // Closing with Cancel discards the ticked Auto box.
            form.DialogResult = DialogResult.Cancel;
        });
        Assert.Equal(2, editor.Project.FreestyleSounds.Count);
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Freestyle sounds...").PerformClick(), fill: form =>
        {
            var grid = Help.All(form).OfType<TableLayoutPanel>().First();
            ((CheckBox)grid.GetControlFromPosition(5, 1)).Checked = true;
            Help.Button(form, "OK").PerformClick();
        });
        // With OK, Auto on row 1 removes sample 0 and leaves only sample 7.
        Assert.Equal(7, editor.Project.FreestyleSounds.Single().Sample);
    }
}
