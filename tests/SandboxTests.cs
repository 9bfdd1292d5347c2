/*
 * Tests run PrinterCapture.Capture against a spool file in a fresh temporary folder, made by the
 * constructor and deleted in Dispose. They check that a job moves into a PDF and empties the
 * spool, that a missing destination keeps the job, and that Program.Main returns 1 for an unknown
 * option.
 */
using System;
using System.IO;
using Xunit;

public class SandboxTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public SandboxTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    private FileStream Spool(byte[] job)
    {
        string path = Path.Combine(folder, "printer.txt");
        File.WriteAllBytes(path, job);
        // The spool is opened read-write with no sharing, so Capture gets a handle no other opener
        // can share.
        return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }

    [Fact]
    public void CaptureMovesTheJobIntoAPdfAndEmptiesTheSpool()
    {
        string destination = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
        byte[] job = { 0x25, 0x50, 0x44, 0x46, 0x0a };
        using (FileStream input = Spool(job))
        {
            string captured = PrinterCapture.Capture(input, destination);
            Assert.Equal(destination, Path.GetDirectoryName(captured));
            Assert.EndsWith(".pdf", captured);
            Assert.Equal(job, File.ReadAllBytes(captured));
            Assert.Equal(new[] { captured }, Directory.GetFiles(destination));
            Assert.Equal(0, input.Length);
            // With the spool now empty, a second capture returns null and writes no file.
            Assert.Null(PrinterCapture.Capture(input, destination));
            Assert.Single(Directory.GetFiles(destination));
        }
    }

    [Fact]
    public void CaptureKeepsTheJobWhenTheDestinationIsMissing()
    {
        byte[] job = { 1, 2, 3 };
        using (FileStream input = Spool(job))
        {
            Assert.ThrowsAny<IOException>(() => PrinterCapture.Capture(input, Path.Combine(folder, "missing")));
            // An unchanged length shows the spool was not truncated when the copy failed.
            Assert.Equal(job.Length, input.Length);
        }
    }

    [Fact]
    public void UnknownCommandFails()
    {
        Assert.Equal(1, Program.Main(new[] { "--print" }));
    }
}
