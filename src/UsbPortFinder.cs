/*
 * Finds serial devices on Windows by probing COM ports with a newline-terminated "HELLO" and
 * reading back a line that starts with "@HELLO" followed by a JSON object whose "sn" field holds a
 * serial number; the serial's prefix then maps to a category and model. ScanDevicesViaHello first
 * asks WMI for PnP entities whose device ID contains a fixed VID/PID string and, if any match,
 * reports them without probing; otherwise it probes every port except COM1 and logs each step to a
 * file. Scans are serialized by a non-blocking monitor, so a caller arriving during a scan gets
 * copies of the last cached result instead of waiting. Other helpers score ports from WMI names
 * and device IDs or list raw port names.
 */
using HidLibrary;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace AlvoFen
{
    public static class UsbPortFinder
    {
        /// <summary>
        /// Holds one port's WMI name, device ID and the heuristic score from ScorePort; ToString
        /// joins them for display, e.g. "COM3 | USB Serial Device (COM3) | X | score=80".
        /// </summary>
        public class SerialPortInfo
        {
            public string ComPort;
            public string Name;
            public string DeviceId;
            public int Score;

            public override string ToString()
            {
                return ComPort + " | " + Name + " | " + DeviceId + " | score=" + Score;
            }
        }

		/// <summary>
		/// Probes every COM port, COM1 included, with the HELLO handshake and returns one result
		/// per port that answered with a non-empty "sn". Unlike ScanDevicesViaHello it takes no
		/// lock, writes no log, sets no DTR/RTS, has no settle delay and leaves the cache
		/// untouched.
		/// </summary>
		static public List<CategoryDeviceResult> FindAllCategoryDevices()
		{
			List<CategoryDeviceResult> foundDevices = new List<CategoryDeviceResult>();
			foreach (string portName in SerialPort.GetPortNames())
			{
				string sn = null;
				try
				{
					using (var port = new SerialPort(portName, 115200))
					{
						// Replies are line-based ASCII; ReadLine splits on "\n" only, so a
						// trailing "\r" would stay in the line.
						port.NewLine = "\n";
						port.Encoding = Encoding.ASCII;
						port.ReadTimeout = 1000;
						port.WriteTimeout = 500;

						port.Open();
						// Drops bytes already buffered so the lines read afterwards come after
						// this HELLO.
						port.DiscardInBuffer();
						port.Write("HELLO\n");

						DateTime start = DateTime.Now;
						// The one-second window is checked before each read, and each ReadLine can
						// block up to ReadTimeout, so one port can take about two seconds in the
						// worst case.
						while ((DateTime.Now - start).TotalMilliseconds < 1000)
						{
							string line;
							try
							{
								line = port.ReadLine();
							}
							catch (TimeoutException)
							{
								// Any read failure ends probing of this port with sn still null.
								break;
							}
							catch
							{
								break;
							}

							// Lines without the "@HELLO" prefix are skipped and reading continues
							// until the window closes.
							if (line.StartsWith("@HELLO"))
							{
								// The JSON starts at the first '{': "@HELLO {"sn":"X-1"}" yields
								// sn "X-1". A missing brace or unparsable JSON ends probing of
								// this port without a serial.
								int idxBrace = line.IndexOf('{');
								if (idxBrace < 0) break;
								string json = line.Substring(idxBrace);
								try
								{
									var obj = JObject.Parse(json);
									// A missing "sn" key gives null through ?., so the port is not
									// reported.
									sn = obj["sn"]?.ToString();
									break;
								}
								catch
								{
									break;
								}
							}
						}
						port.Close();
					}
				}
				catch
				{
					// ignore ports that cannot be opened or fail handshake
				}

				// Ports that stayed silent, timed out or failed to open are dropped without any
				// trace.
				if (!string.IsNullOrEmpty(sn))
				{
					int category, model;
					// The return value is ignored, so an unrecognized serial still becomes a
					// result with category and model both 0.
					TryGetDeviceCategory(sn, out category, out model);
					foundDevices.Add(new CategoryDeviceResult
					{
						Category = category,
						Model = model,
						ComPort = portName,
						DeviceName = "ESP32-S3",
						DeviceId = sn
					});
				}
			}
			return foundDevices;
		}
		
        /// <summary>
        /// Wraps every port name in a SerialPortInfo with score 0 and empty DeviceId and picks the
        /// first name GetPortNames returned; no WMI lookup or scoring happens here. With no ports
        /// it returns false, leaves both strings empty, and allPorts is an empty list rather than
        /// null.
        /// </summary>
        static public bool TryGetBestComPort(out string comPort, out string deviceName, out List<SerialPortInfo> allPorts)
        {
            comPort = "";
            deviceName = "";
            allPorts = new List<SerialPortInfo>();
            foreach (string p in SerialPort.GetPortNames())
            {
                allPorts.Add(new SerialPortInfo
                {
                    ComPort = p,
                    Name = p,
                    DeviceId = "",
                    Score = 0
                });
            }

            if (allPorts.Count == 0)
            {
                return false;
            }

            comPort = allPorts[0].ComPort;
            deviceName = allPorts[0].Name;
            return true;
        }

        static private SerialPortInfo FindPnPEntityForComPort(string comPort)
        {
            try
            {
                // Backslashes and single quotes are escaped so the port text fits inside the WQL
                // string literal.
                string escapedPort = (comPort ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                // The pattern includes the closing parenthesis, so '%(COM1)%' matches "(COM1)" but
                // not "(COM10)".
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(" + escapedPort + ")%'"
                );

                // Only the first matching entity is used; the method returns inside the loop, and
                // yields null when nothing matches or WMI throws.
                foreach (ManagementObject obj in searcher.Get())
                {
                    string name = obj["Name"] != null ? obj["Name"].ToString() : "";
                    string devId = obj["DeviceID"] != null ? obj["DeviceID"].ToString() : "";

                    return new SerialPortInfo
                    {
                        ComPort = comPort,
                        Name = name,
                        DeviceId = devId,
                        Score = ScorePort(comPort, name, devId)
                    };
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// All checks are case-insensitive substring tests that add independently. Example: name
        /// "USB Serial Device (COM3)" with a device ID containing "vid_" and "pid_" scores
        /// 50+30+10+10 = 100 before category bonuses.
        /// </summary>
        static private int ScorePort(string comPort, string name, string deviceId)
        {
            int score = 0;
            string n = name == null ? "" : name.ToLower();
            string did = deviceId == null ? "" : deviceId.ToLower();
            string com = comPort == null ? "" : comPort.ToLower();

            // Penalize COM1 (usually not user USB)
            if (com == "com1") score -= 200;

            if (n.Contains("usb")) score += 50;
            if (n.Contains("serial")) score += 30;
            if (n.Contains("cdc")) score += 25;
            if (n.Contains("jtag")) score += 25;
            if (n.Contains("ch340")) score += 40;
            if (n.Contains("cp210")) score += 40;
            if (n.Contains("ftdi")) score += 40;
            if (did.Contains("vid_")) score += 10;
            if (did.Contains("pid_")) score += 10;

            // Prefer known VID/PID entries (e.g., ESP32-S3)
            foreach (DeviceCategoryInfo category in DeviceCategories)
            {
                // Each category adds 200 when its Vid or Pid, formatted as four lowercase hex
                // digits, appears in the device ID, so one ID can collect several bonuses.
                if (did.Contains(string.Format("vid_{0:x4}", category.Vid))) score += 200;
                if (did.Contains(string.Format("pid_{0:x4}", category.Pid))) score += 200;
            }
            if (n.Contains("zenbetra")) score += 200;

            // This compares the raw name, so only that exact text or an empty name takes the
            // penalty.
            if (string.IsNullOrEmpty(name) || name == "(no WMI name)") score -= 20;

            return score;
        }

        /// <summary>
        /// Outputs are 0 and 0 unless a prefix matches; null, blank or unknown serials return
        /// false.
        /// </summary>
        static public bool TryGetDeviceCategory(string serialNumber, out int category, out int model)
        {
            category = 0;
            model = 0;

            if (string.IsNullOrWhiteSpace(serialNumber)) return false;

            if (serialNumber.StartsWith("ZenbetraTurnSwitchV1-"))
            {
                category = 1;
                model = 1;
                return true;
            }

            if (serialNumber.StartsWith("ZenbetraWheelnoGRA-"))
            {
                category = 2;
                model = 2;
                return true;
            }

            return false;
        }

        static public List<DeviceInfo> GetDevicesForCategory(int category)
        {
            // Runs a full scan, or takes copies of the cache if another scan is in progress, and
            // keeps only devices with the given category.
            return ScanDevicesViaHello().Where(d => d.Category == category).ToList();
        }

        // scanning
        public class DeviceInfo
        {
            /// <summary>
            /// SerialNumber stays null on fallback candidates until a HELLO reply supplies it;
            /// FriendlyName is display text built by the scan.
            /// </summary>
            public string PortName { get; set; }
            public string SerialNumber { get; set; }
            public string FriendlyName { get; set; }

            // Category / Model
            public int Category { get; set; }
            public int Model { get; set; }
        }

        /// <summary>
        /// ScanLock admits one scan at a time, ScanCacheLock guards the cache and its timestamp,
        /// and ScanLogLock serializes log appends; keeping them separate lets cache readers proceed
        /// while a scan holds ScanLock.
        /// </summary>
        private static readonly object ScanLock = new object();
        private static readonly object ScanCacheLock = new object();
        private static readonly object ScanLogLock = new object();
        /// <summary>
        /// Callers always receive clones, so changing a returned DeviceInfo never alters this list.
        /// </summary>
        private static List<DeviceInfo> _lastScanCache = new List<DeviceInfo>();
        private static DateTime _lastScanAt = DateTime.MinValue;

        /// <summary>
        /// ScorePort loops over these entries and adds its Vid and Pid bonuses per entry.
        /// </summary>
        private static readonly List<DeviceCategoryInfo> DeviceCategories = new List<DeviceCategoryInfo>
        {
            new DeviceCategoryInfo { Category = 1, Model = 1, Name = "Zenbetra Turn Switch", SerialPrefix = "ZenbetraTurnSwitchV1-" },
            new DeviceCategoryInfo { Category = 2, Model = 1, Name = "Zenbetra Wheel with GRA" },
            new DeviceCategoryInfo { Category = 2, Model = 2, Name = "Zenbetra Wheel no GRA", SerialPrefix = "vwB8noGRA" }
        };

        public static List<DeviceInfo> ScanDevicesViaHello()
        {
            // Instead of blocking, a concurrent caller gets clones of the last completed scan,
            // which is an empty list before any scan has finished.
            if (!Monitor.TryEnter(ScanLock))
            {
                lock (ScanCacheLock)
                {
                    return _lastScanCache
                        .Select(CloneDeviceInfo)
                        .ToList();
                }
            }

            // The finally pairs Monitor.Exit with the successful TryEnter, so every return below
            // releases ScanLock.
            try
            {
            var results = new List<DeviceInfo>();
            var candidates = new List<DeviceInfo>();
            string logPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "zenbetra_usb_debug.log");

            // Priority path: extract COM port from VID/PID match
            List<DeviceInfo> priorityPorts = GetFilteredPortsForVidPid("VID_303A&PID_1001");
            if (priorityPorts != null && priorityPorts.Count > 0)
            {
                foreach (DeviceInfo p in priorityPorts)
                {
                    results.Add(new DeviceInfo
                    {
                        PortName = p.PortName,
                        SerialNumber = "ZenbetraTurnSwitchV1-AUTO",
                        FriendlyName = "Turn Switch | " + p.PortName,
                        Category = 1,
                        Model = 1
                    });
                }

                // The fast path also refreshes the cache, so concurrent callers see these ports.
                lock (ScanCacheLock)
                {
                    _lastScanCache = results.Select(CloneDeviceInfo).ToList();
                    _lastScanAt = DateTime.Now;
                }

                return results;
            }

            // Fallback: probe all ports that are not blacklisted
            foreach (string p in SerialPort.GetPortNames())
            {
                // Blacklist system/reserved ports
                if (string.Equals(p, "COM1", StringComparison.OrdinalIgnoreCase))
                    continue;

                candidates.Add(new DeviceInfo
                {
                    PortName = p,
                    FriendlyName = p
                });
            }

            // Candidates are probed one after another, so total scan time grows by roughly 1.4 to
            // 2.6 seconds per port.
            foreach (DeviceInfo candidate in candidates)
            {
                string sn = null;

                try
                {
                    using (var port = new SerialPort(candidate.PortName, 115200))
                    {
                        port.NewLine = "\n";
                        port.Encoding = Encoding.ASCII;
                        port.ReadTimeout = 1200;
                        port.WriteTimeout = 400;
                        // DTR and RTS are asserted when the port opens; the 220 ms sleep that
                        // follows gives the device time to settle before input is discarded.
                        port.DtrEnable = true;
                        port.RtsEnable = true;

                        AppendScanLog(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Opening port {1}\n", DateTime.Now, candidate.PortName));
                        port.Open();

                        // Give device time to boot/settle
                        Thread.Sleep(220);

                        port.DiscardInBuffer();
                        port.Write("HELLO\n");

                        AppendScanLog(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Sent HELLO to {1}\n", DateTime.Now, candidate.PortName));

                        DateTime start = DateTime.Now;
                        // The loop stops after 1200 ms of wall time; each ReadLine can block up to
                        // the 1200 ms ReadTimeout on its own.
                        while ((DateTime.Now - start).TotalMilliseconds < 1200)
                        {
                            string line = null;
                            try
                            {
                                line = port.ReadLine();
                            }
                            catch (TimeoutException)
                            {
                                AppendScanLog(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Timeout on {1}\n", DateTime.Now, candidate.PortName));
                                break;
                            }
                            catch (Exception ex)
                            {
                                AppendScanLog(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Exception on {1}: {2}\n", DateTime.Now, candidate.PortName, ex.Message));
                                break;
                            }

                            // Every received line is logged, including lines that are not HELLO
                            // replies.
                            if (line != null)
                            {
                                AppendScanLog(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Port {1}: RX='{2}'\n", DateTime.Now, candidate.PortName, line));
                            }

                            if (line != null && line.StartsWith("@HELLO"))
                            {
                                // Same parsing as FindAllCategoryDevices: the JSON starts at the
                                // first '{', and any parse failure ends probing of this port.
                                int idxBrace = line.IndexOf('{');
                                if (idxBrace < 0)
                                    break;

                                string json = line.Substring(idxBrace);

                                try
                                {
                                    var obj = JObject.Parse(json);
                                    sn = obj["sn"]?.ToString();
                                    AppendScanLog(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Port {1}: Found SN='{2}'\n", DateTime.Now, candidate.PortName, sn));
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    AppendScanLog(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Port {1}: JSON parse error: {2}\n", DateTime.Now, candidate.PortName, ex.Message));
                                    break;
                                }
                            }
                        }

                        port.Close();
                    }
                }
                catch (Exception ex)
                {
                    // ignore ports that cannot be opened or fail handshake
                    AppendScanLog(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Port {1}: Exception {2}\n", DateTime.Now, candidate.PortName, ex.Message));
                }

                if (!string.IsNullOrEmpty(sn))
                {
                    string friendly = candidate.FriendlyName;
                    int category = 0;
                    int model = 0;

                    // An unrecognized serial leaves category 0, so the friendly name stays the
                    // bare port name.
                    TryGetDeviceCategory(sn, out category, out model);

                    if (category == 1)
                    {
                        friendly = "Turn Switch | " + sn;
                    }
                    else if (category == 2)
                    {
                        // Every category 2 device gets this label, whichever model the serial maps
                        // to.
                        friendly = "Wheel no GRA | " + sn;
                    }

                    results.Add(new DeviceInfo
                    {
                        PortName = candidate.PortName,
                        SerialNumber = sn,
                        FriendlyName = friendly,
                        Category = category,
                        Model = model
                    });
                }
            }

            // The cache is replaced even when results is empty, so a scan that finds nothing
            // clears it for later concurrent callers.
            lock (ScanCacheLock)
            {
                _lastScanCache = results.Select(CloneDeviceInfo).ToList();
                _lastScanAt = DateTime.Now;
            }

            return results;
            }
            finally
            {
                Monitor.Exit(ScanLock);
            }
        }

        /// <summary>
        /// Copies all five properties into a new object; a null source yields null.
        /// </summary>
        private static DeviceInfo CloneDeviceInfo(DeviceInfo src)
        {
            if (src == null) return null;

            return new DeviceInfo
            {
                PortName = src.PortName,
                SerialNumber = src.SerialNumber,
                FriendlyName = src.FriendlyName,
                Category = src.Category,
                Model = src.Model
            };
        }

        /// <summary>
        /// Appends under ScanLogLock so concurrent writers do not interleave; any I/O error is
        /// swallowed so a failed write never aborts a scan.
        /// </summary>
        static private void AppendScanLog(string logPath, string text)
        {
            try
            {
                lock (ScanLogLock)
                {
                    System.IO.File.AppendAllText(logPath, text);
                }
            }
            catch
            {
                // logging must never break scan flow
            }
        }

        /// <summary>
        /// Lists PnP entities whose name contains "(COM" and keeps those whose PNPDeviceID contains
        /// vidpid, ignoring case. Entities without a PNPDeviceID, or whose name yields no port, are
        /// skipped. If WMI throws, every port name from GetPortNames is appended instead.
        /// </summary>
        static private List<DeviceInfo> GetFilteredPortsForVidPid(string vidpid)
        {
            var ports = new List<DeviceInfo>();

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = obj["Name"]?.ToString();
                        string pnp = obj["PNPDeviceID"]?.ToString();

                        if (pnp == null) continue;

                        if (pnp.IndexOf(vidpid, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string comPort = ExtractComPortFromFriendlyName(name);
                            if (!string.IsNullOrEmpty(comPort))
                            {
                                ports.Add(new DeviceInfo { PortName = comPort, FriendlyName = name });
                            }
                        }
                    }
                }
            }
            catch
            {
                // fallback to all serial ports
                foreach (string p in SerialPort.GetPortNames())
                {
                    ports.Add(new DeviceInfo { PortName = p, FriendlyName = p });
                }
            }

            return ports;
        }

        /// <summary>
        /// Returns the text between the last "(COM" and the next ')': "USB Serial Device (COM7)"
        /// gives "COM7". It returns null for an empty name, a missing "(COM", or no closing
        /// parenthesis.
        /// </summary>
        static private string ExtractComPortFromFriendlyName(string friendlyName)
        {
            if (string.IsNullOrEmpty(friendlyName)) return null;

            int idx = friendlyName.LastIndexOf("(COM");
            if (idx >= 0)
            {
                int close = friendlyName.IndexOf(')', idx);
                if (close > idx)
                {
                    return friendlyName.Substring(idx + 1, close - idx - 1);
                }
            }

            return null;
        }
    }
}
