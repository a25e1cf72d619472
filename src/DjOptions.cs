/// <summary>
/// Holds option values and builds them into one command-line argument string. Arguments always
/// emits name and bio, then one flag per texture or material texture, then optional flags only for
/// non-empty strings or set booleans. Each value passes through the caller's quote function.
/// Colliders, painted-file and floppy flags appear only when Physics is set.
/// </summary>
class DjOptions
{
    public string Name      = "";
    public string Bio       = "";
    public string Physics   = "";
    public string Looks     = "";
    public string Moves     = "";
    public string Colliders = "";
    public string Shaders   = "";
    public string FaceStrength = "";
    public string Sides      = "";
    public string PaintedFile = "";
    public bool KeepProportions = false;
    public System.Collections.Generic.List<string> Skin2 = new System.Collections.Generic.List<string>();
    public System.Collections.Generic.List<string> Outfit2Skin2 = new System.Collections.Generic.List<string>();
    public string Outfit2    = "";    
    public System.Collections.Generic.List<string> Textures = new System.Collections.Generic.List<string>();
    public System.Collections.Generic.List<string> MaterialTextures = new System.Collections.Generic.List<string>();
    public bool Face   = true;
    public double Floppy = 1d;

    public string Arguments(System.Func<string, string> quote)
    {
        // Windows line breaks in the bio become spaces, so the quoted bio stays on one line.
        var a = " --name "   + quote(Name)
              + " --bio "    + quote(Bio.Replace("\r\n", " "));

        foreach (var t in Textures)
            a += " --texture " + quote(t);

        foreach (var t in MaterialTextures)
            a += " --material-texture " + quote(t);

        // Floppy uses two decimals and the invariant culture so the separator is always a dot in
        // any locale; for example, 1 becomes "1.00".
        if (Physics != "")
            a += " --physics " + quote(Physics) + " --floppy " + Floppy.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (Physics != "" && Colliders != "")
            a += " --colliders " + quote(Colliders);
        if (Physics != "" && PaintedFile != "")
            a += " --painted " + quote(PaintedFile);
        if (Looks != "")
            a += " --look " + quote(Looks);
        if (Shaders != "")
            a += " --shader " + quote(Shaders);
        if (Sides != "")
            a += " --sides " + quote(Sides);
        if (Moves != "")
            a += " --moves " + quote(Moves);
        if (KeepProportions)
            a += " --keep-proportions";
        foreach (var t in Skin2)
            a += " --skin2 " + quote(t);

        // Outfit2Skin2 entries are dropped entirely when Outfit2 is empty.
        if (Outfit2 != "")
        {
            a += " --outfit2 " + quote(Outfit2);

            foreach (var t in Outfit2Skin2)
                a += " --outfit2-skin2 " + quote(t);
        }
        // Turning Face off emits --no-face and ignores any FaceStrength value.
        if (!Face)                 a += " --no-face";
        else if (FaceStrength != "") a += " --face-strength " + quote(FaceStrength);   

        return a;
    }
}
