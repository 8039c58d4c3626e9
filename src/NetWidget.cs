/*
 * Gathers the widget's network data and runs the kill switch. Net reads the adapter list to find
 * the physical link and any VPN adapter, and Net.Get does the HTTP requests used by the other
 * classes. ExternalIp, Pinger and SpeedTest each run on their own background thread and publish
 * results through public fields that other threads read. ExternalIp reports a wrong external IP
 * through callbacks. Guard installs a disabled firewall rule plus two scheduler tasks, then
 * switches the rule by running those tasks and polling its state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NetWidget
{
    // ---------------------------------------------------------- сеть
    internal static class Net
    {
        /// <summary>
        /// Matches VPN and tunnel drivers and clients by adapter name or description; Link checks
        /// it against the name and description joined by a space.
        /// </summary>
        static readonly Regex VpnRx = new Regex(@"TAP-|\bTAP\b|\btun\d*\b|Wintun|WireGuard|VPN|Outline|OpenVPN|Amnezia|sing-?box|Hiddify|Clash|v2ray|xray|Nekoray|Proton|Nord|Surfshark|Cisco|Fortinet|Pulse Secure|Tailscale|ZeroTier|Radmin|Hamachi", RegexOptions.IgnoreCase);
        /// <summary>
        /// System pseudo-adapters that can be of type Tunnel or Ppp but must not be reported as a
        /// VPN.
        /// </summary>
        static readonly Regex NotVpn = new Regex(@"Teredo|ISATAP|6to4|IP-HTTPS|Pseudo|Loopback|Bluetooth|Hyper-V|VMware|VirtualBox|Npcap|Kernel Debug|PPPoE|Высокоскорост", RegexOptions.IgnoreCase);
        /// <summary>
        /// Built from VpnRx plus virtual-adapter words, so every VPN match also counts as virtual
        /// and never as physical.
        /// </summary>
        static readonly Regex Virtual = new Regex(VpnRx.ToString() + @"|Virtual|Hyper-V|VMware|VirtualBox|Bluetooth|Loopback|Pseudo|Npcap|Miniport|Kernel Debug|Wi-Fi Direct", RegexOptions.IgnoreCase);
        /// <summary>
        /// Adapter types accepted as physical: Ethernet variants, Wi-Fi and mobile broadband.
        /// </summary>
        static readonly HashSet<NetworkInterfaceType> PhysicalTypes = new HashSet<NetworkInterfaceType>
        {
            NetworkInterfaceType.Ethernet, NetworkInterfaceType.Wireless80211, NetworkInterfaceType.GigabitEthernet,
            NetworkInterfaceType.FastEthernetT, NetworkInterfaceType.FastEthernetFx, NetworkInterfaceType.Ethernet3Megabit,
            NetworkInterfaceType.Wman, NetworkInterfaceType.Wwanpp, NetworkInterfaceType.Wwanpp2
        };

        /// <summary>
        /// On any exception the result is an empty array, so callers simply loop over nothing.
        /// </summary>
        static NetworkInterface[] All()
        {
            try { return NetworkInterface.GetAllNetworkInterfaces(); }
            catch { return new NetworkInterface[0]; }
        }

        // Физическая карта: провод/Wi-Fi, не виртуалка/VPN. По открытым данным (SoftEther, Hamachi, tuntap)
        // tap-драйвер исторически создаёт ADAPTER_TYPE_ETHERNET, поэтому по типу карту не отфильтровать
        // и vEthernet Hyper-V/WSL с MAC сетевой карты провода отличить нельзя — только по имени/подписи.
        static bool IsPhysical(NetworkInterface ni) { return PhysicalTypes.Contains(ni.NetworkInterfaceType) && !Virtual.IsMatch(ni.Name + " " + ni.Description); }

        // Поднятые реальные проводные/Wi-Fi карты
        public static List<NetworkInterface> Physical()
        {
            // Only adapters that are up, so a disconnected Wi-Fi card is left out even if it looks
            // physical.
            return All().Where(ni => ni.OperationalStatus == OperationalStatus.Up && IsPhysical(ni)).ToList();
        }

        // VPN узнаём по метке в имени/подписи карты
        static string VpnLabel(string id)
        {
            // Checked in order and the first hit wins, so "AmneziaWG" comes before "Amnezia": an
            // adapter named "AmneziaWG Tunnel" yields "AmneziaWG".
            string[] marks = { "Outline", "AmneziaWG", "Amnezia", "WireGuard", "OpenVPN", "Hiddify", "sing-box", "Proton", "Nord", "Tailscale", "ZeroTier", "Radmin", "Hamachi" };
            foreach (string mark in marks) if (id.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0) return mark;
            return "";
        }

        // Физическая карта с IPv4-адресом (предпочтительно со шлюзом по умолчанию) и признак VPN-карты.
        public static LinkInfo Link()
        {
            // pick holds the chosen physical adapter and ip its address; pickHasGateway records
            // whether that choice had a default gateway.
            var link = new LinkInfo();
            NetworkInterface pick = null; string ip = null;
            var pickHasGateway = false;
            foreach (var ni in All().Where(x => x.OperationalStatus == OperationalStatus.Up &&
                                                 x.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                // Adapters whose properties cannot be read are skipped instead of aborting the
                // scan.
                IPInterfaceProperties ipp; try { ipp = ni.GetIPProperties(); } catch { continue; }
                string addr = null;
                // Takes the first IPv4 address that is not link-local 169.254.x.x; adapters
                // without one are skipped.
                foreach (var a in ipp.UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."))
                    { addr = a.Address.ToString(); break; }
                if (addr == null) continue;
                var label = ni.Name + " " + ni.Description;
                // Шлюза может не быть, если маршрут по умолчанию забрал VPN, — карта всё равно годится, но карта со шлюзом важнее.
                if (IsPhysical(ni))
                {
                    var gw = ipp.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                    // The first physical adapter is kept unless a later one has a gateway and the
                    // kept one does not. Example: Wi-Fi without a gateway comes first, Ethernet
                    // with one comes next, so Ethernet wins; a third adapter with a gateway does
                    // not replace it.
                    if (pick == null || (gw && !pickHasGateway)) { pick = ni; ip = addr; pickHasGateway = gw; }
                }
                else if (VpnRx.IsMatch(label) || ni.NetworkInterfaceType == NetworkInterfaceType.Ppp || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                { // туннели и PPP — VPN, кроме системных псевдокарт
                    // Each matching VPN adapter overwrites the previous one, so the last one
                    // scanned sets Vpn; VpnLabel returns an empty string when no mark matches.
                    if (!NotVpn.IsMatch(label)) link.Vpn = VpnLabel(label);
                }
            }
            // If no physical adapter qualified, LinkInfo keeps its defaults.
            if (pick != null) { link.LocalIp = ip; link.Adapter = pick.Description; link.LinkSpeed = pick.Speed; }
            return link;
        }

        /// <summary>
        /// NETWIDGET_SERVER (e.g. http://127.0.0.1:8790) points every request at that server with
        /// its own path and query, and every pinged or probed host at that server's host; unset,
        /// nothing changes.
        /// </summary>
        public static string Url(string url)
        {
            var server = Environment.GetEnvironmentVariable("NETWIDGET_SERVER");
            return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
        }
        public static string Host(string host)
        {
            var server = Environment.GetEnvironmentVariable("NETWIDGET_SERVER");
            return string.IsNullOrEmpty(server) ? host : new Uri(server).Host;
        }

        /// <summary>
        /// Blocking GET that returns the body as UTF-8 text; the timeout covers both the connect
        /// and the reads.
        /// </summary>
        public static string Get(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(Url(url));
            req.Timeout = req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "NetWidget/1.0";
            req.KeepAlive = false;
            // GetResponse throws for network errors and non-success status codes, so every caller
            // wraps this call in try/catch.
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }
    }

    // ---------------------------------------------------------- внешний IP и утечка
    internal class ExternalIp
    {
        public volatile int Interval = 60000;            // период проверки внешнего IP, мс
        /// <summary>
        /// Written by the checking thread and read by other threads.
        /// </summary>
        public volatile string Ip, Geo;
        public volatile bool Failed;
        /// <summary>
        /// Set on every check, whether it succeeds or fails.
        /// </summary>
        public DateTime Checked = DateTime.MinValue;
        /// <summary>
        /// Copied into a local before use, so it can be replaced from another thread between
        /// checks.
        /// </summary>
        public Func<string, bool> IsForeign;             // «этот IP — не наш»
        public Action<string> OnLeak;                    // IP не тот — сообщаем ещё до запроса местоположения
        public Action<string> OnSeen;                    // каждый полученный IP
        /// <summary>
        /// Earliest UTC time, in ticks, for the next check; Interlocked keeps the 64-bit value
        /// whole across threads.
        /// </summary>
        long notBefore;
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Used only from the checking thread, so it has no lock; failed lookups are not stored and
        /// are tried again later.
        /// </summary>
        readonly Dictionary<string, string> geoCache = new Dictionary<string, string>();
        /// <summary>
        /// Services are tried in this order, wrapping around; Fetch's out index points into this
        /// array.
        /// </summary>
        static readonly string[] IpUrls = { "https://api.ipify.org", "https://ipinfo.io/ip", "https://icanhazip.com", "https://ifconfig.me/ip" };

        /// <summary>
        /// Start once: each call starts another loop thread that runs checks of its own.
        /// </summary>
        public void Start()
        {
            new Thread(Loop) { IsBackground = true, Name = "external-ip" }.Start();
        }
        // Внеочередная проверка, но не раньше чем через delayMs
        public void Refresh(int delayMs)
        {
            // Setting the event cuts the current wait short, and Loop then sleeps until notBefore
            // before it checks.
            Interlocked.Exchange(ref notBefore, DateTime.UtcNow.AddMilliseconds(delayMs).Ticks);
            wake.Set();
        }
        void Loop()
        {
            while (true)
            {
                // With no Refresh yet, notBefore is zero, that time lies far in the past, and the
                // first check runs at once.
                var wait = new DateTime(Interlocked.Read(ref notBefore), DateTimeKind.Utc) - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) { Thread.Sleep(wait); continue; }
                try { Check(); } catch { }
                // Waits one Interval, or less if Refresh signals the event.
                wake.WaitOne(Interval);
            }
        }
        void Check()
        {
            int at;
            // ответ годится, только если это адрес: шлюз провайдера порой отдаёт страницу ошибки с кодом 200
            var ip = Fetch(0, IpUrls.Length, out at);
            Checked = DateTime.Now;
            // Clearing Ip here means the next successful check counts as a change and looks up the
            // location again, served from geoCache when the IP is already known.
            if (ip == null) { Failed = true; Ip = null; Geo = null; return; }
            var leak = IsForeign;
            if (leak != null && leak(ip))
            {
                // Tries the remaining services starting after the one that answered. Example:
                // index 0 answered, so 1, 2 and 3 are tried; if 3 answered, 0, 1 and 2 are tried.
                var next = Fetch(at + 1, IpUrls.Length - 1, out at);     // один сервис — не доказательство: перепроверяем другим
                var on = OnLeak;
                // A leak is reported when no second service answers or it also returns a foreign
                // IP; if it returns an expected IP nothing is reported, but Ip still takes the
                // first answer.
                if (next == null || leak(next))
                    on?.Invoke(next ?? ip);
            }
            Failed = false;
            if (ip != Ip)
            {
                // The location is fetched only when the IP differs from the last one.
                if (!geoCache.TryGetValue(ip, out var place)) { place = Locate(ip); if (place != null) geoCache[ip] = place; }
                Geo = place;
            }
            Ip = ip;
            var seen = OnSeen;
            if (seen != null) seen(ip);
        }
        // первый ответ-адрес, начиная с сервиса start; at — номер ответившего сервиса
        static string Fetch(int start, int count, out int at)
        {
            // Example: start 2 and count 4 visits indexes 2, 3, 0, 1.
            for (var k = 0; k < count; k++)
            {
                at = (start + k) % IpUrls.Length;
                try
                {
                    IPAddress a;
                    // A body that does not parse as an address, such as an error page, moves on to
                    // the next service.
                    if (IPAddress.TryParse(Net.Get(IpUrls[at], 5000).Trim(), out a)) return a.ToString();
                }
                catch { }
            }
            // at is -1 when no service answered; Check uses at only after a success.
            at = -1; return null;
        }
        // провайдер и место: ip-api.com, при отказе — ipinfo.io
        static string Locate(string ip)
        {
            // ip-api.com with only the fields needed; a status other than "success" or any
            // exception falls through to ipinfo.io.
            try { var d = Json(Net.Get("http://ip-api.com/json/" + ip + "?lang=ru&fields=status,country,city,isp", 5000)); if (Str(d, "status") == "success") return Join(Str(d, "isp"), Place(Str(d, "city"), Str(d, "country"))); }
            catch { }
            // Drops a leading AS number from the org field: "AS13335 Example Net" becomes "Example
            // Net".
            try { var d = Json(Net.Get("https://ipinfo.io/" + ip + "/json", 5000)); return Join(Regex.Replace(Str(d, "org"), @"^AS\d+\s+", ""), Place(Str(d, "city"), Str(d, "country"))); }
            catch { }
            return null;
        }
        /// <summary>
        /// Yields null when the JSON is not an object; Str treats a null dictionary as having no
        /// keys.
        /// </summary>
        static Dictionary<string, object> Json(string s) { return new JavaScriptSerializer().DeserializeObject(s) as Dictionary<string, object>; }
        /// <summary>
        /// Missing or null values become an empty string, so Join and Place never see null.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString().Trim() : ""; }
        /// <summary>
        /// Empty parts are left out: Join("ISP", "Berlin, Germany") gives "ISP · Berlin, Germany",
        /// while Join("", "Germany") gives "Germany".
        /// </summary>
        static string Join(string a, string b) { return a.Length == 0 ? b : b.Length == 0 ? a : (a + " · " + b); }
        static string Place(string city, string country) { return city.Length == 0 ? country : country.Length == 0 ? city : (city + ", " + country); }
    }

    // ---------------------------------------------------------- пинг
    internal class Pinger
    {
        /// <summary>
        /// Tried in order; the first successful reply ends the round.
        /// </summary>
        static readonly string[] Hosts = { "8.8.8.8", "77.88.8.8" };
        /// <summary>
        /// -2 lasts until the first round finishes; after that -1 means neither ICMP nor the HTTP
        /// probe answered, and Http says which method gave Ms.
        /// </summary>
        public volatile int Ms = -2;
        public volatile bool Http;
        public void Start()
        {
            new Thread(Loop) { IsBackground = true, Name = "ping" }.Start();
        }
        void Loop()
        {
            // One Ping object is reused for the lifetime of the thread.
            using (var ping = new Ping())
                while (true)
                {
                    var ms = -1; var http = false;
                    foreach (var h in Hosts)
                        try { var r = ping.Send(Net.Host(h), 1500); if (r.Status == IPStatus.Success) { ms = (int)r.RoundtripTime; break; } }
                        catch { }
                    // Times a full HTTP request, connect included, so the figure is usually higher
                    // than an ICMP round trip.
                    if (ms < 0)
                        try { var w = Stopwatch.StartNew(); Net.Get("http://connectivitycheck.gstatic.com/generate_204", 3000); ms = (int)w.ElapsedMilliseconds; http = true; } // ICMP может быть заблокирован
                        catch { }
                    // Updated every round, about two seconds apart plus the time the probes take.
                    Http = http; Ms = ms;
                    Thread.Sleep(2000);
                }
        }
    }

    // ---------------------------------------------------------- встроенный тест
    internal class SpeedTest
    {
        /// <summary>
        /// Fallback order: the next host is used only when the first yields no valid result.
        /// </summary>
        static readonly string[] DownUrls = { "https://speed.cloudflare.com/__down?bytes=25000000", "http://speedtest.tele2.net/100MB.zip" };
        static readonly string[] UpUrls = { "https://speed.cloudflare.com/__up", "http://speedtest.tele2.net/upload.php" };
        /// <summary>
        /// Size of each upload POST body, a whole multiple of the 64 KiB send buffer.
        /// </summary>
        const int WriteBytes = 8 * 1024 * 1024;
        public volatile bool Running, Uploading;
        public double Down = -1, Up = -1, Live;
        public DateTime When;
        public volatile string Error;
        /// <summary>
        /// Requests in flight; Measure aborts them to release workers blocked in network I/O.
        /// </summary>
        readonly List<HttpWebRequest> active = new List<HttpWebRequest>();
        /// <summary>
        /// Byte counter shared by all workers of one measurement, reset at its start.
        /// </summary>
        long total;
        volatile bool stop;

        /// <summary>
        /// Returns at once while a test is running; results come later through Down, Up, When and
        /// Error.
        /// </summary>
        public void Start(int downSec, int upSec)
        {
            if (Running) return;
            Running = true; Error = null; Live = 0;
            new Thread(() => Run(downSec, upSec)) { IsBackground = true, Name = "speedtest" }.Start();
        }

        void Run(int downSec, int upSec)
        {
            try
            {
                Uploading = false;
                var d = -1.0;
                // Measure returns -1 when it gets no usable rate, so a host that fails is replaced
                // by the next URL.
                foreach (var url in DownUrls) { d = Measure(url, false, downSec); if (d > 0) break; }   // если хост не отвечает — следующий
                // Without a download rate the upload is never tried, and both results are cleared.
                if (d <= 0) { Down = Up = -1; Error = "нет связи с сервером замера"; return; }
                // Live is reset so the upload display does not start from the download rate.
                Uploading = true; Live = 0;
                var u = -1.0;
                foreach (var url in UpUrls) { u = Measure(url, true, upSec); if (u > 0) break; }
                // Up can stay -1 when uploads fail while Down holds a valid rate.
                Down = d; Up = u; When = DateTime.Now;
            }
            catch (Exception e) { Down = Up = -1; Error = e.Message; }
            finally { Running = false; Uploading = false; Live = 0; }
        }

        // Несколько параллельных потоков; первые секунды (до 2 с, не больше четверти окна) — разгон,
        // скорость считается после него до конца окна.
        double Measure(string url, bool upload, int seconds)
        {
            // Both values are reset before the workers start, since the previous run left stop set
            // to true.
            Interlocked.Exchange(ref total, 0); stop = false;
            // 4 download or 3 upload workers share the counter, so the result is their combined
            // rate.
            var workers = upload ? 3 : 4;
            var failed = 0;                                              // упали все потоки — замер кончается
            var ths = new List<Thread>();
            for (var i = 0; i < workers; i++)
            {
                var t = new Thread(() => { try { Stream(url, upload); } catch { Interlocked.Increment(ref failed); } }) { IsBackground = true };
                t.Start(); ths.Add(t);
            }
            var sw = Stopwatch.StartNew();
            // Warm-up length: a 10-second window gives min(2, 2.5) = 2 s, a 4-second window gives
            // 1 s.
            var warmUp = Math.Min(2.0, seconds * 0.25);
            double t0 = 0, liveTime = 0; long b0 = -1, liveBytes = 0;
            // Ends when the window runs out or every worker has thrown.
            while (sw.Elapsed.TotalSeconds < seconds && Thread.VolatileRead(ref failed) < workers)
            {
                Thread.Sleep(200);
                var now = sw.Elapsed.TotalSeconds; var b = Interlocked.Read(ref total);
                // Live is bytes per second over the last 0.6 s or more: 3,000,000 bytes in 0.6 s
                // gives 5,000,000.
                if (now - liveTime >= 0.6) { Live = (b - liveBytes) / (now - liveTime); liveBytes = b; liveTime = now; } // Live — просто текущая скорость для цифр
                // The baseline is taken at the first 200 ms sample after warm-up, so t0 can be a
                // little past warmUp.
                if (b0 < 0 && now >= warmUp) { b0 = b; t0 = now; }
            }
            var t1 = sw.Elapsed.TotalSeconds; var b1 = Interlocked.Read(ref total);
            // Workers check stop between reads and writes; the aborts that follow release any that
            // are blocked inside a call.
            stop = true;
            HttpWebRequest[] live;                                // снимок под блокировкой: поток может сам убрать запрос
            lock (active) live = active.ToArray();
            foreach (var req in live) try { req.Abort(); } catch { }
            // Each join waits up to three seconds, so a stuck worker cannot hold the caller for
            // long.
            foreach (var th in ths) th.Join(3000);
            if (b0 < 0 || t1 - t0 < 0.5 || b1 <= b0) return -1;   // разгон не закончился или данных нет — не скорость
            // Bytes per second after warm-up: 20,000,000 bytes at 2.0 s and 120,000,000 at 10.0 s
            // gives 100,000,000 / 8 = 12,500,000.
            return (b1 - b0) / (t1 - t0);
        }

        // Качает или шлёт по кругу, пока не велят остановиться; байты — в общий счётчик.
        void Stream(string url, bool upload)
        {
            // Each worker has its own buffer; for downloads it only receives data.
            var buffer = new byte[65536];
            // Random upload data, so compression along the path does not inflate the rate.
            if (upload) new Random().NextBytes(buffer);
            while (!stop)
            {
                var req = (HttpWebRequest)WebRequest.Create(Net.Url(url));
                req.UserAgent = "NetWidget/1.0"; req.Timeout = req.ReadWriteTimeout = 10000;
                // Registered before any network call so Measure can abort it; the finally always
                // unregisters it.
                lock (active) active.Add(req);
                try
                {
                    if (upload)
                    {
                        req.Method = "POST"; req.ContentType = "application/octet-stream"; req.ContentLength = WriteBytes;
                        // With a fixed length and no buffering, each Write goes to the connection,
                        // so the counter follows what was actually sent.
                        req.AllowWriteStreamBuffering = false;
                        using (var s = req.GetRequestStream())
                        {
                            int off = 0;
                            while (off < WriteBytes && !stop)
                            {
                                var n = Math.Min(buffer.Length, WriteBytes - off);
                                s.Write(buffer, 0, n);
                                // Counted after each chunk is written, not at the end of the
                                // request.
                                Interlocked.Add(ref total, n);
                                off += buffer.Length;
                            }
                        }
                        // After a stop the response is not awaited, so the worker ends without
                        // another round trip.
                        if (stop) return;
                        using (req.GetResponse()) { }
                    }
                    else
                    {
                        // Reads until the body ends or stop is set, then the outer loop starts a
                        // new request; exceptions reach Measure's worker lambda and count as a
                        // failure.
                        using (var resp = req.GetResponse())
                        using (var s = resp.GetResponseStream())
                        {
                            int n;
                            while (!stop && (n = s.Read(buffer, 0, buffer.Length)) > 0) Interlocked.Add(ref total, n);
                        }
                    }
                }
                finally { lock (active) active.Remove(req); }
            }
        }
    }

    // ---------------------------------------------------------- kill switch
    // Правило брандмауэра (по умолчанию выключено) запрещает исходящие ко всем адресам, кроме локальных.
    // Включают и выключают его две задачи планировщика с наивысшими правами, так что самому виджету
    // права администратора нужны только при установке.
    internal static class Guard
    {
        /// <summary>
        /// Both the COM calls and the netsh task find the rule by this name.
        /// </summary>
        public const string Rule = "NetWidget kill switch";
        public const string TaskOff = "NetWidget-InternetOff", TaskOn = "NetWidget-InternetOn";
        /// <summary>
        /// Public destinations the rule blocks; local, link-local and multicast ranges stay outside
        /// them.
        /// </summary>
        static readonly string[] Remote =
        {
            // всё, кроме 10/8, 127/8, 169.254/16, 172.16/12, 192.168/16 и multicast; из IPv6 — глобальные 2000::/3
            "1.0.0.0-9.255.255.255", "11.0.0.0-126.255.255.255", "128.0.0.0-169.253.255.255",
            "169.255.0.0-172.15.255.255", "172.32.0.0-192.167.255.255", "192.169.0.0-223.255.255.255", "2000::/3"
        };

        // Перезапуск себя с правами администратора; true — процесс завершился с кодом 0
        public static bool RunElevated(string arg)
        {
            try
            {
                // The "runas" verb needs UseShellExecute and shows the elevation prompt; if the
                // user declines, Process.Start throws and the method returns false.
                var psi = new ProcessStartInfo(Application.ExecutablePath, arg)
                {
                    UseShellExecute = true, Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath)
                };
                using (var p = Process.Start(psi))
                {
                    // After two minutes a process still running counts as a failure.
                    p.WaitForExit(120000);
                    return p.HasExited && p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Requires administrator rights. COM errors are not caught here and reach the caller,
        /// while the return value confirms the rule and both tasks exist.
        /// </summary>
        public static bool Setup()
        {
            // Deletes earlier copies first, so running Setup twice leaves one rule.
            RemoveRule();
            object policy = null, rules = null, rule = null;
            try
            {
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                rules = Prop(policy, "Rules");
                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                SetProp(rule, "Name", Rule);
                SetProp(rule, "Description", "Виджет сети: включается, когда внешний IP не тот (отвалился VPN), и отключает интернет. Локальная сеть работает.");
                SetProp(rule, "Direction", 2);              // исходящие
                SetProp(rule, "Action", 0);                 // запретить
                SetProp(rule, "Protocol", 256);             // любой протокол
                SetProp(rule, "RemoteAddresses", string.Join(",", Remote));
                SetProp(rule, "Profiles", int.MaxValue);    // все профили
                SetProp(rule, "Enabled", false);
                // The rule is added disabled, so installing it never cuts the internet by itself.
                rules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, rules, new object[] { rule });
            }
            finally { Release(rule); Release(rules); Release(policy); }
            // The task named Off enables the rule, which turns the internet off; the task named On
            // disables it.
            MakeTask(TaskOff, "yes");
            MakeTask(TaskOn, "no");
            return Installed();
        }

        /// <summary>
        /// Returns true only when the rule is gone and both task queries fail.
        /// </summary>
        public static bool Teardown()
        {
            RemoveRule();
            DeleteTask(TaskOff);
            DeleteTask(TaskOn);
            // A non-zero schtasks exit code counts as "task not found"; a timeout gives -1 and
            // counts the same way.
            return !IsBlocked().HasValue && Schtasks("/query /tn \"" + TaskOff + "\"") != 0 && Schtasks("/query /tn \"" + TaskOn + "\"") != 0;
        }

        // правил с одним именем может быть несколько: удаляем, пока находится
        static void RemoveRule()
        {
            object policy = null, rules = null;
            try
            {
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                rules = Prop(policy, "Rules");
                // At most ten removals, rechecking the rule's presence before each one.
                for (var i = 0; i < 10 && IsBlocked().HasValue; i++)
                    rules.GetType().InvokeMember("Remove", BindingFlags.InvokeMethod, null, rules, new object[] { Rule });
            }
            finally { Release(rules); Release(policy); }
        }

        // Задача планировщика, которая от имени текущего пользователя с наивысшими правами включает (yes) или выключает (no) правило
        static void MakeTask(string name, string enable)
        {
            var user = Environment.UserDomainName + "\\" + Environment.UserName;
            // Every inserted text is escaped with SecurityElement.Escape, so quotes and angle
            // brackets cannot break the XML.
            var xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
                      "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
                      "  <RegistrationInfo><Description>" + SecurityElement.Escape("Виджет сети: " + (enable == "yes" ? "отключить" : "включить") + " интернет (правило брандмауэра «" + Rule + "»)") + "</Description></RegistrationInfo>\n" +
                      "  <Principals><Principal id=\"Author\"><UserId>" + SecurityElement.Escape(user) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\n" +
                      "  <Settings><MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>PT1M</ExecutionTimeLimit><Enabled>true</Enabled></Settings>\n" +
                      "  <Actions Context=\"Author\"><Exec><Command>%SystemRoot%\\System32\\netsh.exe</Command><Arguments>" + SecurityElement.Escape("advfirewall firewall set rule name=\"" + Rule + "\" new enable=" + enable) + "</Arguments></Exec></Actions>\n" +
                      "</Task>\n";
            object service = null, folder = null, task = null;
            try
            {
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                service.GetType().InvokeMember("Connect", BindingFlags.InvokeMethod, null, service, null);
                // The tasks are registered in the scheduler's root folder, where DeleteTask and
                // schtasks /tn look for them.
                folder = service.GetType().InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, service, new object[] { "\\" });
                // 6 — создать или обновить, 3 — интерактивный токен
                task = folder.GetType().InvokeMember("RegisterTask", BindingFlags.InvokeMethod, null, folder, new object[] { name, xml, 6, user, null, 3, null });
            }
            finally { Release(task); Release(folder); Release(service); }
        }

        /// <summary>
        /// Errors while deleting, such as a missing task, are ignored; failing to reach the
        /// scheduler still throws.
        /// </summary>
        static void DeleteTask(string name)
        {
            object service = null, folder = null;
            try
            {
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                service.GetType().InvokeMember("Connect", BindingFlags.InvokeMethod, null, service, null);
                folder = service.GetType().InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, service, new object[] { "\\" });
                try { folder.GetType().InvokeMember("DeleteTask", BindingFlags.InvokeMethod, null, folder, new object[] { name, 0 }); }
                catch { }
            }
            finally { Release(folder); Release(service); }
        }

        /// <summary>
        /// Late-bound access through reflection, so the COM objects need no interop assemblies.
        /// </summary>
        static object Prop(object o, string name) { return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null); }
        static void SetProp(object o, string name, object value) { o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { value }); }
        /// <summary>
        /// Drops the runtime wrapper's reference at once rather than waiting for garbage
        /// collection.
        /// </summary>
        static void Release(object o) { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }

        // null — правила нет; иначе — включено ли оно
        public static bool? IsBlocked()
        {
            // Each call creates and releases its own COM objects, so it can be polled from any
            // thread.
            object policy = null, rules = null, rule = null;
            try
            {
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                rules = Prop(policy, "Rules");
                // Item throws when no rule has this name, which becomes null.
                try { rule = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, rules, new object[] { Rule }); }
                catch { return null; }
                // Any other COM failure also returns null, so null does not strictly prove the
                // rule is absent.
                return (bool)Prop(rule, "Enabled");
            }
            catch { return null; }
            finally { Release(rule); Release(rules); Release(policy); }
        }

        /// <summary>
        /// Runs schtasks.exe without a window and returns its exit code, where 0 means success.
        /// </summary>
        static int Schtasks(string args)
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), args) { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                // Gives -1 if the process has not exited within 15 seconds.
                if (!p.WaitForExit(15000)) return -1;
                return p.ExitCode;
            }
        }

        /// <summary>
        /// True only when the rule exists and both tasks answer a query.
        /// </summary>
        public static bool Installed()
        {
            return IsBlocked().HasValue && Schtasks("/query /tn \"" + TaskOff + "\"") == 0 && Schtasks("/query /tn \"" + TaskOn + "\"") == 0;
        }

        /// <summary>
        /// Success needs both a started task and the rule actually reaching the wanted state.
        /// </summary>
        public static bool Block() { return Schtasks("/run /tn \"" + TaskOff + "\"") == 0 && WaitFor(true); }
        public static bool Unblock() { return Schtasks("/run /tn \"" + TaskOn + "\"") == 0 && WaitFor(false); }

        // задача отрабатывает асинхронно: ждём до 5 с, пока правило примет нужное состояние
        static bool WaitFor(bool blocked)
        {
            // 50 polls 100 ms apart, about five seconds, plus the time each IsBlocked call takes.
            for (var i = 0; i < 50; i++)
            {
                if (IsBlocked() == blocked) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        // есть ли выход наружу: TCP-соединение на 443 с публичным DNS
        public static bool Online()
        {
            // Both hosts lie inside the Remote ranges, so the rule covers them.
            foreach (var host in new[] { "1.1.1.1", "8.8.8.8" })
            {
                try
                {
                    using (var tcp = new TcpClient())
                    {
                        var ar = tcp.BeginConnect(Net.Host(host), 443, null, null);
                        // Waits two seconds per host; a connect still pending after that is
                        // dropped when the client is disposed.
                        if (ar.AsyncWaitHandle.WaitOne(2000) && tcp.Connected) return true;
                    }
                }
                catch { }
            }
            return false;
        }
    }
}
