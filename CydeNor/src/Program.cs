using System.Net.Http.Headers;
using System.Windows;

namespace CydeNor;

public static class Program
{
    /// <summary>
    /// The signed-in session comes from the launch arguments, the stand-in for sign-in:
    /// --server=URL --email=ADDRESS --account=ID --token=TOKEN. Without them the lobby exits with 2.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        string? Value(string name) => args.LastOrDefault(arg => arg.StartsWith($"--{name}=", StringComparison.OrdinalIgnoreCase))?[(name.Length + 3)..];
        string? server = Value("server"), email = Value("email"), account = Value("account"), token = Value("token");
        // As in Dice Baseball, plain HTTP is accepted only for a loopback host.
        if (!Uri.TryCreate(server, UriKind.Absolute, out var address) || !(address.Scheme == "https" || address.Scheme == "http" && address.IsLoopback)
            || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show("Sign in to CydeNor first: the lobby needs --server, --email, --account and --token.", "CydeNor");
            return 2;
        }
        var http = new HttpClient { BaseAddress = address, Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run(new MainWindow(http, address, email, account, token));
        return 0;
    }
}
