/*
 * Runs a single-instance tray app that gates dictation behind a licence and a downloaded speech
 * model. OnStartup does the setup in order: claim the mutex, hook crash logging, seed rule files,
 * load settings and the keyboard layout, build the sound, pill and tray objects, then check the
 * licence. From there it either shows the licence window or goes through GetModelThenStart to
 * StartDictation, which wires microphone, hotkey, speech and the dictation pipeline together. Tray
 * menu choices come back through Change, which saves the new Settings and pushes each difference
 * into whichever live parts exist; OnExit disposes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using EvleRio.Core;
using EvleRio.Core.Licence;
using EvleRio.Core.Platform;
using EvleRio.Core.Text;
using EvleRio.Speech;
using EvleRio.App.Win32;
using EvleRio.App.Views;
using System.Net.Http;

namespace EvleRio.App;

public partial class App : Application
{
    /// <summary>
    /// Created with initial ownership in OnStartup and held for the life of the process; disposed
    /// in OnExit.
    /// </summary>
    private          Mutex       single = null!;
    /// <summary>
    /// Shared by the licence client and the licence window; the server cleaner gets its own
    /// HttpClient instead.
    /// </summary>
    private readonly HttpClient  http   = new() { Timeout = TimeSpan.FromSeconds( 10 ) };
    public Settings Settings { get; private set; } = new();
    public bool LayoutHasAltGr { get; private set; }
    private LicenceState licence = new();
    private LicenceClient client = null!;
    private string device = "";
    /// <summary>
    /// Worked out on every read from the current Settings and the layout flag, so a Change takes
    /// effect without caching.
    /// </summary>
    public HoldKey HoldKey => Settings.KeyFor( LayoutHasAltGr );
    public  static readonly string DataDir      = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "EvleRio" );
    private static readonly string LicencePath  = Path.Combine( DataDir, "licence.json" );
    private static readonly string SettingsPath = Path.Combine( DataDir, "settings.json" );
    private static readonly string RulesDir     = Path.Combine( DataDir, "rules" );

    /// <summary>
    /// Under local (not roaming) app data, unlike DataDir. The same path goes to ModelDownload,
    /// ModelWindow and ParakeetSpeech.
    /// </summary>
    public static readonly string ModelDir = Path.Combine(
    Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ),
    "EvleRio", "models", "parakeet-tdt-0.6b-v3-int8" );

    private static string KeyName( HoldKey k ) => k == HoldKey.RightControl ? "Right Ctrl" : "Right Alt";

    protected override async void OnStartup( StartupEventArgs e )
    {
        base.OnStartup( e );
        // The "Local\" prefix scopes the mutex to the current Windows session, so a second launch
        // in that session gets first = false and quits before touching any files.
        single = new Mutex( true, "Local\\EvleRio", out bool first );
        if( !first ) { Shutdown(); return; }     // already running

        // UI-thread exceptions are logged and marked handled so the app keeps running; exceptions
        // on other threads can only be logged.
        DispatcherUnhandledException += ( _, x ) =>
        {
            Log.Write( $"crash: {x.Exception}" );
            x.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += ( _, x ) =>
            Log.Write( $"crash: {x.ExceptionObject}" );

        Log.Write( $"start {typeof( App ).Assembly.GetName().Version?.ToString( 3 )} on {Environment.OSVersion.VersionString} {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}, {Environment.ProcessorCount} cores" );

        // Runs before anything reads rule files, so the starter lists exist on a first run.
        SeedStarterRules();

        Settings       = Settings.Load( SettingsPath );
        LayoutHasAltGr = Keyboard.LayoutHasAltGr();
        Log.Write( $"keyboard: {( LayoutHasAltGr ? "AltGr layout" : "no AltGr" )}, hold key {KeyName( HoldKey )}" );

        // A failure here is logged and startup carries on without the login entry.
        try { LoginItem.On = Settings.LaunchAtLogin; }
        catch( Exception ex ) { Log.Write( $"startup entry: {ex.Message}" ); }

        sounds = new Sounds { On = !Settings.SoundsOff };

        pill     = new Pill();
        tray     = new Tray( this );
        // The tray has to exist before the licence check so the status text below has somewhere to
        // show.
        tray.Status( "starting" );

        licence    = LicenceStore.Load( LicencePath );
        client     = new LicenceClient( http );
        device     = DeviceCode.From( MachineId.Id() );
        // The network check runs only when the stored licence says one is due; the result is
        // applied and saved before deciding what to show.
        if( licence.DueForCheck( DateTimeOffset.Now ) )
        {
            licence.Apply( await client.CheckAsync( licence.Key, device ), DateTimeOffset.Now );
            LicenceStore.Save( licence, LicencePath );
            Log.Write( $"licence check: {( licence.CanDictate( DateTimeOffset.Now ) ? "can dictate" : "can't dictate" )}" );
        }
        if( licence.CanDictate( DateTimeOffset.Now ) ) GetModelThenStart();
        else                                           ShowLicence();
    }


    private Sounds? sounds;   private Pill? pill;   private Tray? tray;

    private LicenceWindow? licenceWindow;
    /// <summary>
    /// Keeps at most one licence window: a second call only brings the open one forward. Activating
    /// a key goes straight on to fetching the model, and closing the window clears the field so the
    /// next call builds a fresh one.
    /// </summary>
    public void       ShowLicence()
    {
        if( licenceWindow is not null ) { licenceWindow.Activate(); return; }
        tray?.Status( "needs a licence key" );
        licenceWindow = new LicenceWindow( client, licence, device, s => LicenceStore.Save( s, LicencePath ) );
        licenceWindow.LicenceActivated += () => { Log.Write( "licence: activated" ); GetModelThenStart(); };
        licenceWindow.Closed += ( _, _ ) =>
        {
            licenceWindow = null;
            if( !licence.CanDictate( DateTimeOffset.Now ) ) tray?.Status( "needs a licence key (click here)" );
        };
        licenceWindow.Show();
        licenceWindow.Activate();
    }
    private ModelWindow? modelWindow;
    /// <summary>
    /// Falls through guards in order: dictation already running, model already on disk (start now),
    /// download window already open (focus it), otherwise open the download window, whose Ready
    /// event starts dictation.
    /// </summary>
    private void GetModelThenStart()
    {
        if( dictation is not null ) return;
        if( ModelDownload.IsComplete( ModelDir, null ) ) { StartDictation(); return; }
        if( modelWindow is not null ) { modelWindow.Activate(); return; }
        tray?.Status( "getting the speech model" );
        modelWindow = new ModelWindow( ModelDir );
        modelWindow.Ready  += StartDictation;
        modelWindow.Closed += ( _, _ ) =>
        {
            modelWindow = null;
            if( dictation is null ) tray?.Status( "speech model not downloaded (restart EvleRio to finish)" );
        };
        modelWindow.Show();
    }

    /// <summary>
    /// Every step of setup is inside the try, so a failure in any of them is logged, shown on the
    /// tray and in a message box, rather than escaping this async void method.
    /// </summary>
    private async void StartDictation()
    {
        if( dictation is not null ) return;
        try
        {
            tray?.Status( "loading the speech model" );
            var watch  = System.Diagnostics.Stopwatch.StartNew();
            var speech = new ParakeetSpeech( ModelDir, 4 );
            await speech.LoadAsync();
            Log.Write( $"speech: model loaded and warmed in {watch.ElapsedMilliseconds} ms" );

            mic = new WasapiMicrophone( Settings.MicId );
            // With "--test-clip file.wav" the microphone plays that clip instead; the flag is
            // ignored when nothing follows it.
            var args = Environment.GetCommandLineArgs();
            int i    = Array.IndexOf( args, "--test-clip" );
            if( i >= 0 && i + 1 < args.Length ) { mic.TestClip = args[ i + 1 ]; Log.Write( "test: mic replaced by a clip" ); }
            mic.Level += level => pill?.Level( level );
            mic.Start();

            // Injected key presses are accepted only in test-clip mode.
            hotkey = new HoldKeyHook( Dispatcher, HoldKey ) { AcceptInjected = mic.TestClip is not null };
            // The token is read through a lambda on each use, so a later licence refresh is picked
            // up.
            var cleaner = new ServerCleaner( new HttpClient(), () => licence.Token );
            // Rules, cleaner, pipeline settings and licence state are passed as functions, so
            // Dictation reads them when it needs them and sees changes made after it was built.
            dictation = new Dictation( hotkey, mic, speech, new FocusReader(), new GuardedInserter( new ClipboardInserter()), () => Rules.Load( RulesDir ), () => cleaner, () => Settings.Pipeline(), () => licence.CanDictate(DateTimeOffset.Now));
            dictation.Sound += cue =>
            {
                sounds?.Play( cue );
                // A Start cue shows the listening state; any other cue shows thinking.
                if( cue == Cue.Start ) pill?.Listening(); else pill?.Thinking();
            };
            // BeginInvoke puts the pill and window work on the UI thread.
            dictation.Done += () => Dispatcher.BeginInvoke( () => pill?.Finish() );
            dictation.Failed += why => Dispatcher.BeginInvoke( () =>
            {
                Log.Write( $"dictation problem: {why}" );
                pill?.ProblemLine( why );
                // A failure re-checks the licence and reopens the licence window if dictation is
                // no longer allowed.
                if( !licence.CanDictate( DateTimeOffset.Now ) ) ShowLicence();
            } );
            dictation.Note += Log.Write;
            dictation.Start();

            tray?.Status( $"ready. Hold {KeyName( HoldKey )} and talk" );
            Log.Write( $"ready: hold {KeyName( HoldKey )}" );
            // Passing "--background" skips the balloon.
            if( !Environment.GetCommandLineArgs().Contains( "--background" ) )
                tray?.Tell( $"Ready. Hold {KeyName( HoldKey )}, talk, and let go." );
        }
        catch( Exception ex )
        {
            Log.Write( $"start failed: {ex}" );
            tray?.Status( "couldn't start (see the log)" );
            MessageBox.Show( $"EvleRio couldn't start: {ex.Message}", "EvleRio" );
        }
    }

    // apply a change from the tray menu. One place, so nothing is grown twice.
    public void Change( Settings next )
    {
        var before = Settings;
        Settings = next;
        try { next.Save( SettingsPath ); } catch( IOException e ) { Log.Write( $"settings: couldn't save: {e.Message}" ); }
        // The microphone is switched only when the id really changed.
        if( before.MicId != next.MicId )               mic?.Use( next.MicId );
        // Reassigned on every change because the effective key depends on both the setting and the
        // layout.
        if( hotkey      is not null )                  hotkey.Key   = HoldKey;
        if( sounds      is not null )                  sounds.On    = !next.SoundsOff;
        // Touches the login entry only when that choice changed; a failure is logged, not thrown.
        if( before.LaunchAtLogin != next.LaunchAtLogin ) try { LoginItem.On = next.LaunchAtLogin; }
                                                         catch( Exception e ) { Log.Write( $"startup entry: {e.Message}" ); }
        if( dictation   is not null )                  tray?.Status( $"ready. Hold {KeyName( HoldKey )} and talk" );
    }

    // Seeding them means everything about rule lists is one code path.
    private static void SeedStarterRules()
    {
        Directory.CreateDirectory( RulesDir );
        var files = new Dictionary<string, string>
        {
            ["apps.tsv"]        = string.Join( "\n", Rules.StarterApps.Select( a => a.Process + "\t" + a.Rule ) ),
            ["dictionary.txt"]  = "EvleRio",
            ["corrections.tsv"] = "",
            ["snippets.tsv"]    = "",
            ["learned.tsv"]     = "",
        };
        foreach( var (name, text) in files )
        {
            string path = Path.Combine( RulesDir, name );
            // Only missing files are written, so user edits survive restarts. Non-empty text gets
            // a trailing newline; empty files stay zero bytes.
            if( !File.Exists( path ) ) File.WriteAllText( path, text + ( text.Length == 0 ? "" : "\n" ) );
        }
    }

    private WasapiMicrophone?                          mic;
    private HoldKeyHook?                               hotkey;
    private Dictation?                                 dictation;
    protected override void OnExit( ExitEventArgs e )
    {
        Log.Write( "quit" );
        // Null-conditional because a second instance shuts down before most of these are created.
        hotkey?.Dispose(); mic?.Dispose(); sounds?.Dispose(); tray?.Dispose(); single?.Dispose();
        base.OnExit( e );
    }
}
