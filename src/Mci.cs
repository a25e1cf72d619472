using System.Runtime.InteropServices;
using System.Text;

// Sends MCI command strings through winmm and returns the reply text.
internal static class Mci
{
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    static extern int mciSendString(string command, StringBuilder buffer, int bufferSize, System.IntPtr callback);
    public static string Send(string command)
    {
        // Replies longer than 127 characters are cut off at the buffer size.
        StringBuilder buffer = new StringBuilder(128);
        // The error code is ignored; a failed command returns an empty string.
        mciSendString(command, buffer, buffer.Capacity, System.IntPtr.Zero);
        return buffer.ToString();
    }
}
