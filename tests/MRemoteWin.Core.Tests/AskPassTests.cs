using System.Diagnostics;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class AskPassTests
{
    private const string PasswordPrompt = "ann@server.example's password: ";

    [Fact]
    public async Task StoredPasswordAnswersTheFirstPromptOnceThenTheUserIsAsked()
    {
        var asked = new List<AskPassQuestion>();
        var responder = AskPassResponder.ForConnection(new SshSettings(), () => "stored",
            question => { asked.Add(question); return Task.FromResult<string?>("typed"); });
        await using var server = new AskPassServer(responder.AnswerAsync);

        Assert.Equal("stored", AskPassClient.Ask(server.PipeName, PasswordPrompt));
        Assert.Empty(asked);
        Assert.Equal("typed", AskPassClient.Ask(server.PipeName, PasswordPrompt));
        Assert.True(Assert.Single(asked).IsSecret);
    }

    [Fact]
    public async Task NoStoredPasswordReachesAConnectionWithAJumpHost()
    {
        var asked = new List<AskPassQuestion>();
        var stored = 0;
        var responder = AskPassResponder.ForConnection(new SshSettings { JumpHost = "bastion" }, () => { stored++; return "stored"; },
            question => { asked.Add(question); return Task.FromResult<string?>(null); });
        await using var server = new AskPassServer(responder.AnswerAsync);

        Assert.Null(AskPassClient.Ask(server.PipeName, "hop@bastion's password: "));
        Assert.Equal(0, stored);
        Assert.Equal("hop@bastion's password: ", Assert.Single(asked).Prompt);
    }

    [Fact]
    public async Task HelperProgramPrintsTheAnswerAsSshRunsIt()
    {
        var responder = new AskPassResponder("se cret\twith tab", _ => Task.FromResult<string?>(null));
        await using var server = new AskPassServer(responder.AnswerAsync);

        Assert.Equal("se cret\twith tab\n", await RunHelper(PasswordPrompt, server.PipeName));
        // A declined second prompt prints an empty line, so ssh takes it as no answer.
        Assert.Equal("\n", await RunHelper(PasswordPrompt, server.PipeName));
        Assert.Equal("\n", await RunHelper(PasswordPrompt, "mrm-ap-nobody-listens"));
    }

    private static async Task<string> RunHelper(string prompt, string pipe)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mrm-askpass.dll"));
        start.ArgumentList.Add(prompt);
        start.Environment["MRM_ASKPASS_PIPE"] = pipe;
        using var helper = Process.Start(start)!;
        var output = await helper.StandardOutput.ReadToEndAsync();
        await helper.WaitForExitAsync();
        Assert.Equal(0, helper.ExitCode);
        return output;
    }
}
