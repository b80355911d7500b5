/*
 * Downloads the model into the given folder as soon as the window loads, showing progress in
 * megabytes. On success it raises Ready and closes itself. On failure it logs, shows a message and
 * offers Retry, which reruns the same download. Closing the window cancels the shared token, which
 * ends any download still running.
 */
using System.Net.Http;
using System.Windows;
using EvleRio.Core;

namespace EvleRio.App.Views;

public partial class ModelWindow : Window
{
    private readonly string modelDir;

    public ModelWindow(string modelDir)
    {
        InitializeComponent();
        this.modelDir = modelDir;
        Loaded += async (_, _) => await RunAsync();
        // The resulting OperationCanceledException is caught and ignored in RunAsync.
        Closed += (_, _) => stop.Cancel();
    }

    public event Action? Ready;
    private readonly CancellationTokenSource stop = new();

    private async Task RunAsync()
    {
        RetryButton.Visibility = Visibility.Collapsed;
        Status.Foreground = (System.Windows.Media.Brush)FindResource("Tobacco");

        long total = ModelDownload.TotalBytes;
        Progress<long> progress = new(done =>
        {
            // Progress<T> posts to the UI thread it was created on. For done 250_000_000 of total
            // 500_000_000 the bar gets 0.5 and the text reads 250 of 500 MB, with integer division
            // truncating.
            Bar.Value = (double)done / total;
            Status.Text = $"{done / 1_000_000} of {total / 1_000_000} MB";
        });

        try
        {
            using HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EvleRio-Windows/" + typeof(App).Assembly.GetName().Version);
            Log.Write("model: download started");
            await new ModelDownload(http, modelDir).RunAsync(progress, stop.Token);
            Log.Write("model: download done and checked");
            Status.Text = "Done. Hold Right Alt and talk.";
            Ready?.Invoke();
            Close();
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Write("model: download failed: " + e.Message);
            Status.Foreground = (System.Windows.Media.Brush)FindResource("Cut");
            Status.Text = e is HttpRequestException
                ? "Couldn't reach the download. Check the internet and try again."
                : e.Message;
            RetryButton.Visibility = Visibility.Visible;
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) => await RunAsync();
}
