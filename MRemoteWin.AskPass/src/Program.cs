using System.Text;
using MRemoteWin.Core;

namespace MRemoteWin.AskPass;

/// <summary>
/// ssh's SSH_ASKPASS helper: asks the program over the pipe named in MRM_ASKPASS_PIPE with ssh's
/// prompt (the first argument) and prints the answer, or nothing when there is none.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var pipe = Environment.GetEnvironmentVariable("MRM_ASKPASS_PIPE");
        var answer = string.IsNullOrEmpty(pipe) ? null : AskPassClient.Ask(pipe, args.FirstOrDefault() ?? "");
        var output = Console.OpenStandardOutput();
        output.Write(new UTF8Encoding(false).GetBytes((answer ?? "") + "\n"));
        output.Flush();
        return 0;
    }
}
