/*
 * Runs SftpClient, through SftpProcess, against the OpenSSH sftp-server program at a fixed path,
 * on real temporary folders; the test fails with an install hint when the program is absent. The
 * other tests need no server: they check SftpPacket bounds, child-path joining and the job states
 * of SftpTransferQueue.
 */
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

/// <summary>SftpClient against Debian's real sftp-server (package openssh-sftp-server).</summary>
public class SftpTests
{
    private const string Server = "/usr/lib/openssh/sftp-server";

    [Fact]
    public void ClientWorksAgainstARealSftpServer()
    {
        Assert.True(File.Exists(Server), "install openssh-sftp-server");
        using var folder = new TestFolder();
        var remote = Directory.CreateDirectory(folder.File("remote")).FullName;
        Directory.CreateDirectory(Path.Combine(remote, "sub"));
        File.WriteAllText(Path.Combine(remote, "a.txt"), "alpha");
        var local = folder.File("upload.bin");
        // The payload is 100,000 bytes, and the last progress callback must report all of them.
        var payload = Enumerable.Range(0, 100_000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(local, payload);
        using var process = new SftpProcess(Server, []);
        var client = process.Client;

        // Initialize is called first, and the server reports that it can overwrite.
        client.Initialize();
        Assert.True(client.SupportsOverwrite);
        // CanonicalPath resolves "sub/.." back to the folder itself.
        Assert.Equal(remote, client.CanonicalPath(remote + "/sub/.."));

        var listing = client.List(remote);
        // The listing leaves out "." and ".." and gives sizes in bytes.
        Assert.Equal(["sub", "a.txt"], listing.Select(e => e.Name));
        Assert.True(listing[0].IsDirectory);
        Assert.Equal(5UL, listing[1].Size);

        var target = SftpClient.Child("b.bin", remote);
        ulong last = 0;
        client.Upload(local, target, overwrite: false, (done, _) => last = done);
        Assert.Equal((ulong)payload.Length, last);
        Assert.Equal(payload, File.ReadAllBytes(target));
        Assert.Equal(["sub", "a.txt", "b.bin"], client.List(remote).Select(e => e.Name));

        // Uploading onto an existing file without overwrite fails with SSH_FX_FILE_ALREADY_EXISTS.
        // With overwrite, the upload replaces the file.
        var again = Assert.Throws<SftpException>(() => client.Upload(local, target, overwrite: false, (_, _) => { }));
        Assert.Equal(SftpPacket.SSH_FX_FILE_ALREADY_EXISTS, again.Code);
        File.WriteAllText(local, "replaced");
        client.Upload(local, target, overwrite: true, (_, _) => { });
        Assert.Equal("replaced", File.ReadAllText(target));

        var copy = folder.File("download.txt");
        client.Download(SftpClient.Child("a.txt", remote), copy, overwrite: false, (_, _) => { });
        Assert.Equal("alpha", File.ReadAllText(copy));
        // A download without overwrite refuses an existing local file.
        Assert.Throws<SftpException>(() => client.Download(SftpClient.Child("a.txt", remote), copy, overwrite: false, (_, _) => { }));

        // A cancelled transfer stops alone; the client keeps working.
        Assert.Throws<OperationCanceledException>(() => client.Upload(local, SftpClient.Child("c.bin", remote), overwrite: false, (_, _) => client.CancelTransfer()));
        Assert.Null(client.Metadata(remote + "/missing"));
        var status = Assert.Throws<SftpException>(() => client.List(remote + "/missing"));
        Assert.Equal(SftpPacket.SSH_FX_NO_SUCH_FILE, status.Code);
        // No temporary is left beside the uploads.
        Assert.Equal(["a.txt", "b.bin"], Directory.GetFiles(remote).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void MalformedPacketsAreRefused()
    {
        // The packet declares a 9-byte string but holds only 2 bytes, and reading a 32-bit value
        // from one byte fails too.
        var packet = new SftpPacket([0, 0, 0, 9, 1, 2]);
        Assert.Throws<SftpException>(() => packet.Bytes());
        Assert.Throws<SftpException>(() => new SftpPacket([1]).UInt());
        // Child refuses "..", and joining to the root gives "/a" without a doubled slash.
        Assert.Throws<SftpException>(() => SftpClient.Child("..", "/home"));
        Assert.Equal("/a", SftpClient.Child("a", "/"));
    }

    [Fact]
    public void TransferQueueRunsOneJobAtATimeAndPausesOnFailure()
    {
        var queue = new SftpTransferQueue();
        var first = queue.Enqueue(SftpDirection.Upload, "/l/a", "/r/a")!.Value;
        var second = queue.Enqueue(SftpDirection.Download, "/l/b", "/r/b")!.Value;
        var third = queue.Enqueue(SftpDirection.Upload, "/l/c", "/r/c")!.Value;

        // Next hands out one job at a time and gives null while a job is running.
        Assert.Equal(first, queue.Next()!.Id);
        Assert.Null(queue.Next());
        queue.Progress(first, 5, 10);
        // A lower progress value does not move Transferred back, so 5 stays after 3.
        queue.Progress(first, 3, 10);
        queue.Progress(second, 1, 10);
        Assert.Equal(5UL, queue.Jobs[0].Transferred);
        queue.Finish(first);
        // Cancel returns false for the third job, which is still waiting, and true later for the
        // fourth while it runs.
        Assert.False(queue.Cancel(third));
        Assert.Equal(second, queue.Next()!.Id);
        // A failure pauses the queue and leaves the waiting third job Cancelled, and Next gives
        // null until Resume.
        queue.Finish(second, "disk full");
        Assert.True(queue.Paused);
        Assert.Null(queue.Next());
        Assert.Equal([SftpJobState.Completed, SftpJobState.Failed, SftpJobState.Cancelled], queue.Jobs.Select(j => j.State));
        Assert.Equal("disk full", queue.Jobs[1].Error);

        queue.Resume();
        var fourth = queue.Enqueue(SftpDirection.Upload, "/l/d", "/r/d")!.Value;
        Assert.Equal(fourth, queue.Next()!.Id);
        Assert.True(queue.Cancel(fourth));
        // A job cancelled while running ends Cancelled, not Failed, even when finished with an
        // error text. ClearFinished then removes every finished job.
        queue.Finish(fourth, "cancelled by user");
        Assert.Equal(SftpJobState.Cancelled, queue.Jobs[3].State);
        queue.ClearFinished();
        Assert.Empty(queue.Jobs);
    }
}
