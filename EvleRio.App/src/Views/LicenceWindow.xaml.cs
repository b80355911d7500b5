/*
 * Lets the user enter a licence key, checks it through the client for this device, applies the
 * answer to the shared state and hands that state to the save callback. The constructor restores
 * the last key and message. LicenceActivated fires only when the answer is Active.
 */
using System.Windows;
using EvleRio.Core.Licence;

namespace EvleRio.App.Views;

public partial class LicenceWindow : Window
{
    private readonly LicenceClient client;
    private readonly LicenceState state;
    private readonly string device;
    private readonly Action<LicenceState> save;

    public LicenceWindow(LicenceClient client, LicenceState state, string device, Action<LicenceState> save)
    {
        InitializeComponent();
        this.client = client;
        this.state = state;
        this.device = device;
        this.save = save;
        KeyBox.Text = state.Key;
        Show(state.Message, state.Refused);
    }

    public event Action? LicenceActivated;

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        string key = KeyBox.Text.Trim();
        // A blank or whitespace-only key is refused here without contacting the client.
        if (key.Length == 0) { Show("Paste your key first.", refused: true); return; }

        // Disabled across the await so a second click cannot start an overlapping check.
        ActivateButton.IsEnabled = false;
        Show("Checking with licence-server.example...", refused: false);
        LicenceAnswer answer = await client.CheckAsync(key, device);
        state.Key = key;
        state.Apply(answer, DateTimeOffset.Now);
        save(state);
        ActivateButton.IsEnabled = true;
        // Any answer other than Active is shown in the Cut colour.
        Show(state.Message, refused: answer is not LicenceAnswer.Active);
        if (answer is LicenceAnswer.Active) LicenceActivated?.Invoke();
    }

    private void Show(string text, bool refused)
    {
        Message.Text = text;
        Message.Foreground = refused ? (System.Windows.Media.Brush)FindResource("Cut")
                                     : (System.Windows.Media.Brush)FindResource("Charcoal");
    }
}
