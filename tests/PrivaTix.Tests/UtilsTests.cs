using System;
using System.Net;
using UpdateProgress;
using Xunit;

namespace PrivaTix.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void SetupWebRequestSettingsGivesTheBoxSyncUserAgentAndNoKeepAlive( )
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create( "https://downloads.example/static/sync/release/BoxSyncInstaller_Win64.msi" );

            Utils.SetupWebRequestSettings( request );

            Assert.StartsWith( "Box Sync/3.2.64.0;", request.UserAgent );
            Assert.Contains( ( Environment.Is64BitOperatingSystem ? 64 : 32 ) + "bits/" + Environment.OSVersion.Version, request.UserAgent );
            Assert.False( request.KeepAlive );
        }
    }
}
