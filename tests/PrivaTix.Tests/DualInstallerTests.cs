/*
 * Runs the installer end to end against a Python server started from stubs/downloads.py. The
 * shared fixture points the program at that server through process-wide environment variables.
 * Each test writes the file the server hands out, runs the installer through Main or Run, and
 * checks the final status. All tests share one fixture in a collection that never runs in
 * parallel, because they rewrite the same served file and rely on the same environment.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PrivaTix.Tests
{
    // Starts stubs/downloads.py over a temp ROOT and points the program at it and at stubs/msiexec
    public class DownloadsServer : IDisposable
    {
        public readonly string Stubs;
        public readonly string Served;
        public readonly string BoxSync;
        private readonly string _temp = Path.Combine( Path.GetTempPath( ), Path.GetRandomFileName( ) );
        private readonly Process _server;

        public DownloadsServer( )
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up one parent folder per pass, starting from the test output folder, until it
            // reaches a folder that holds stubs.
            while( !Directory.Exists( Path.Combine( dir, "stubs" ) ) )
            {
                dir = Path.GetDirectoryName( dir.TrimEnd( Path.DirectorySeparatorChar ) );
            }
            Stubs = Path.Combine( dir, "stubs" );

            string root = Path.Combine( _temp, "root" );
            // Uses the same static/sync/release layout as the stubs' own downloads folder; tests
            // overwrite or delete this file to choose what the installer receives.
            Served = Path.Combine( root, "static", "sync", "release", "BoxSyncInstaller_Win64.msi" );
            Directory.CreateDirectory( Path.GetDirectoryName( Served ) );
            BoxSync = Path.Combine( _temp, "data", "Box Sync" );

            // Port 0 makes the operating system pick a free loopback port. The listener stops at
            // once so that the Python server can bind that port.
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start( );
            int port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
            listener.Stop( );

            _server = Process.Start( new ProcessStartInfo( "python3", String.Format( "\"{0}\" \"{1}\" {2}", Path.Combine( Stubs, "downloads.py" ), root, port ) ) { UseShellExecute = false } );
            // Tries to connect every 100 ms. The filter catches the failures at tries 0 to 99, so
            // the 101st failed attempt, after about ten seconds of waiting, escapes from the
            // constructor.
            for( int tries = 0; ; tries++ )
            {
                try
                {
                    new TcpClient( "127.0.0.1", port ).Close( );
                    break;
                }
                catch( SocketException ) when( tries < 100 )
                {
                    Thread.Sleep( 100 );
                }
            }

            // These settings reach the whole process. The proxy points web requests at the local
            // server, PATH finds the stubbed msiexec first, and XDG_DATA_HOME puts the data folder
            // at _temp/data, the parent of BoxSync.
            Environment.SetEnvironmentVariable( "http_proxy", "http://127.0.0.1:" + port );
            Environment.SetEnvironmentVariable( "PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable( "PATH" ) );
            Environment.SetEnvironmentVariable( "XDG_DATA_HOME", Path.Combine( _temp, "data" ) );
        }

        /// <summary>
        /// Deleting the whole temp tree also removes the served file, the downloads and the logs.
        /// </summary>
        public void Dispose( )
        {
            _server.Kill( );
            Directory.Delete( _temp, true );
        }
    }

    [CollectionDefinition( "downloads", DisableParallelization = true )]
    public class DownloadsCollection : ICollectionFixture<DownloadsServer>
    {
    }

    [Collection( "downloads" )]
    public class DualInstallerTests
    {
        private readonly DownloadsServer _server;

        public DualInstallerTests( DownloadsServer server )
        {
            _server = server;
        }

        /// <summary>
        /// installer starts as null so the progress lambda can capture it. With cancel set, every
        /// progress report requests cancellation. completed is assigned before Set, so it is filled
        /// in once WaitOne returns true within two minutes.
        /// </summary>
        private static Tuple<DualInstaller, RunWorkerCompletedEventArgs> Run( bool cancel )
        {
            DualInstaller installer = null;
            RunWorkerCompletedEventArgs completed = null;
            ManualResetEvent done = new ManualResetEvent( false );
            installer = new DualInstaller(
                ( sender, e ) => { if( cancel ) installer.CancelDownloadAndInstall( ); },
                ( sender, e ) => { completed = e; done.Set( ); } );
            installer.DownloadAndInstall( );
            Assert.True( done.WaitOne( 120000 ) );
            return Tuple.Create( installer, completed );
        }

        [Fact]
        public void MainDownloadsAndInstallsTheServedPackage( )
        {
            byte[] package = File.ReadAllBytes( Path.Combine( _server.Stubs, "downloads", "static", "sync", "release", "BoxSyncInstaller_Win64.msi" ) );
            File.WriteAllBytes( _server.Served, package );

            // Main takes no parameters, so it is invoked with null arguments. An exit code of 0
            // means the final status was InstallFinished.
            Assert.Equal( 0, typeof( DualInstaller ).Assembly.EntryPoint.Invoke( null, null ) );

            // Single throws unless exactly one such file exists anywhere under Updates.
            string downloaded = Directory.GetFiles( Path.Combine( _server.BoxSync, "Updates" ), "BoxSyncInstaller_Win64.msi", SearchOption.AllDirectories ).Single( );
            Assert.Equal( package, File.ReadAllBytes( downloaded ) );
            Assert.True( File.Exists( Path.Combine( _server.BoxSync, "Logs", "BoxSyncAutoUpgradeMsiInstaller.log" ) ) );
        }

        [Fact]
        public void AMissingInstallerFailsTheDownloadAfterTheRetries( )
        {
            File.Delete( _server.Served );

            DualInstaller installer = Run( false ).Item1;

            Assert.Equal( DualInstaller.Status.StatusValue.DownloadFailed, installer.CurrentStatus._value );
            Assert.Equal( "Failed to Download Installer", installer.CurrentStatus._statusMessage );
        }

        [Fact]
        public void APackageThatIsNotAnMsiFailsTheInstall( )
        {
            // The download succeeds, but the text is no Windows Installer package, so the failure
            // comes from the install step.
            File.WriteAllText( _server.Served, "not a Windows Installer package" );

            DualInstaller installer = Run( false ).Item1;

            Assert.Equal( DualInstaller.Status.StatusValue.InstallFailed, installer.CurrentStatus._value );
            Assert.Equal( "Installer Failed", installer.CurrentStatus._statusMessage );
        }

        [Fact]
        public void CancelOnTheFirstReportCancelsTheDownload( )
        {
            using( FileStream large = File.Create( _server.Served ) )
            {
                // 256 × 1024 × 1024 = 268,435,456 bytes, large enough that the first progress
                // report arrives well before the download could end.
                large.SetLength( 256 * 1024 * 1024 );
            }

            Tuple<DualInstaller, RunWorkerCompletedEventArgs> run = Run( true );

            Assert.True( run.Item2.Cancelled );
            Assert.Equal( DualInstaller.Status.StatusValue.DownloadCanceled, run.Item1.CurrentStatus._value );
        }
    }
}
