/*
 * Runs the compressor as a separate process against a small file tree in a fresh temporary
 * directory, then checks the files and XML log it leaves there. Each test gets its own instance,
 * so the constructor's tree and Dispose's recursive delete bracket exactly one run, and
 * HasTransferSyntax judges each output file by the UID it contains.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

// Runs the built EVROLIACompress.exe under Mono as its user does.
public class CompressTests : IDisposable
{
    const string JpegBaseline = "1.2.840.10008.1.2.4.50", JpegLossless = "1.2.840.10008.1.2.4.57";
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    string Run(params string[] args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EVROLIACompress.exe");
        // Arguments are joined with single spaces and not quoted, so each must be free of spaces
        // to reach the program as one argument.
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi)) {
            // Standard output is read to its end before WaitForExit, so a full pipe cannot stall
            // the child while this side waits; a nonzero exit fails even the usage test.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }

    public CompressTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
        Elements.WriteImage(Path.Combine(dir, "src", "image.dcm"));
        Elements.WriteImage(Path.Combine(dir, "src", "sub", "image2.dcm"));
        File.WriteAllText(Path.Combine(dir, "src", "notes.txt"), "not DICOM");
        File.WriteAllText(Path.Combine(dir, "src", ".hidden"), "hidden");
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    static bool HasTransferSyntax(string path, string uid)
    {
        // A plain substring test over the whole file read as ASCII: the UID anywhere in the bytes
        // counts, not only in one element.
        return File.ReadAllText(path, System.Text.Encoding.ASCII).Contains(uid);
    }

    [Fact]
    public void FewerThanThreeArgumentsPrintUsageOnly()
    {
        Assert.StartsWith("usage:", Run("2", "0"));
        // GetFiles looks only at the top level, where src is a directory, so an empty result means
        // no log file was written.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void EncodesTreeIntoDestination()
    {
        Run("2", "0", "src", "dst");

        Assert.True(HasTransferSyntax(Path.Combine(dir, "dst", "image.dcm"), JpegBaseline));
        Assert.True(HasTransferSyntax(Path.Combine(dir, "dst", "sub", "image2.dcm"), JpegBaseline));
        Assert.Equal("not DICOM", File.ReadAllText(Path.Combine(dir, "dst", "notes.txt")));
        Assert.Equal("hidden", File.ReadAllText(Path.Combine(dir, "dst", ".hidden")));

        string log = Assert.Single(Directory.GetFiles(dir, "evrolia-compress-*.log"));
        XmlDocument doc = new XmlDocument();
        doc.Load(log);
        Assert.Equal("2 0 src dst", doc.DocumentElement.GetAttribute("arg"));
        // Three entries cover the two images and notes.txt: two are compressed and the text file's
        // holds an error, while .hidden is copied but gets no entry.
        Assert.Equal(3, doc.SelectNodes("/log/compress").Count);
        Assert.Equal(2, doc.SelectNodes("/log/compress/compressed").Count);
        Assert.Single(doc.SelectNodes("/log/compress[contains(@file, 'notes.txt')]/error"));
    }

    [Fact]
    public void EncodesTreeInPlace()
    {
        Run("4", "0", "src");

        Assert.True(HasTransferSyntax(Path.Combine(dir, "src", "image.dcm"), JpegLossless));
        Assert.True(HasTransferSyntax(Path.Combine(dir, "src", "sub", "image2.dcm"), JpegLossless));
        // In-place encoding must leave no .tmp file behind in any subdirectory.
        Assert.Empty(Directory.GetFiles(dir, "*.tmp", SearchOption.AllDirectories));
        Assert.Equal("not DICOM", File.ReadAllText(Path.Combine(dir, "src", "notes.txt")));
        Assert.Equal("hidden", File.ReadAllText(Path.Combine(dir, "src", ".hidden")));
    }
}
