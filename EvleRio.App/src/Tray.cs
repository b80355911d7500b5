/*
 * Puts a notification-area icon on screen whose tooltip carries the app's status and whose menu
 * turns each choice into a new Settings handed to App.Change. The menu is rebuilt from
 * App.Settings every time it opens, and a left click is routed to the same menu as a right click.
 * App calls Status and Tell as startup and licence state move on, and disposes the icon on exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;   // NotifyIcon — the only place WinForms touches WPF's thread
using EvleRio.Core;
using EvleRio.Core.Text;
using EvleRio.App.Win32;

namespace EvleRio.App;

public sealed class Tray : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly App app;

    public Tray( App app )
    {
        this.app = app;

        using Stream? s = typeof( Tray ).Assembly.GetManifestResourceStream( "EvleRio.ico" );
        this.icon = new NotifyIcon
        {
            Icon = new Icon( s!, SystemInformation.SmallIconSize ),
            Text = "EvleRio",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };

        // Rebuilding on Opening means the ticks always match the settings at that moment.
        this.icon.ContextMenuStrip.Opening += ( _, e ) =>
        {
            Build( this.icon.ContextMenuStrip );
            // WinForms cancels opening a menu strip that has no items, and this one is empty until
            // Build fills it, so the cancel is cleared.
            e.Cancel = false;
        };

        // The left button opens the menu too.
        this.icon.MouseUp += ( _, e ) =>
        {
            // The non-public method is looked up by name; if it is not found, the null-conditional
            // call does nothing and left click just has no menu.
            if( e.Button == MouseButtons.Left )
                typeof( NotifyIcon )
                    .GetMethod( "ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic )?
                    .Invoke( this.icon, null );
        };
    }

    /// <summary>Shows the current state in the tooltip.</summary>
    public void Status( string text )
    {
        // The "EvleRio: " prefix is 9 characters, so the text is cut to 54. For example, a
        // 70-character status becomes 63 characters in all.
        this.icon.Text = ( "EvleRio: " + text ).Substring( 0, Math.Min( 63, 9 + text.Length ) ); // tooltips cap at 64
    }

    /// <summary>A message that shows on its own.</summary>
    public void Tell( string text )
    {
        // The balloon asks for 4000 ms on screen.
        this.icon.ShowBalloonTip( 4000, "EvleRio", text, ToolTipIcon.None );
    }

    /// <summary>
    /// Builds the menu on each open, from Settings, so it can't show a stale
    /// choice. Every choice calls the one path.
    /// </summary>
    private void Build( ContextMenuStrip menu )
    {
        // Each choice builds its new Settings from this snapshot with a with-expression, so a
        // toggle flips the value as it was when the menu opened.
        Settings s = this.app.Settings;
        menu.Items.Clear();

        // Repeats the tooltip as a disabled first line.
        var status = new ToolStripMenuItem( this.icon.Text ) { Enabled = false };
        menu.Items.Add( status );
        menu.Items.Add( new ToolStripSeparator() );

        var mics = new ToolStripMenuItem( "Microphone" );
        // A null MicId means the Windows default device.
        mics.DropDownItems.Add( Item( "Windows default", s.MicId == null, () => this.app.Change( s with { MicId = null } ) ) );
        // If listing devices fails the menu still opens, with only the default entry.
        try
        {
            foreach( MicChoice m in WasapiMicrophone.List() )
                mics.DropDownItems.Add( Item(
                    m.Bluetooth ? m.Name + "  (Bluetooth: phone-call quality)" : m.Name,
                    s.MicId == m.Id, () => this.app.Change( s with { MicId = m.Id } ) ) );
        }
        catch( Exception e ) { Log.Write( "tray: mic list failed: " + e.Message ); }
        menu.Items.Add( mics );

        var keys = new ToolStripMenuItem( "Hold to talk" );
        // Ticks the effective key from App, which can differ from the raw setting on an AltGr
        // layout.
        HoldKey current = this.app.HoldKey;
        keys.DropDownItems.Add( Item( "Right Alt",  current == HoldKey.RightAlt,     () => this.app.Change( s with { HoldKey = HoldKey.RightAlt } ) ) );
        keys.DropDownItems.Add( Item( "Right Ctrl", current == HoldKey.RightControl, () => this.app.Change( s with { HoldKey = HoldKey.RightControl } ) ) );
        // Shown as a disabled note only on layouts that use AltGr.
        if( this.app.LayoutHasAltGr )
            keys.DropDownItems.Add( new ToolStripMenuItem( "Your keyboard uses Right Alt for @ and €" ) { Enabled = false } );
        menu.Items.Add( keys );

        var spell = new ToolStripMenuItem( "Spelling" );
        spell.DropDownItems.Add( Item( "Australian and British", s.Spelling == Spelling.AustralianBritish, () => this.app.Change( s with { Spelling = Spelling.AustralianBritish } ) ) );
        spell.DropDownItems.Add( Item( "American",               s.Spelling == Spelling.American,          () => this.app.Change( s with { Spelling = Spelling.American } ) ) );
        menu.Items.Add( spell );

        menu.Items.Add( Item( "AI cleanup",          s.AiCleanup,        () => this.app.Change( s with { AiCleanup = !s.AiCleanup } ) ) );
        menu.Items.Add( Item( "Sounds",              !s.SoundsOff,       () => this.app.Change( s with { SoundsOff = !s.SoundsOff } ) ) );
        menu.Items.Add( Item( "Start with Windows",  s.LaunchAtLogin,    () => this.app.Change( s with { LaunchAtLogin = !s.LaunchAtLogin } ) ) );
        menu.Items.Add( new ToolStripSeparator() );

        menu.Items.Add( Item( "Licence key...", false, this.app.ShowLicence ) );
        menu.Items.Add( Item( "Open the log", false,() => Open( Path.Combine( App.DataDir, "evlerio.log" ) ) ) );
        menu.Items.Add( Item( "About EvleRio", false, About ) );


        // Shutting down runs App.OnExit, which disposes this tray.
        menu.Items.Add( Item( "Quit EvleRio", false, () => System.Windows.Application.Current.Shutdown() ) );
    }

    private static ToolStripMenuItem Item( string text, bool ticked, Action click)
    {
        var i = new ToolStripMenuItem( text ) { Checked = ticked };
        i.Click += ( _, _ ) => click();
        return i;
    }

    private static void Open( string path )
    {
        // Shell execute opens the file in whatever app is associated with its type; failures are
        // logged.
        try { Process.Start( new ProcessStartInfo( path ) { UseShellExecute = true } ); }
        catch( Exception e ) { Log.Write( "tray: couldn't open " + Path.GetFileName( path ) + ": " + e.Message ); }    
    }

    private static void About()
    {
        var v = typeof( App ).Assembly.GetName().Version?.ToString( 3 );
        System.Windows.MessageBox.Show(
            $"EvleRio for Windows {v} (test build)\n\n" +
            "Speech by NVIDIA Parakeet TDT 0.6B v3 (CC-BY-4.0), " +
            "converted to ONNX and quantised to int8 by the sherpa-onnx project (Apache-2.0).\n" +
            "Model licence: creativecommons.org/licenses/by/4.0\n\n" +
            "speak-to-type.example", "About EvleRio" );
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the notification area straight away.
        this.icon.Visible = false;
        this.icon.Dispose();
    }
}
