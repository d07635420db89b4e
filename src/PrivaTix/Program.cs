/*
 * Runs the installer as a console program. It logs to PrivaTix.log in the temp folder and prints
 * each progress report as a percentage and status message. Ctrl+C requests cancellation, and the
 * program blocks until the completion handler signals, then turns the final status into the exit
 * code.
 */
using System;
using System.IO;
using System.Threading;
using UpdateProgress;

namespace PrivaTix
{
    class Program
    {
        static int Main( )
        {
            Utils.InitializeLogging( Path.Combine( Path.GetTempPath( ), "PrivaTix.log" ) );

            // Without a window there is no message loop: raise the worker's reports in order, on the thread that makes them
            SynchronizationContext.SetSynchronizationContext( new InOrderSynchronizationContext( ) );
            ManualResetEvent completed = new ManualResetEvent( false );
            DualInstaller installer = new DualInstaller(
                ( sender, e ) => Console.WriteLine( "{0}% {1}", e.ProgressPercentage, ( (DualInstaller.Status)e.UserState )._statusMessage ),
                ( sender, e ) => completed.Set( ) );
            // Setting e.Cancel keeps the process alive, so the installer can wind down and its
            // completion handler can still release the wait.
            Console.CancelKeyPress += ( sender, e ) => { e.Cancel = true; installer.CancelDownloadAndInstall( ); };

            installer.DownloadAndInstall( );
            completed.WaitOne( );

            // Any other final status, such as a failed or canceled download, exits with 1.
            return installer.CurrentStatus._value == DualInstaller.Status.StatusValue.InstallFinished ? 0 : 1;
        }

        class InOrderSynchronizationContext : SynchronizationContext
        {
            public override void Post( SendOrPostCallback callback, object state )
            {
                Send( callback, state );
            }
        }
    }
}
