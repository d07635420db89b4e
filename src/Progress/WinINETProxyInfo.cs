/*
 * Uses P/Invoke into winhttp.dll to read the current user's IE proxy settings and to resolve the
 * proxy for a URL from auto-detect or a PAC file. Utils calls GetProxyConfig first and, when that
 * returns an auto-config URL, calls GetDynamicProxy with that URL and the target. Both methods
 * copy the native strings into managed strings and free the native buffers with
 * Marshal.FreeHGlobal. They report failure with a false return and the Win32 error code instead of
 * throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace UpdateProgress
{
	public class WinINETProxyInfo
	{
		#region Structs
		/// <summary>
		/// Mirrors the native IE proxy config struct; field order and types must match its layout
		/// for WinHTTP to fill it. The string fields stay IntPtr so they can be freed after
		/// copying.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
		{
			[MarshalAs(UnmanagedType.Bool)]
			public bool AutoDetect;

			// the strings are allocated by WinHTTP with GlobalAlloc: the caller frees them
			public IntPtr AutoConfigUrl;

			public IntPtr Proxy;

            // Separated by ';' to indicate which servers should bypass proxy. (proxy map should apply a proxy bypass)
			public IntPtr ProxyBypass;
		}

		/// <summary>
		/// Mirrors the native autoproxy options struct. lpszAutoConfigUrl is marshaled as a wide
		/// string for the call, and the reserved fields keep later fields at their native offsets.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WINHTTP_AUTOPROXY_OPTIONS
		{
			[MarshalAs(UnmanagedType.U4)]
			public Int32 dwFlags;

			[MarshalAs(UnmanagedType.U4)]
			public Int32 dwAutoDetectFlags;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string lpszAutoConfigUrl;

			private IntPtr lpvReserved;

			[MarshalAs(UnmanagedType.U4)]
			private Int32 dwReserved;

			public bool fAutoLoginIfChallenged;
		}

		/// <summary>
		/// Receives the resolved proxy; both string pointers are native buffers that the caller
		/// frees.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WINHTTP_PROXY_INFO
		{
			[MarshalAs(UnmanagedType.U4)]
			private Int32 dwAccessType;
			public IntPtr lpszProxy;
			public IntPtr lpszProxyBypass;
		}

		#endregion
		
		#region Winhttp Interop
		private static readonly IntPtr WINHTTP_NO_PROXY_NAME = IntPtr.Zero;
		private static readonly IntPtr WINHTTP_NO_PROXY_BYPASS = IntPtr.Zero;
		/// <summary>
		/// The two auto-detect type flags select discovery through DHCP and through DNS A records.
		/// </summary>
		private const int WINHTTP_AUTOPROXY_AUTO_DETECT = 0x00000001;
		private const int WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
		private const int WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;
		private const int WINHTTP_AUTOPROXY_CONFIG_URL = 0x00000002;
		private const int WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0;
		private const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
		private const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;

		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool WinHttpGetIEProxyConfigForCurrentUser ( ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool WinHttpGetProxyForUrl (IntPtr http, string url,
									ref WINHTTP_AUTOPROXY_OPTIONS options, ref WINHTTP_PROXY_INFO info);

		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WinHttpOpen(string lpszAgent, /* LPCWSTR */
										[MarshalAs(UnmanagedType.U4)]Int32 dwAccessType, /* DWORD */
										IntPtr lpszProxy, /* LPCWSTR */
										IntPtr lpszProxyBypass, /* LPCWSTR */
										[MarshalAs(UnmanagedType.U4)]Int32 dwFlags /* DWORD */);
		[DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool WinHttpCloseHandle(IntPtr hInternet);
		#endregion

		/// <summary>
		/// Copies the IE proxy settings into the out parameters and returns true. On failure it
		/// returns false with errorCode from GetLastWin32Error, which works because the import sets
		/// SetLastError. An exception is logged and returns false with errorCode 0. A setting
		/// missing from the config has a zero pointer, which PtrToStringUni turns into null rather
		/// than String.Empty.
		/// </summary>
		public static bool GetProxyConfig(out bool autoDetect, out string autoConfigUrl, out string proxy, out string proxyBypass, out int errorCode)
		{
			bool bResult = false;

			// initialize the out parameters
			autoDetect = false;
			autoConfigUrl = String.Empty;
			proxy = String.Empty;
			proxyBypass = String.Empty;
            errorCode = 0;

            try
            {
                // get the proxy setting from IE Proxy Configuration for Current User
                WINHTTP_CURRENT_USER_IE_PROXY_CONFIG ieProxyConfig = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
                if (WinHttpGetIEProxyConfigForCurrentUser(ref ieProxyConfig))
                {
                    autoDetect = ieProxyConfig.AutoDetect;
                    autoConfigUrl = Marshal.PtrToStringUni(ieProxyConfig.AutoConfigUrl);
                    proxy = Marshal.PtrToStringUni(ieProxyConfig.Proxy);
                    proxyBypass = Marshal.PtrToStringUni(ieProxyConfig.ProxyBypass);
                    // Freed only after all three strings are copied, so the managed copies never
                    // read released memory.
                    Marshal.FreeHGlobal(ieProxyConfig.AutoConfigUrl);
                    Marshal.FreeHGlobal(ieProxyConfig.Proxy);
                    Marshal.FreeHGlobal(ieProxyConfig.ProxyBypass);
                    bResult = true;
                }
                else
                {
                    // if fails, get the last error code
                    errorCode = Marshal.GetLastWin32Error();
                }
            }
            catch (Exception e)
            {
                Utils.LogEntry("GetProxyConfig(): Exception: " + e.Message);
            }

			return bResult;
		}

		/// <summary>
		/// Resolves the proxy for url. autoDetect adds the auto-detect flags, a non-empty
		/// autoConfigUrl adds the config-URL flag, and both can be set together. On success proxy
		/// holds the WinHTTP proxy list, which may name several servers that Utils splits on ';' or
		/// spaces; the resolved bypass string is discarded. errorCode is set only when
		/// WinHttpGetProxyForUrl returns false.
		/// </summary>
		public static bool GetDynamicProxy(bool autoDetect, string autoConfigUrl, string url, out string proxy, out int errorCode)
		{
			bool bResult = false;

			// initialize the out parameters
			proxy = String.Empty;
			errorCode = 0;

			// get the connection handle
			IntPtr hConnection = WinHttpOpen(Utils.s_strBoxDesktopAppName,
											WINHTTP_ACCESS_TYPE_DEFAULT_PROXY,
											WINHTTP_NO_PROXY_NAME, WINHTTP_NO_PROXY_BYPASS, 0);

            try
            {
                // setup the autoproxy options
                WINHTTP_AUTOPROXY_OPTIONS AutoProxyOptions = new WINHTTP_AUTOPROXY_OPTIONS();
                AutoProxyOptions.dwFlags = 0;
                AutoProxyOptions.dwAutoDetectFlags = 0;
                // Lets WinHTTP send the current user's credentials if fetching the PAC file meets
                // an authentication challenge.
                AutoProxyOptions.fAutoLoginIfChallenged = true;

                if (autoDetect)
                {
                    AutoProxyOptions.dwFlags |= WINHTTP_AUTOPROXY_AUTO_DETECT;
                    AutoProxyOptions.dwAutoDetectFlags = WINHTTP_AUTO_DETECT_TYPE_DHCP | WINHTTP_AUTO_DETECT_TYPE_DNS_A;
                }

                if (!string.IsNullOrEmpty(autoConfigUrl))
                {
                    AutoProxyOptions.lpszAutoConfigUrl = autoConfigUrl;
                    AutoProxyOptions.dwFlags |= WINHTTP_AUTOPROXY_CONFIG_URL;
                }

                WINHTTP_PROXY_INFO winINETProxyInfo = new WINHTTP_PROXY_INFO();

                // get the proxy information for the URL based on the autoproxy options
                bResult = WinHttpGetProxyForUrl(hConnection, url, ref AutoProxyOptions, ref winINETProxyInfo);

                if (bResult)
                {
                    proxy = Marshal.PtrToStringUni(winINETProxyInfo.lpszProxy);
                    // Both returned strings are freed even though only the proxy list is kept.
                    Marshal.FreeHGlobal(winINETProxyInfo.lpszProxy);
                    Marshal.FreeHGlobal(winINETProxyInfo.lpszProxyBypass);
                }
                else
                {
                    errorCode = Marshal.GetLastWin32Error();
                    Utils.LogEntry("WinHTTPGetProxyForURL gets error: " + errorCode);
                }
            }
            catch (Exception e)
            {
                bResult = false;
                Utils.LogEntry("GetDynamicProxy(): Exception: " + e.Message);
            }
            finally
            {
                // close the connection handle
                WinHttpCloseHandle(hConnection);
            }
			
			return bResult;
		}
	}
}
