/*
 * These tests launch the built PS2LunchExeCreator.exe under Mono in a temporary folder. They feed
 * it a tab-separated compile list and, where needed, ImageCatalogue PNGs, then inspect the
 * launchers it writes to ExeFolder. RunTool writes the list and starts the tool, and Mono sets up
 * the child process environment. Icon256 pulls the largest icon image back out of a launcher's
 * bytes. xUnit builds a new instance for each test, so each test gets its own dir, which Dispose
 * deletes afterwards.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace PS2LunchExeCreator.Tests {
  // Each test runs the built tool under Mono in a fresh folder, as a user does, and reads what it leaves.
  public class ProgramTests : IDisposable {
    /// <summary>
    /// Walks up from the test binaries to the first ancestor folder that contains "stubs", and
    /// computes this only once per run.
    /// </summary>
    static readonly string Repo = FindRepo();
    readonly string dir = Path.Combine(Path.GetTempPath(), "ps2lunch-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    static string FindRepo() {
      var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
      while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
      return d.FullName;
    }

    static int Mono(string workDir, string args, out string stdout) {
      var psi = new ProcessStartInfo("mono", args) { WorkingDirectory = workDir, UseShellExecute = false, RedirectStandardOutput = true };
      // SystemRoot points the child at the repo's stubs, and MONO_IOMAP=all makes Mono resolve
      // paths without regard to case or slash style.
      psi.EnvironmentVariables["SystemRoot"] = Path.Combine(Repo, "stubs");
      psi.EnvironmentVariables["MONO_IOMAP"] = "all";
      var p = Process.Start(psi);
      // Stdout is read to the end before waiting, so a full pipe buffer cannot block the child.
      stdout = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return p.ExitCode;
    }

    int RunTool(string list) {
      Directory.CreateDirectory(dir);
      // A null list writes no file, which NoListMakesNothing relies on.
      if (list != null) File.WriteAllText(Path.Combine(dir, "PS2LunchCompileList.txt"), list);
      string output;
      var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PS2LunchExeCreator.exe");
      return Mono(dir, "\"" + exe + "\"", out output);
    }

    void Image(string name, int width, int height, Color color) {
      Directory.CreateDirectory(Path.Combine(dir, "ImageCatalogue"));
      // Saves PNG data whatever extension the name has, so "wide.txt" holds a real image under a
      // non-PNG name.
      using (var bmp = new Bitmap(width, height)) {
        using (var g = Graphics.FromImage(bmp)) g.Clear(color);
        bmp.Save(Path.Combine(dir, "ImageCatalogue", name), System.Drawing.Imaging.ImageFormat.Png);
      }
    }

    string Exe(string name) { return Path.Combine(dir, "ExeFolder", name + ".exe"); }

    // The icon's 256 entry is the one PNG that the launcher exe holds.
    Bitmap Icon256(string name) {
      var bytes = File.ReadAllBytes(Exe(name));
      // The eight-byte PNG file signature; the first match is decoded, and null means the exe
      // embeds no PNG.
      var signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
      for (int i = 0; i + signature.Length <= bytes.Length; i++) {
        int j = 0;
        while (j < signature.Length && bytes[i + j] == signature[j]) j++;
        if (j == signature.Length) return new Bitmap(new MemoryStream(bytes, i, bytes.Length - i));
      }
      return null;
    }

    [Fact]
    public void MakesALauncherPerLineAndCleansUp() {
      // Each line is name, tab, arguments, tab, optional image prefix; "Game/One" becomes
      // "Game_One", and the temporary x.cs and x.ico must be gone.
      Assert.Equal(0, RunTool("Game/One\t-x\t\nQuoted\t-file \"a b.iso\"\t\n"));
      Assert.True(File.Exists(Exe("Game_One")));
      Assert.True(File.Exists(Exe("Quoted")));
      foreach (var left in new[] { "PS2LunchCompileList.txt", "x.cs", "x.ico" })
        Assert.False(File.Exists(Path.Combine(dir, left)), left);
    }

    [Fact]
    public void LauncherStartsMainLauncherWithOneArgument() {
      RunTool("Run\t-game x.iso -fast\t\n");
      // The stub goes in the launcher's parent folder, while the launcher runs from the temp path,
      // so it cannot be found through the working directory.
      File.Copy(Path.Combine(Repo, "stubs", "PS2Lunch.exe"), Path.Combine(dir, "PS2Lunch.exe"));
      string stdout;
      Assert.Equal(0, Mono(Path.GetTempPath(), "\"" + Exe("Run") + "\"", out stdout));
      Assert.Equal("-game x.iso -fast\n", stdout);
    }

    [Fact]
    public void IconIsFittedFromFirstCatalogueImage() {
      Image("wide.txt", 1, 1, Color.Black);
      // 400x300 fits as 256x192, leaving 32 transparent rows above and below, which rows 10 and
      // 245 probe; wide1 is expected over wide.txt and wide2.
      Image("wide1.png", 400, 300, Color.Red);
      Image("wide2.png", 400, 300, Color.Blue);
      Image("tall.png", 300, 400, Color.Lime);
      Assert.Equal(0, RunTool("Wide\t-w\twide\nTall\t-t\ttall\n"));
      using (var wide = Icon256("Wide")) {
        Assert.Equal(256, wide.Width);
        Assert.Equal(Color.Red.ToArgb(), wide.GetPixel(128, 128).ToArgb());
        Assert.Equal(0, wide.GetPixel(128, 10).A);
        Assert.Equal(0, wide.GetPixel(128, 245).A);
      }
      using (var tall = Icon256("Tall")) {
        Assert.Equal(Color.Lime.ToArgb(), tall.GetPixel(128, 128).ToArgb());
        Assert.Equal(0, tall.GetPixel(10, 128).A);
        Assert.Equal(0, tall.GetPixel(245, 128).A);
      }
    }

    [Fact]
    public void DefaultIconWhenNoCatalogueImageMatches() {
      Directory.CreateDirectory(Path.Combine(dir, "ImageCatalogue"));
      File.WriteAllText(Path.Combine(dir, "ImageCatalogue", "notes.txt"), "not an image");
      // "notes" matches only notes.txt, which cannot be decoded, so no PNG ends up in the exe.
      Assert.Equal(0, RunTool("Plain\t-p\t\nNotes\t-n\tnotes\n"));
      Assert.Null(Icon256("Plain"));
      Assert.Null(Icon256("Notes"));
    }

    [Fact]
    public void NoListMakesNothing() {
      Assert.Equal(0, RunTool(null));
      Assert.False(Directory.Exists(Path.Combine(dir, "ExeFolder")));
    }
  }
}
