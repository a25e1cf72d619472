/*
 * Checks MP3 loading at two levels: Mp3Stem.Load on files built by Help.Mp3, and the editor's
 * private LoadStem reached by name through Help.Call. Help.Answering answers the message boxes a
 * call raises and returns their texts. The editor's stems are read back through Stem(index): 0
 * holds the green deck, 1 the blue one and 3 the guitar.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class DeckTests
{
    [Fact]
    public void ADecksMp3LoadsThroughTheEditor()
    {
        var editor = Help.Editor(Help.Folder(), 383);
        Assert.Equal(383, editor.Stem(0).Frames);
        // 383 frames of 1152 samples at 44100 Hz last about 10.005 s, which the status line shows
        // as 0:10.
        Assert.Equal(383 * 1152.0 / 44100, editor.SongSeconds, 6);
        Assert.Equal("blue.mp3: 128 kbps, 44100 Hz, 0:10.", Help.Get<Label>(editor, "status").Text);
    }

    [Fact]
    public void AnMp3IsReadFrameByFrame()
    {
        string d = Help.Folder();
        string error;
        // an ID3 tag is skipped and a Xing first frame is left out
        var s = Mp3Stem.Load(Help.Mp3(d, "tagged.mp3", 100, id3: true, xing: true), out error);
        Assert.Null(error);
        Assert.Equal(100, s.Frames);
        // FrameAt[0] must lie past the 10 + 128 bytes in front of the audio and past the 417-byte
        // Xing frame. The Xing frame is neither indexed nor counted in Frames.
        Assert.Equal(10 + 128, s.FrameAt[0] - 417);
        Assert.Equal(128, s.Bitrate);
        Assert.Equal(2, s.Channels);
        // Seconds follows from the frame count: 100 × 1152 / 44100 ≈ 2.612 s, checked to nine
        // places.
        Assert.Equal(100 * 1152.0 / 44100, s.Seconds, 9);
        Assert.Equal(new byte[] { 0xFF, 0xFB, 0x90, 0 }, s.FirstHeader);

        // Each refused file returns null and leaves the reason in the out parameter.
        Assert.Null(Mp3Stem.Load(Help.Mp3(d, "layer2.mp3", 10, second: 0xFD), out error));
        Assert.Equal("layer2.mp3 isn't an MPEG-1 layer 3 MP3 (export it as a normal 44.1 kHz MP3).", error);
        // Frames 0 to 4 carry bitrate index 9 and the later ones index 11, so the bitrate changes
        // partway through.
        Assert.Null(Mp3Stem.Load(Help.Mp3(d, "vbr.mp3", 10, bitrateOf: f => f < 5 ? 9 : 11), out error));
        Assert.Equal("vbr.mp3 has a changing bitrate (VBR). Export it with a constant bitrate (CBR), for example 192 kbps.", error);
        // Five thousand zero bytes hold no MP3 frame sync, so no frame is found.
        File.WriteAllBytes(Path.Combine(d, "empty.mp3"), new byte[5000]);
        Assert.Null(Mp3Stem.Load(Path.Combine(d, "empty.mp3"), out error));
        Assert.Equal("empty.mp3: no MP3 audio found in it.", error);
    }

    [Fact]
    public void ADeckThatDoesNotMatchTheOtherIsRefusedAndTheDeckStaysAsItWas()
    {
        string d = Help.Folder();
        var editor = Help.Editor(Help.Folder());
        var green = editor.Stem(0);
        bool loaded = true;
        // A refused load returns false and must leave the deck's earlier stem in place, which
        // Assert.Same checks against the object held before.
        var said = Help.Answering(DialogResult.OK, () => loaded = (bool)Help.Call(editor, "LoadStem", 0, Help.Mp3(d, "fast.mp3", 50, bitrate: 11)));
        Assert.False(loaded);
        Assert.Same(green, editor.Stem(0));
        // Bitrate index 11 gives 192 kbps, against the 128 kbps of the default stems, so the
        // settings don't match.
        Assert.StartsWith("All decks need the same MP3 settings: this one is 192 kbps 44100 Hz, the other 128 kbps 44100 Hz.", said.Single());

        // the guitar needs the decks' sample rate, whatever its bitrate
        said = Help.Answering(DialogResult.OK, () => loaded = (bool)Help.Call(editor, "LoadStem", 3, Help.Mp3(d, "48k.mp3", 50, rate: 1)));
        Assert.False(loaded);
        Assert.Null(editor.Stem(3));
        Assert.Equal("The guitar's MP3 needs the decks' sample rate (44100 Hz); this one is 48000 Hz.", said.Single());
        // The guitar is accepted at 192 kbps while the decks stay at 128, because only its sample
        // rate has to match.
        Assert.True((bool)Help.Call(editor, "LoadStem", 3, Help.Mp3(d, "guitar.mp3", 50, bitrate: 11)));

        // one song: the blue deck is the green stem, and follows a new one, whatever the old one's settings
        Help.Get<CheckBox>(editor, "oneSongBox").Checked = true;
        // In one-song mode Stem(1) returns the very object held in Stem(0).
        Assert.Same(editor.Stem(0), editor.Stem(1));
        Help.Answering(DialogResult.OK, () => loaded = (bool)Help.Call(editor, "LoadStem", 0, Help.Mp3(d, "song.mp3", 80, bitrate: 11)));
        Assert.True(loaded);
        // The blue deck follows the new 192 kbps green load and reports its 80 frames, although
        // the old stem was at 128 kbps.
        Assert.Equal(80, editor.Stem(1).Frames);
        Help.Get<CheckBox>(editor, "oneSongBox").Checked = false;
        // Unticking the box drops the shared stem, so the blue deck is left empty.
        Assert.Null(editor.Stem(1));
    }
}
