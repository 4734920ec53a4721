/*
 * Stand-in for the real installer, which is a separate product and can't be had here. The serve
 * script compiles it with Mono's mcs into the payload that the stand-in release server offers. It
 * appends one line saying it ran, with its working folder, to rentanix-stand-in-installer.log in
 * the temporary folder, and exits 0.
 */
using System;
using System.IO;

internal static class StandInInstaller {
    private static int Main() {
        File.AppendAllText(
            Path.Combine(Path.GetTempPath(), "rentanix-stand-in-installer.log"),
            "stand-in installer ran in " + Environment.CurrentDirectory + Environment.NewLine);
        return 0;
    }
}
