/*
 * Runs Velopack's startup hooks first, then creates, initializes and runs the WPF application.
 */
using System;
using Velopack;

namespace MRemoteWin;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
