/*
 * Downloads an MSI installer over HTTPS on a BackgroundWorker thread, runs it with msiexec, and
 * reports progress and a Status snapshot to delegates supplied by the caller. DownloadAndInstall
 * starts the worker. DownloadAndInstall_DoWork calls DownloadInstaller, which blocks on
 * _DownloadDoneSemaphore while the web client's async events report progress, restart an
 * inactivity timer, retry on error and finally release the semaphore. If the shared _currentStatus
 * then reads DownloadSucceeded, RunInstaller launches msiexec and blocks on
 * _InstallerDoneSemaphore until the process's Exited event releases it. DoPostInstallationWork
 * then maps the exit code to a status and copies the msiexec log. _currentStatus is written by the
 * worker and by the web client and timer callbacks, and its final value decides each branch.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using UpdateProgress;

namespace PrivaTix
{
    class DualInstaller
    {
        /// <summary>
        /// Download progress is scaled into 0..99 so that 100 stays reserved for the final report
        /// from DoWork. The same value is reported while the installer runs.
        /// </summary>
        private const int DownloadPercentageOfTotalWork = 99;
        /// <summary>
        /// This is an inactivity limit, not a total time limit: 120000 ms is two minutes without a
        /// progress event, because each DownloadProgressChanged restarts the timer.
        /// </summary>
        private const int DownloadInactivityTimeoutMS = 120000;
        /// <summary>
        /// Counts retries after the first attempt, so there are up to four attempts in all.
        /// DownloadFileCompleted counts it down.
        /// </summary>
        private const int NumDownloadRetries = 3;
        /// <summary>
        /// GetInstallerUrl concatenates these three with the MSI file name and no separators, so
        /// InstallerUrlPath must start and end with a slash.
        /// </summary>
        private const string HttpPrefix = "https://";
        private const string BoxDomain = "downloads.example";
        private const string InstallerUrlPath = "/static/sync/release/";

        /// <summary>
        /// Stores the two delegates that DownloadAndInstall later wires to the worker's events. It
        /// also prepares the Logs folder and picks the MSI name by process bitness.
        /// </summary>
        public DualInstaller( DualInstaller.ProgressChangedDelegate progressChangedDelegate, DualInstaller.RunWorkerCompletedDelegate workerCompletedDelegate )
        {
            _progressChangedDelegate = progressChangedDelegate;
            _runWorkerCompletedDelegate = workerCompletedDelegate;

            SetupInstallationFolderPaths();

            _strMsiFileName = "BoxSyncInstaller_Win32.msi";
            // IntPtr.Size is 8 only in a 64-bit process, so a 32-bit process on 64-bit Windows
            // still gets the Win32 package.
            if( IntPtr.Size == 8 )
            {
                _strMsiFileName = "BoxSyncInstaller_Win64.msi";
            }
        }

        /// <summary>
        /// Ensures the Logs folder under local application data exists; CreateDirectory also
        /// creates missing parents. It then sets the path where DoPostInstallationWork copies the
        /// msiexec log. An IO failure here propagates out of the constructor.
        /// </summary>
        private void SetupInstallationFolderPaths( )
        {
            string strRoamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string strLocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Utils.LogEntry( String.Format( "AppData Folder: {0}", strRoamingAppData ) );
            Utils.LogEntry( String.Format( "LocalAppData Folder: {0}", strLocalAppData ) );

            string strBoxInstallFolder = Path.Combine( strLocalAppData, "Box Sync" );
            string strLogsFolder = Path.Combine( strBoxInstallFolder, "Logs" );

            if( !Directory.Exists( strLogsFolder ) )
            {
                Utils.LogEntry( String.Format( "Local APPDATA\\Box Sync\\Logs folder: {0}, does not exist, create it", strLogsFolder ) );
                Directory.CreateDirectory( strLogsFolder );
            }

            {
                Utils.LogEntry( String.Format( "Final Logs folderpath: {0}", strLogsFolder ) );
            }

            // Only this bare file name is passed to msiexec, so the log is first written into the
            // download directory and copied to the full path afterwards.
            _strAutoUpgradeMsiLogFileName = "BoxSyncAutoUpgradeMsiInstaller.log";
            _strAutoUpgradeMsiLogFilePath = Path.Combine( strLogsFolder, _strAutoUpgradeMsiLogFileName );
        }

        /// <summary>
        /// This is a value type, so CurrentStatus and every ReportProgress call hand out a copy. A
        /// listener sees the state at the moment of the report, and later changes to _currentStatus
        /// do not reach it.
        /// </summary>
        public struct Status
        {
            public StatusValue _value;
            public string _statusMessage;

            public enum StatusValue
            {
                Starting,
                Downloading,
                DownloadSucceeded,
                Installing,
                InstallFinished,
                InstallFailed,
                InstallTimedOut,
                DownloadFailed,
                DownloadCanceled,
            }

            public Status( string statusMessage )
            {
                _value = StatusValue.Starting;
                _statusMessage = statusMessage;
            }
        }

        /// <summary>
        /// Returns a copy of the struct, so setting fields on the result does not change this
        /// instance.
        /// </summary>
        public Status CurrentStatus { get { return _currentStatus; } }
        private ProgressChangedDelegate _progressChangedDelegate;
        private RunWorkerCompletedDelegate _runWorkerCompletedDelegate;

        Status _currentStatus = new Status("Starting Installation");

        /// <summary>
        /// Both semaphores start at zero, so each WaitOne blocks until a callback calls Release.
        /// The maximum of Int32.MaxValue means an extra Release does not throw.
        /// </summary>
        Semaphore _InstallerDoneSemaphore = new Semaphore(0, Int32.MaxValue);
        Semaphore _DownloadDoneSemaphore = new Semaphore(0, Int32.MaxValue);

        public delegate void ProgressChangedDelegate(object sender, ProgressChangedEventArgs e);
        public delegate void RunWorkerCompletedDelegate(object sender, RunWorkerCompletedEventArgs e);

        /// <summary>
        /// Returns immediately and the work runs on a thread-pool thread. ProgressChanged and
        /// RunWorkerCompleted are raised through the synchronization context captured when
        /// RunWorkerAsync is called, such as a UI thread.
        /// </summary>
        public void DownloadAndInstall( )
        {
            BackgroundWorker worker = new BackgroundWorker( );
            // Both flags are required, because ReportProgress and CancelAsync throw
            // InvalidOperationException when the matching flag is false.
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;

            worker.DoWork += new DoWorkEventHandler( DownloadAndInstall_DoWork );
            worker.ProgressChanged += new ProgressChangedEventHandler(_progressChangedDelegate.Invoke);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_runWorkerCompletedDelegate.Invoke);

            worker.RunWorkerAsync( );
        }

        /// <summary>
        /// Only sets CancellationPending. _thisThread is assigned when DoWork begins, so a call
        /// before that does nothing. Cancellation is observed only during the download and right
        /// after it, never once msiexec has started.
        /// </summary>
        public void CancelDownloadAndInstall( )
        {
            if( _thisThread != null )
            {
                _thisThread.CancelAsync( );
            }
        }

        /// <summary>
        /// Runs on the worker thread. Any exception becomes InstallFailed, and the finally block
        /// reports 100 with the status at that moment, including after the early return for
        /// cancellation.
        /// </summary>
        private void DownloadAndInstall_DoWork( object sender, DoWorkEventArgs e )
        {
            _thisThread = sender as BackgroundWorker;

            try
            {
                Utils.LogEntry( "DownloadAndInstall_DoWork: Entering..." );

                DownloadInstaller( );

                // Setting e.Cancel makes RunWorkerCompleted see Cancelled as true. The finally
                // block still reports progress before the method leaves.
                if( _thisThread.CancellationPending )
                {
                    e.Cancel = true;
                    return;
                }

                // Only the success branch of DownloadFileCompleted sets DownloadSucceeded. A
                // timeout, a cancel, exhausted retries or an exception while starting the download
                // all arrive here with another value. For example, a timeout sets DownloadFailed,
                // the resulting cancel sets DownloadCanceled, and the else branch below sets
                // DownloadFailed again.
                if( _currentStatus._value == Status.StatusValue.DownloadSucceeded )
                {
                    Utils.LogEntry( "DownloadAndInstall_DoWork: Launch installer" );
                    RunInstaller( );

                    DoPostInstallationWork( );
                }
                else
                {
                    Utils.LogEntry( "DownloadAndInstall_DoWork: Download failed" );
                    _currentStatus._value = Status.StatusValue.DownloadFailed;
                    _currentStatus._statusMessage = "Failed to Download Installer";
                    // The same status is reported a second time with 100 from the finally block.
                    _thisThread.ReportProgress( 100, _currentStatus );
                }

              
            }
            catch( Exception ex )
            {
                Utils.LogEntry( String.Format( "DownloadAndInstall_DoWork: Error when downloading and updating. Error = {0}", ex.ToString( ) ) );
                _currentStatus._value = Status.StatusValue.InstallFailed;
                _currentStatus._statusMessage = "Installation Failed";
            }
            finally
            {
                _thisThread.ReportProgress( 100, _currentStatus );
            }

            Utils.LogEntry( "Exiting the background thread to download and install sync" );

            return;
        }

        /// <summary>
        /// HasExited and ExitCode are read here, after RunInstaller has waited for the Exited
        /// event. An exit code of 0 maps to InstallFinished and any other value to InstallFailed.
        /// </summary>
        private void DoPostInstallationWork( )
        {
            bool wasProcessExited = _msiInstallerProcess.HasExited;

            if( wasProcessExited )
            {
                Utils.LogEntry( "Installer exited in time." );
                Utils.LogEntry( String.Format( "msiexec ExitCode: {0}.", _msiInstallerProcess.ExitCode.ToString( ) ) );
                if( _msiInstallerProcess.ExitCode != 0 )
                {
                    _currentStatus._value = Status.StatusValue.InstallFailed;
                    _currentStatus._statusMessage = "Installer Failed";
                }
                else
                {
                    _currentStatus._value = Status.StatusValue.InstallFinished;
                    _currentStatus._statusMessage = "Installer Finished";
                }
            }
            else
            {
                Utils.LogEntry( "Installer did not exit, we just timed out." );
                _currentStatus._value = Status.StatusValue.InstallTimedOut;
                _currentStatus._statusMessage = "Installer Process Timed Out";
            }

            _thisThread.ReportProgress( DownloadPercentageOfTotalWork, _currentStatus );

            // msiexec wrote its log relative to its working directory, which is the download
            // directory. Copying it to the Logs folder keeps it after DownloadInstaller deletes
            // the Updates folder on a later run.
            string installerLogFileSourcePath = Path.Combine( _strNewInstallerDownloadDirectory, _strAutoUpgradeMsiLogFileName );
            try
            {
                Utils.LogEntry( "Installer exited or timed-out" );
                Utils.LogEntry( String.Format( "Copy Installer Log from: {0} to: {1}.", installerLogFileSourcePath, _strAutoUpgradeMsiLogFilePath ) );
                // A missing log is skipped without a message. Overwrite is true, so a log from an
                // earlier run is replaced. A copy failure is only logged and does not change the
                // status.
                if( File.Exists( installerLogFileSourcePath ) )
                {
                    File.Copy( installerLogFileSourcePath, _strAutoUpgradeMsiLogFilePath, true );
                }
            }
            catch( Exception ex )
            {
                Utils.LogEntry( String.Format( "Error when Copying Installer Log from: {0} to: {1}.\nError: {2}\n{3}",
                    installerLogFileSourcePath, _strAutoUpgradeMsiLogFilePath, ex.ToString( ), ex.StackTrace.ToString( ) ) );
            }

            _thisThread.ReportProgress( DownloadPercentageOfTotalWork, _currentStatus );
        }

        /// <summary>
        /// Process raises this on a thread-pool thread when msiexec exits. Releasing the semaphore
        /// unblocks RunInstaller.
        /// </summary>
        void InstallerExitedCallback( object sender, EventArgs e )
        {
            _InstallerDoneSemaphore.Release( );
        }

        /// <summary>
        /// When the download directory is null or empty, this sets InstallFailed and returns
        /// without starting a process.
        /// </summary>
        private void RunInstaller( )
        {
            Utils.LogEntry( String.Format( "RunInstaller: installFolder: {0}", _strNewInstallerDownloadDirectory ) );

            if( String.IsNullOrEmpty( _strNewInstallerDownloadDirectory ) )
            {
                _currentStatus._value = Status.StatusValue.InstallFailed;
                _currentStatus._statusMessage = "Installer location is invalid or unknown";
                Utils.LogEntry( "RunInstaller: Incoming installFolder is null or empty. Installation failed." );
                return;
            }

            Utils.LogEntry( String.Format( "UserNameFromWindowsIdentity: {0}, Env.UserName: {1}, Env.DomainName: {2}",
                                   WindowsIdentity.GetCurrent( ).Name, Environment.UserName, Environment.UserDomainName ) );

            string workingDirectory = _strNewInstallerDownloadDirectory;
            string executable = "msiexec";
            // Both file names are relative, so msiexec resolves them against WorkingDirectory. /i
            // installs the package, and /l*xv logs all messages verbosely, with extra debugging
            // information, to the named file.
            string arguments = "/i " + _strMsiFileName + " /l*xv " + _strAutoUpgradeMsiLogFileName + " ";

            Utils.LogEntry( String.Format( "msiexec working dir: {0}", workingDirectory ) );
            Utils.LogEntry( String.Format( "installer launched command-line as loggedin-user: {0} {1}", executable, arguments ) );
            Utils.LogEntry( String.Format( "installer launched command-line: msiexec {0}", arguments ) );

            ProcessStartInfo startInfo = new ProcessStartInfo( );
            startInfo.FileName = executable;
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.Arguments = arguments;


            _msiInstallerProcess = new Process( );
            _msiInstallerProcess.StartInfo = startInfo;
            // Without EnableRaisingEvents the Exited event is never raised, and the untimed
            // WaitOne below would not return.
            _msiInstallerProcess.EnableRaisingEvents = true;
            _msiInstallerProcess.Exited += new EventHandler( InstallerExitedCallback );

            _msiInstallerProcess.Start( );

            // Reported with 99 so that the progress stays below complete while msiexec runs.
            _currentStatus._value = Status.StatusValue.Installing;
            _currentStatus._statusMessage = "Installing";
            _thisThread.ReportProgress( DownloadPercentageOfTotalWork, _currentStatus );

            // Block until the installer process exits
            _InstallerDoneSemaphore.WaitOne( );
        }

        /// <summary>
        /// Empties the Updates folder, creates a fresh subfolder named from the current date and
        /// time, and downloads the MSI into it. The overload it calls returns only after the
        /// download succeeds, fails or is canceled.
        /// </summary>
        private void DownloadInstaller( )
        {
            // Delete any old update installers that were downloaded
            string desiredInstallerDownloadLocation = GetInstallerDownloadLocation( );

            if( Directory.Exists( desiredInstallerDownloadLocation ) )
            {
                try
                {
                    Utils.LogEntry( "DownloadInstaller: Cleanup updates folder if it has previous updates downloaded." );
                    // The recursive delete followed by recreation removes earlier downloads and
                    // logs. If this fails, the error is logged and the download still proceeds
                    // into a new subfolder.
                    Directory.Delete( desiredInstallerDownloadLocation, true );
                    Directory.CreateDirectory( desiredInstallerDownloadLocation );
                }
                catch( Exception ex )
                {
                    Utils.LogEntry( "DownloadInstaller: Error while cleaning up: " + ex.ToString( ) );
                }
            }


            // Kept in a field because RunInstaller uses it as msiexec's working directory and
            // DoPostInstallationWork looks for the log there.
            _strNewInstallerDownloadDirectory = Path.Combine( desiredInstallerDownloadLocation, Utils.GetCurrentDateTimeString( ) );

            // Create the folder if it doesnt exist
            if( !Directory.Exists( _strNewInstallerDownloadDirectory ) )
            {
                Utils.LogEntry( "DownloadInstaller: Creating " + _strNewInstallerDownloadDirectory );

                try
                {
                    Directory.CreateDirectory( _strNewInstallerDownloadDirectory );
                }
                catch( Exception ex )
                {
                    Utils.LogEntry( "DownloadInstaller: Error while Creating Updates folder: " + ex.ToString( ) );
                    // Rethrown so that DoWork's catch turns it into InstallFailed instead of
                    // attempting a download into a missing folder.
                    throw ex;
                }
            }

            Utils.LogEntry( String.Format( "DownloadInstaller: newInstallerDownloadDirectory={0}", _strNewInstallerDownloadDirectory ) );

            // Figure out the installer file path
            string fileName = _strMsiFileName;

            // Save the installer
            string installerDownloadDestination = Path.Combine( _strNewInstallerDownloadDirectory, fileName);

            Utils.LogEntry(String.Format("DownloadInstaller: installerDownloadDestinationPath={0}", installerDownloadDestination));

            int retry = NumDownloadRetries;
            Utils.LogEntry( String.Format( "DownloadInstaller: Downloading to {0} with retry {1}", installerDownloadDestination, retry ) );

            // Start the download
            DownloadInstaller( installerDownloadDestination, retry );
        }

        /// <summary>
        /// Returns the Updates folder under local application data, creating it first if it does
        /// not exist.
        /// </summary>
        private string GetInstallerDownloadLocation( )
        {
            Utils.LogEntry( "GetInstallerDownloadLocation: Entering" );
            string strLocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Utils.LogEntry( String.Format( "LocalAppData Folder: {0}", strLocalAppData ) );

            string strBoxInstallFolder = Path.Combine( strLocalAppData, "Box Sync" );
            string strUpdatesFolder = Path.Combine( strBoxInstallFolder, "Updates" );

            if( !Directory.Exists( strUpdatesFolder ) )
            {
                Utils.LogEntry( String.Format( "Local APPDATA\\Box Sync\\Updates folder: {0}, does not exist, create it", strUpdatesFolder ) );
                Directory.CreateDirectory( strUpdatesFolder );
            }

            {
                Utils.LogEntry( String.Format( "Final installer folderpath: {0}", strUpdatesFolder ) );
            }

            Utils.LogEntry( "GetInstallerDownloadLocation: returning " + strUpdatesFolder );

            return strUpdatesFolder;
        }

        /// <summary>
        /// Starts one asynchronous download and blocks the worker on _DownloadDoneSemaphore until
        /// DownloadFileCompleted releases it. If anything throws before the wait, the error is only
        /// logged and the status stays Downloading, which DoWork treats as a failed download.
        /// </summary>
        private void DownloadInstaller( string installerDownloadDestination, int retry )
        {
            Utils.LogEntry( String.Format( "DownloadInstaller: installerDownloadDestination= {0}, retry: {1}",
                installerDownloadDestination, retry ) );
            _currentStatus._value = Status.StatusValue.Downloading;
            _currentStatus._statusMessage = "Downloading Box Sync...";
            _thisThread.ReportProgress( 0, _currentStatus );

            try
            {
                // Download to newInstaller folder
                Utils.LogEntry( "DownloadInstaller: Starting download" );
                BoxWebClient wc = new BoxWebClient( 0 );

                // download a deterministic file
                Utils.LogEntry( "DownloadInstaller: Get AU link." );
                string sDnldLoc = GetInstallerUrl( );

                // setup client settings for abstraction reasons
                Utils.LogEntry( "DownloadInstaller: setup Client settings." );
                Utils.SetupWebClientSettings( wc, sDnldLoc );

                // initiate the dowload to the file
                Utils.LogEntry( "DownloadInstaller: Dowload file to " + installerDownloadDestination );

                wc.DownloadFileCompleted += new AsyncCompletedEventHandler( DownloadFileCompleted );
                wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler( DownloadProgressChanged );

                System.Timers.Timer downloadTimeoutTimer = new System.Timers.Timer();
                // The lambda captures wc so that DownloadTimedOut can cancel this client. The
                // timer itself arrives as sender so that it can be stopped.
                downloadTimeoutTimer.Elapsed += new ElapsedEventHandler( (sender2, args) => { DownloadTimedOut(sender2, wc); } );
                downloadTimeoutTimer.Interval = DownloadInactivityTimeoutMS;

                // Passed as the userState of DownloadFileAsync and handed back to each event
                // handler in UserState. As a struct it is boxed, so a handler's changes reach
                // later events only when the changed copy is passed again, as the retry does. The
                // Timer is a reference, so every copy shares it.
                DownloadStateBundle downloadState;
                downloadState._retry = retry;
                downloadState._installerUrl = sDnldLoc;
                downloadState._installerDownloadDestination = installerDownloadDestination;
                downloadState._downloadTimeoutTimer = downloadTimeoutTimer;

                wc.DownloadFileAsync( new Uri( sDnldLoc ), installerDownloadDestination, downloadState );
                // The timer starts after the request is issued, so the first window runs from then
                // until the first progress event.
                downloadTimeoutTimer.Start();

                _DownloadDoneSemaphore.WaitOne( );
            }
            catch( System.Exception ex )
            {
                Utils.LogEntry( "DownloadInstaller: Error when downloading new installer. Ex: " + ex.ToString( ) );
            }

            Utils.LogEntry( "DownloadInstaller: Leaving." );
        }

        /// <summary>
        /// Runs on a thread-pool thread when no progress event arrived within the interval.
        /// CancelAsync makes DownloadFileCompleted fire with Cancelled set, which replaces the
        /// DownloadFailed status set here with DownloadCanceled and releases the worker. Timers
        /// repeat by default, so stopping this one prevents further firings.
        /// </summary>
        private void DownloadTimedOut( object sender, BoxWebClient webClient )
        {
            Utils.LogEntry( "DownloadTimedOut: Download timed out. Canceling download..." );
            _currentStatus._value = Status.StatusValue.DownloadFailed;
            _currentStatus._statusMessage = "Download timed out";

            webClient.CancelAsync();
            // Removing a new delegate instance works because delegate equality compares target and
            // method, so this unsubscribes the handler added in DownloadInstaller.
            webClient.DownloadProgressChanged -= new DownloadProgressChangedEventHandler( DownloadProgressChanged );

            System.Timers.Timer updateDownloadTimeoutTimer = (System.Timers.Timer)sender;
            updateDownloadTimeoutTimer.Stop();
        }

        /// <summary>
        /// Each progress event restarts the inactivity timer. Percentages are scaled into 0..99
        /// with integer division: 50 becomes 50 * 99 / 100 = 49, and 100 becomes 99.
        /// </summary>
        private void DownloadProgressChanged( object sender, DownloadProgressChangedEventArgs e )
        {
            DownloadStateBundle downloadState = (DownloadStateBundle)e.UserState;
            downloadState._downloadTimeoutTimer.Stop();
            downloadState._downloadTimeoutTimer.Start();

            _thisThread.ReportProgress( e.ProgressPercentage * DownloadPercentageOfTotalWork / 100, _currentStatus );

            // This is the only place worker cancellation reaches an active download, so a cancel
            // request takes effect at the next progress event.
            if( _thisThread.CancellationPending )
            {
                downloadState._downloadTimeoutTimer.Stop();
                Utils.LogEntry( "DownloadProgressChanged: Canceling download..." );
                BoxWebClient wc = (BoxWebClient)sender;
                wc.CancelAsync();
                wc.DownloadProgressChanged -= new DownloadProgressChangedEventHandler( DownloadProgressChanged );
            }

            return;
        }

        /// <summary>
        /// Per-download context carried through the userState of the web client.
        /// </summary>
        struct DownloadStateBundle
        {
            public string _installerUrl;
            public string _installerDownloadDestination;
            public int _retry;
            public System.Timers.Timer _downloadTimeoutTimer;
        }

        /// <summary>
        /// Releases the semaphore once per outcome: a cancel, a success, or a failure with no
        /// retries left. A retry starts a new download instead and leaves the worker blocked.
        /// </summary>
        private void DownloadFileCompleted( object sender, AsyncCompletedEventArgs e )
        {
            DownloadStateBundle downloadState = (DownloadStateBundle)e.UserState;
            downloadState._downloadTimeoutTimer.Stop();

            if( e.Cancelled )
            {
                Utils.LogEntry( "DownloadFileCompleted: Download canceled" );
                _currentStatus._value = Status.StatusValue.DownloadCanceled;
                _currentStatus._statusMessage = "Download Canceled";
                _DownloadDoneSemaphore.Release( );
            }
            else if( e.Error != null )
            {
                Utils.LogEntry( "DownloadFileCompleted: Error when downloading new update. Ex: " + e.Error.ToString( ) );
                // With NumDownloadRetries at 3, failures see 3, 2 and 1 and retry. The fourth
                // failure sees 0 and ends as DownloadFailed.
                if( downloadState._retry >= 1 )
                {
                    Utils.LogEntry( "DownloadFileCompleted: Retrying download..." );
                    BoxWebClient wc = (BoxWebClient)sender;
                    // The decrement changes the unboxed local copy, which is then passed as the
                    // new userState, so the next completion sees the lower count.
                    downloadState._retry--;
                    wc.DownloadFileAsync( new Uri( downloadState._installerUrl ), downloadState._installerDownloadDestination, downloadState );
                    // The timer was stopped on entry to this handler and is restarted for the new
                    // attempt.
                    downloadState._downloadTimeoutTimer.Start();
                }
                else
                {
                    Utils.LogEntry( "DownloadFileCompleted: Max download retries reached.  Download failed." );
                    _currentStatus._value = Status.StatusValue.DownloadFailed;
                    _currentStatus._statusMessage = "Download Failed";
                    _DownloadDoneSemaphore.Release( );
                }
            }
            else
            {
                Utils.LogEntry( "DownloadFileCompleted: Download succeeded" );
                _currentStatus._value = Status.StatusValue.DownloadSucceeded;
                _currentStatus._statusMessage = "Download Succeeded";
                // Reported as 99 rather than 100. The worker then moves on to the installer.
                _thisThread.ReportProgress( DownloadPercentageOfTotalWork, _currentStatus );
                _DownloadDoneSemaphore.Release( );
            }

            return;
        }

        /// <summary>
        /// Builds the URL from the constants and the bitness-specific MSI name chosen in the
        /// constructor.
        /// </summary>
        private string GetInstallerUrl( )
        {
            Utils.LogEntry( "GetInstallerUrl: Entering" );
            string installerUrlPath = InstallerUrlPath + _strMsiFileName;
            string url = HttpPrefix + BoxDomain + installerUrlPath;

            Utils.LogEntry("GetInstallerUrl: returning " + url);
            return url;
        }

        /// <summary>
        /// Assigned at the start of DoWork and used by the download and install steps to report
        /// progress and check cancellation. It is null until the worker runs.
        /// </summary>
        BackgroundWorker _thisThread = null;

        // File names
        private string _strMsiFileName;
        /// <summary>
        /// Null until DownloadInstaller sets it. RunInstaller does not start msiexec while it is
        /// null or empty.
        /// </summary>
        private string _strNewInstallerDownloadDirectory;
        private string _strAutoUpgradeMsiLogFileName;
        private string _strAutoUpgradeMsiLogFilePath;
        /// <summary>
        /// Created by RunInstaller and read by DoPostInstallationWork after the Exited event.
        /// </summary>
        private Process _msiInstallerProcess;
    }
}
