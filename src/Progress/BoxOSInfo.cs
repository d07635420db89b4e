using System;

namespace UpdateProgress
{
	class BoxOSInfo
	{
		// the operating system's name, such as "Microsoft Windows NT" or "Unix"
		public static string Name
		{
			// Text before the first major.minor: "Microsoft Windows NT 6.1.7601 Service Pack 1"
			// gives "Microsoft Windows NT".
			get { return Environment.OSVersion.VersionString.Substring(0, Environment.OSVersion.VersionString.IndexOf(Environment.OSVersion.Version.ToString(2))).Trim(); }
		}

		// the service pack's number alone, empty where there is none
		public static string ServicePack
		{
			get { return Environment.OSVersion.ServicePack.Replace("Service Pack", "").Trim(); }
		}

		/// <summary>
		/// Bitness of the operating system, not of the process.
		/// </summary>
		public static int Bits
		{
			get { return Environment.Is64BitOperatingSystem ? 64 : 32; }
		}

		public static string Version
		{
			get { return Environment.OSVersion.Version.ToString(); }
		}
	}
}
