/*
 * Checks the user agent and keep-alive settings that Utils.SetupWebRequestSettings puts on a
 * request. One test uses the real operating system; the other replaces Environment's OS
 * information with Windows 7 SP1.
 */
using System;
using System.Net;
using System.Reflection;
using UpdateProgress;
using Xunit;

namespace PrivaTix.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void SetupWebRequestSettingsGivesTheBoxSyncUserAgentAndNoKeepAlive( )
        {
            // The request is only configured, never sent.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create( "https://downloads.example/static/sync/release/BoxSyncInstaller_Win64.msi" );

            Utils.SetupWebRequestSettings( request );

            Assert.StartsWith( "Box Sync/3.2.64.0;", request.UserAgent );
            Assert.Contains( ( Environment.Is64BitOperatingSystem ? 64 : 32 ) + "bits/" + Environment.OSVersion.Version, request.UserAgent );
            Assert.False( request.KeepAlive );
        }

        [Fact]
        public void SetupWebRequestSettingsNamesTheServicePackOfWindows7Sp1( )
        {
            // Windows 7 SP1, whose VersionString holds only three version parts: "Microsoft Windows NT 6.1.7601 Service Pack 1"
            FieldInfo os = typeof( Environment ).GetField( "os", BindingFlags.NonPublic | BindingFlags.Static );
            // Reflection swaps Environment's private static os field for an OperatingSystem built
            // with its non-public constructor (platform, version, service pack).
            object real = os.GetValue( null );
            os.SetValue( null, Activator.CreateInstance( typeof( OperatingSystem ), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { PlatformID.Win32NT, new Version( 6, 1, 7601, 65536 ), "Service Pack 1" }, null ) );
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create( "https://downloads.example/static/sync/release/BoxSyncInstaller_Win64.msi" );
            // The finally block restores the real value even if the call throws, because the field
            // affects the whole process.
            try
            {
                Utils.SetupWebRequestSettings( request );
            }
            finally
            {
                os.SetValue( null, real );
            }

            // Name cuts VersionString at the first "6.1", which is Version.ToString(2), leaving
            // "Microsoft Windows NT". ServicePack turns "Service Pack 1" into "1", and Version
            // gives all four parts, 6.1.7601.65536.
            Assert.StartsWith( "Box Sync/3.2.64.0;Microsoft Windows NT", request.UserAgent );
            Assert.EndsWith( "SP1 " + ( Environment.Is64BitOperatingSystem ? 64 : 32 ) + "bits/6.1.7601.65536", request.UserAgent );
        }
    }
}
