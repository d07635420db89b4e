/*
 * Static helpers for a progress app: a timestamped log file, read-only DWORD and string lookups
 * under the HKLM Box.net key, proxy and header setup for outgoing web requests, and a process
 * lookup by name and session. InitializeLogging must run first, because LogEntry only appends to a
 * file that already exists and every other helper logs through it. Proxy discovery reads the
 * user's IE settings through WinINETProxyInfo and, when a PAC URL is set, resolves the proxy for
 * the target URL through WinHTTP; otherwise it falls back to the system proxy. Nearly every helper
 * catches its own exceptions and returns a default, null or nothing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;
using System.Diagnostics;

namespace UpdateProgress
{
	class Utils
	{
		// Log file helper functions
		#region HelperFunctions
		// Box app name for version and settings
		public static string s_strBoxDesktopAppName = "Box Sync";
		public static string s_strBoxSyncVersion = "3.2.64.0";
		public static string s_DefaultBoxUserAgent = s_strBoxDesktopAppName + "/" + s_strBoxSyncVersion;

		/// <summary>
		/// Joins the culture's short date and long time with '_' and turns every ':', space, '\\'
		/// and '/' into '_', giving a string usable in a file name; its exact shape depends on the
		/// current culture.
		/// </summary>
		public static string GetCurrentDateTimeString()
		{
			DateTime theDateTime = DateTime.Now;
			string strDateTime = theDateTime.ToShortDateString() + "_" + theDateTime.ToLongTimeString();
			strDateTime = strDateTime.Replace(':', '_');
			strDateTime = strDateTime.Replace(' ', '_');
			strDateTime = strDateTime.Replace('\\', '_');
			strDateTime = strDateTime.Replace('/', '_');

			return (strDateTime);
		}

		/// <summary>
		/// Builds the log-line prefix: short date, a space, the long time with
		/// ".&lt;milliseconds&gt;" inserted before its last space (before an AM/PM marker when
		/// there is one) or appended if there is no space, then " - ". Milliseconds are not
		/// zero-padded: at 7 ms, "3:04:05 PM" becomes "3:04:05.7 PM". If an exception occurs,
		/// whatever strTime holds at that point is returned.
		/// </summary>
		public static string GetCurrentTimeStampString()
		{
			DateTime theDateTime = DateTime.Now;
			string strTimeStamp = theDateTime.ToShortDateString();
			string strTime = theDateTime.ToLongTimeString();
			string strMS = "." + theDateTime.Millisecond.ToString();
			try
			{
				int insertPos = strTime.LastIndexOf(" ");
				if (insertPos >= 0)
					strTime = strTime.Insert(strTime.LastIndexOf(" "), strMS);
				else
					strTime = strTime + strMS;

				strTime = strTimeStamp + " " + strTime + " - ";
			}
			catch (Exception)
			{ }

			return (strTime);
		}

		/// <summary>
		/// Null until InitializeLogging runs; while it is null or empty, LogEntry writes nothing.
		/// </summary>
		private static string s_strLogFilePath = null;
		/// <summary>
		/// Overwrites the file with two header lines, so each run starts a fresh log. A null or
		/// empty path turns logging off, and a failed write is swallowed, which keeps LogEntry
		/// silent if the file was never created.
		/// </summary>
		public static void InitializeLogging(string logFilePath)
		{
			s_strLogFilePath = logFilePath;

			if (!string.IsNullOrEmpty(s_strLogFilePath))
			{
				try
				{
					// erase any previous contents
					File.WriteAllText(logFilePath, GetCurrentTimeStampString() + ": --------------------------\n");
					File.AppendAllText(logFilePath, GetCurrentTimeStampString() + ": Begin ProgressApp Log\n");
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Appends one line whose prefix from GetCurrentTimeStampString already ends in " - ". It
		/// never throws, and it drops messages if logging was not initialized or the file has been
		/// deleted.
		/// </summary>
		public static void LogEntry(string msg)
		{
			try
			{
				// File only gets created by InitializeLogging.
				if (!string.IsNullOrEmpty(s_strLogFilePath) && File.Exists(s_strLogFilePath))
				{
					File.AppendAllText(s_strLogFilePath, GetCurrentTimeStampString() + msg + "\n");
				}
			}
			catch (Exception)
			{
			}
		}
		#endregion

		// Registry helper functions
		#region Registry

		public static int GetRegistryValueDWORD(RegistryKey regKey, string valueName, int defaultVal)
		{
			int dwordVal = defaultVal;

			try
			{
				if (regKey == null)
					return dwordVal;

				// GetValue returns the default for a missing value; a value stored as another type
				// (a string, for example) makes the int cast throw, and the catch returns
				// defaultVal because the assignment never happened.
				dwordVal = (int)regKey.GetValue(valueName, dwordVal);
			}
			catch (Exception)
			{ }

			return dwordVal;
		}

		public static int GetRegistrySubKeyValueDWORD(RegistryKey regKey, string subkey, string valueName, int defaultVal)
		{
			int dwordVal = defaultVal;

			try
			{
				if (regKey == null)
					return dwordVal;

				// try reading the subKey
				RegistryKey subKey = regKey.OpenSubKey(subkey, RegistryKeyPermissionCheck.ReadSubTree);

				// OpenSubKey returns null for a missing subkey, which leaves the default in place.
				if (subKey != null)
				{
					dwordVal = GetRegistryValueDWORD(subKey, valueName, dwordVal);

					// GetRegistryValueDWORD catches its own exceptions and so always returns,
					// which means an opened subkey is always closed here.
					subKey.Close();
				}
			}
			catch (Exception)
			{ }

			return dwordVal;
		}

		public static string GetRegistryValueString(RegistryKey regKey, string valueName, string defaultStr)
		{
			string tmpStr = defaultStr;

			try
			{
				if (regKey == null)
					return tmpStr;

				// A value of another type, such as a DWORD, makes this cast throw and the default
				// is returned.
				tmpStr = (string)regKey.GetValue(valueName, tmpStr);
			}
			catch (Exception)
			{ }

			return tmpStr;
		}

		public static string GetRegistrySubKeyValueString(RegistryKey regKey, string subkey, string valueName, string defaultStr)
		{
			string tmpStr = defaultStr;

			try
			{
				if (regKey == null)
					return tmpStr;

				// try reading the subKey
				RegistryKey subKey = regKey.OpenSubKey(subkey, RegistryKeyPermissionCheck.ReadSubTree);

				if (subKey != null)
				{
					tmpStr = GetRegistryValueString(subKey, valueName, tmpStr);

					subKey.Close();
				}
			}
			catch (Exception)
			{ }

			return tmpStr;
		}

		/// <summary>
		/// Opens HKLM\Software\Box.net\&lt;appName&gt;\ read-only, or returns null if the key is
		/// missing or cannot be opened. The caller owns the returned key and must Close it.
		/// </summary>
		public static RegistryKey GetBoxAppMachineRegistryKeyWithReadAccess(string appName)
		{
			RegistryKey boxRegKey = null;

			try
			{
				// try HKLM
				if (boxRegKey == null)
				{
					string registryKeyName = @"Software\Box.net" + "\\" + appName + "\\";
					boxRegKey = Registry.LocalMachine.OpenSubKey(registryKeyName, RegistryKeyPermissionCheck.ReadSubTree);
				}
			}
			catch (Exception)
			{
			}

			return boxRegKey;
		}

		public static string GetBoxMachineRegistryString(string appName, string subkey, string valueName, string defaultStr)
		{
			string regSetting = defaultStr;

			try
			{
				RegistryKey regKey = GetBoxAppMachineRegistryKeyWithReadAccess(appName);

				if (regKey != null)
				{
					// A null or empty subkey reads valueName directly under the app key; otherwise
					// it reads from that subkey. defaultStr is passed down through each level as
					// the fallback.
					if (subkey == null || subkey.Equals(""))
						regSetting = GetRegistryValueString(regKey, valueName, regSetting);
					else
						regSetting = GetRegistrySubKeyValueString(regKey, subkey, valueName, regSetting);
					
					regKey.Close();
				}
			}
			catch (Exception)
			{
			}

			return regSetting;
		}

		public static int GetBoxMachineRegistryDWORD(string appName, string subkey, string valueName, int defaulValue)
		{
			int regSetting = defaulValue;

			try
			{
				RegistryKey regKey = GetBoxAppMachineRegistryKeyWithReadAccess(appName);
				if (regKey != null)
				{
					if (subkey == null || subkey.Equals(""))
						regSetting = GetRegistryValueDWORD(regKey, valueName, regSetting);
					else
						regSetting = GetRegistrySubKeyValueDWORD(regKey, subkey, valueName, regSetting);

					regKey.Close();
				}
			}
			catch (Exception) { }

			return regSetting;
		}
		#endregion
		
		// Proxy helper functions
		#region Proxy

		public static IWebProxy GetWebProxySettings(string url)
		{
			// Stays null if anything below throws, so callers then fall back to
			// WebRequest.GetSystemWebProxy.
			IWebProxy iWebProxy = null;
			int errorCode = 0;

			try
			{
				// first, try WinINET, which can handle auto PAC scripts if they are configured
				WebProxy webProxy = null;

				// find out Proxy configuration
				bool autoDetect;
				string autoConfigUrl;
				string serverList;
				string bypassList;

				// A WebProxy is built only when the IE settings contain an auto-config (PAC) URL
				// and WinHTTP resolves it for this url. A fixed server list from the IE settings
				// is not read on this path, so that case ends in the system-proxy fallback below.
				if (WinINETProxyInfo.GetProxyConfig(out autoDetect, out autoConfigUrl, out serverList, out bypassList, out errorCode))
				{
					if (!String.IsNullOrEmpty(autoConfigUrl))
					{
						LogEntry("GetWebProxySettings(): Using WinINET AutoConfigURL: " + autoConfigUrl);
						// determine the proxy for the url
						if (WinINETProxyInfo.GetDynamicProxy(autoDetect, autoConfigUrl, url, out serverList, out errorCode))
						{
							Uri uri = new Uri(url);
							LogEntry("GetWebProxySettings(): Resovling URL=" + uri.Host + " to Proxy=" + serverList);

							// serverList may contain multiple proxy servers seperated by a semi-colon or space
							string proxy = serverList;

							if (!String.IsNullOrEmpty(serverList))
							{
								// For example, "proxy1:8080;proxy2:8080" splits into two entries,
								// and only "proxy1:8080" is passed to WebProxy.
								string[] servers = serverList.Split(new char[] { ';', ' ' });

								if (servers.Length > 0)
								{
									proxy = servers[0]; // just use the first one
								}
							}

							LogEntry("GetWebProxySettings(): Creating .NET WebProxy: " + proxy);
							webProxy = new WebProxy(proxy);
						}

						// Set the bypass list for the web proxy
						if (webProxy != null && !String.IsNullOrEmpty(bypassList))
						{
							LogEntry("GetWebProxySettings(): using WinINET ProxyBypass: " + bypassList);

							List<string> bypassHosts = new List<string>();

							// Bypass entries come from the IE settings, not from the WinHTTP
							// result. "<local>" or "*.local" sets BypassProxyOnLocal instead of
							// adding an entry; every other entry is trimmed, lowercased and stored
							// with a leading ';', so " Host1 " becomes ";host1".
							foreach (string bypassHostStr in bypassList.Split(new char[] { ';', ' ' }))
							{
								string uriStr = bypassHostStr.Trim().ToLower();

								if (uriStr == "*.local" || uriStr == "<local>")
								{
									LogEntry("GetWebProxySettings(): Bypassing proxy on local addresses.");
									webProxy.BypassProxyOnLocal = true;
								}
								else
								{
									uriStr = ";" + uriStr;

									LogEntry("GetWebProxySettings(): adding proxy bypass entry: " + uriStr);
									bypassHosts.Add(uriStr);
								}
							}

							if (bypassHosts.Count > 0)
							{
								// WebProxy treats each BypassList entry as a regular expression
								// matched against the request URI.
								webProxy.BypassList = bypassHosts.ToArray();

								LogEntry("GetWebProxySettings(): .net proxy bypass list assigned.");
							}
						}
					}
					else
					{
						LogEntry("GetWebProxySettings(): NOT using WinINET AutoConfigURL: " + autoConfigUrl);
					}
				}

				if (webProxy != null)
				{
					iWebProxy = webProxy;
				}
				else
				{
					// Fall back to .NET
					// if no auto proxy URL or IE setting, use .NET SystemWebProxy
					LogEntry("GetWebProxySettings(): using .NET's SystemWebProxy()");
					iWebProxy = WebRequest.GetSystemWebProxy(); // this can throw odd exceptions if there's no Proxy info
				}
			}
			catch (Exception e)
			{
				// errorCode holds the last Win32 error from whichever WinINETProxyInfo call ran
				// last, or 0.
				Utils.LogEntry("GetWebProxySettings(): Exception: " + e.Message + ". ErrorCode = " + errorCode);
			}

			return iWebProxy;
		}

		/// <summary>
		/// Prepares a WebClient: sets the proxy for url with the current user's default network
		/// credentials, sets a user agent that carries the OS description, and removes the Expect
		/// header. ServicePointManager.Expect100Continue is process-wide, so it affects every later
		/// request. A null client is ignored; a failure is logged and can leave the client partly
		/// configured.
		/// </summary>
		public static void SetupWebClientSettings(WebClient webClient, string url)
		{
			if (webClient != null)
			{
				LogEntry("SetupWebClientSettings(): url=" + url);

				string userAgentStr = s_DefaultBoxUserAgent;

				try
				{
					// .Net 4.0 > "Expect100-Continue" header gets set to "FALSE" by default, so we don't need to set it
					// but Windows will use WinHTTP to download files, in which case we need to set this false again
					ServicePointManager.Expect100Continue = false;

					// setup proxy server
					IWebProxy priorityProxy = GetWebProxySettings(url);

					// GetWebProxySettings already falls back to the system proxy, so this else
					// branch runs only when that lookup threw and returned null.
					if (priorityProxy != null)
						webClient.Proxy = priorityProxy;
					else
						webClient.Proxy = WebRequest.GetSystemWebProxy();

					if (webClient.Proxy != null)
						webClient.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

					// Versions string is read from s_strBoxSyncVersion
					// user agent string is : Box Sync/<<Version Number>>;<<FullOSVersion>>
					userAgentStr = s_DefaultBoxUserAgent + ";" + BoxOSInfo.Name + (string.IsNullOrEmpty(BoxOSInfo.ServicePack) ? " " : ("SP" + BoxOSInfo.ServicePack + " ")) + BoxOSInfo.Bits.ToString() + "bits/" + BoxOSInfo.Version;

					try
					{
						// Set replaces any existing value; Add is tried only if Set throws.
						webClient.Headers.Set("User-Agent", userAgentStr);
					}
					catch
					{
						webClient.Headers.Add("User-Agent", userAgentStr);
					}

					// remove any existing 'Expect' header
					try
					{
						webClient.Headers.Remove(HttpRequestHeader.Expect);
					}
					catch (Exception) { }
				}
				catch (Exception e)
				{
					LogEntry("SetupWebClientSettings(): " + e.Message);
				}
			}
		}

		/// <summary>
		/// Does the same setup for a single WebRequest and is what BoxWebClient calls for each
		/// request it creates. The proxy is resolved for the request's own URI, so every request
		/// repeats the WinINET/WinHTTP lookup.
		/// </summary>
		public static void SetupWebRequestSettings(WebRequest webReq)
		{
			if (webReq != null)
			{
				string userAgentStr = s_DefaultBoxUserAgent;

				try
				{
					// setup proxy server
					IWebProxy priorityProxy = GetWebProxySettings(webReq.RequestUri.AbsoluteUri);
					
					//.Net 4.0 > "Expect100-Continue" header gets set to "FALSE" by default, so we don't need to set it
					ServicePointManager.Expect100Continue = false; // no need to set this normally since .Net 4.0

					if (priorityProxy != null)
						webReq.Proxy = priorityProxy;
					else
						webReq.Proxy = WebRequest.GetSystemWebProxy();

					if (webReq.Proxy != null)
						webReq.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

					// Versions string is read from s_strBoxSyncVersion
					// user agent string is : Box Sync/<<Version Number>>;<<FullOSVersion>>
					userAgentStr = s_DefaultBoxUserAgent + ";" + BoxOSInfo.Name + (string.IsNullOrEmpty(BoxOSInfo.ServicePack) ? " " : ("SP" + BoxOSInfo.ServicePack + " ")) + BoxOSInfo.Bits.ToString() + "bits/" + BoxOSInfo.Version;

					// HttpWebRequest does not allow User-Agent to be set through its header
					// collection, so the property is used. The request also turns off
					// Expect100Continue on its service point and turns off KeepAlive, which closes
					// the connection after each response.
					if (webReq is HttpWebRequest)
					{
						// use the newer HttpWebRequest
						(webReq as HttpWebRequest).UserAgent = userAgentStr;
						(webReq as HttpWebRequest).ServicePoint.Expect100Continue = false; // no need to set this normally since .Net 4.0
						(webReq as HttpWebRequest).KeepAlive = false;
					}
					else
					{
						try
						{
							// For other request types Add is tried first and Set only if Add
							// throws, the reverse of the order in SetupWebClientSettings.
							webReq.Headers.Add("User-Agent", userAgentStr);
						}
						catch
						{
							webReq.Headers.Set("User-Agent", userAgentStr);
						}

						// remove any existing 'Expect' header
						try
						{
							webReq.Headers.Remove(HttpRequestHeader.Expect);
						}
						catch (Exception) { }
					}
				}
				catch (Exception e)
				{
					LogEntry("SetupWebRequestSettings(): " + e.Message);
				}
			}
		}

		/// <summary>
		/// HttpWebRequest takes the HttpWebRequest branch inside SetupWebRequestSettings.
		/// </summary>
		public static void SetupHttpWebRequestSettings(HttpWebRequest webReq)
		{
            SetupWebRequestSettings(webReq);
		}
		#endregion

        #region Processes
        /// <summary>
        /// Returns the first process with the given name. A negative sessionID means "use this
        /// process's session". Returns null when nothing matches or on any exception.
        /// </summary>
        public static Process FindProcessByName(string appName, int sessionID = -1)
        {
            Process boxProc = null;

            try
            {
                int activeSessionID = -1;

                try
                {
                    // try and figure out the session ID
                    LogEntry(string.Format("Incoming find Process Name: {0}, in Session: {1}", appName, sessionID));
                    if (sessionID < 0)
                    {
                        // try to get this process' session ID

                        LogEntry("Getting current process session id");
                        activeSessionID = Process.GetCurrentProcess().SessionId;
                    }
                    else
                    {
                        activeSessionID = sessionID;
                    }
                }
                catch (Exception e)
                {
                    LogEntry(e.ToString() + e.StackTrace.ToString());
                    activeSessionID = -1;
                }

                LogEntry(string.Format("Finding Process Name: {0}, in Session: {1}", appName, activeSessionID));

                // find all processes named appName
                foreach (Process proc in Process.GetProcessesByName(appName))
                {
                    LogEntry(string.Format("Checking process {0}, in session id {1}", proc.ProcessName, proc.SessionId));

                    // GetProcessesByName already filters by name; this case-insensitive comparison
                    // is a second check.
                    if (proc.ProcessName.ToLower() == appName.ToLower())
                    {
                        LogEntry(string.Format("Found Matching Process for name: {0}", appName));

                        // Only a session ID above 0 filters results. If the ID is 0, or could not
                        // be read (-1), the first name match is returned. For example, a caller in
                        // session 2 passing -1 gets only a match whose SessionId is 2.
                        if (activeSessionID > 0)
                        {
                            LogEntry(string.Format("There is a valid active Session: {0}, so try matching that", activeSessionID));

                            if (proc.SessionId == activeSessionID)
                            {
                                LogEntry(string.Format("Found a matching process in active session: {0}", activeSessionID));
                                boxProc = proc;
                                break;
                            }
                        }
                        else
                        {
                            LogEntry("No Valid active session, so just return the matching process");
                            boxProc = proc;
                            break;
                        }
                    }
                }

                if (boxProc == null)
                {
                    LogEntry(string.Format("Did not find any Process for Name: {0}, Session ID: {1}", appName, activeSessionID));
                }

            }
            catch (Exception e)
            {
                LogEntry(e.ToString() + e.StackTrace.ToString());
            }

            return boxProc;
        }
        #endregion
    }
}
