using System;
using System.IO;

namespace EvleRio.App;

/// <summary>
/// A local log file, read when something went wrong after the fact, never
/// sent anywhere.
/// </summary>
public static class Log
{
    private static readonly object gate = new();
    private static readonly string  path = Path.Combine( App.DataDir, "evlerio.log" );

    public static void Write( string line )
    {
        try
        {
            // The lock keeps writes from several threads from interleaving.
            lock( gate )
            {
                Directory.CreateDirectory( App.DataDir );
                // Past 1,000,000 bytes the file is deleted and started afresh, so older history is
                // lost.
                if( File.Exists( path ) && new FileInfo( path ).Length > 1_000_000 )
                    File.Delete( path );
                File.AppendAllText( path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}\n" );
            }
        }
        catch( IOException ) { }
    }
}
