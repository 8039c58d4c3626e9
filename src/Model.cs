/*
 * Keeps a rolling 60-point history of download and upload rates plus the current link state for
 * the widget. Start is called once to hook address-change events and start the external-IP and
 * ping helpers. Sample is then called about once a second: it sums byte-counter deltas over the
 * interfaces from Net.Physical, shifts both arrays left and appends the new rate. Link details are
 * re-read on every fifth sample or after an address change, and a change of VPN state or local
 * address triggers Ext.Refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace NetWidget
{
    // Состояние подсистемы: графики, линия, внешний IP, пинг, скорость.
    internal class Model
    {
        public const int N = 60;                 // точек в окне истории
        public readonly double[] Down = new double[N];   // байт/с
        public readonly double[] Up = new double[N];     // байт/с
        public bool Bytes;                       // байты или биты в отображении
        public LinkInfo Link = new LinkInfo();
        public readonly ExternalIp Ext = new ExternalIp();
        public readonly Pinger Ping = new Pinger();
        public readonly SpeedTest Speed = new SpeedTest();
        public volatile string Trusted = "";
        public volatile int Guard;
        public volatile bool Mismatch;

        /// <summary>
        /// Last readings per interface Id as [received, sent]; replaced whole each sample, so
        /// interfaces that vanished drop out and reappearing ones skip one delta.
        /// </summary>
        private Dictionary<string, long[]> prev = new Dictionary<string, long[]>();
        private readonly Stopwatch sw = new Stopwatch();
        private volatile bool linkDirty = true;
        private int tick;

        public void Start()
        {
            NetworkChange.NetworkAddressChanged += delegate
            {
                // The handler only raises a flag, so the link itself is re-read by the next
                // Sample.
                linkDirty = true;
                Ext.Refresh(2000);
            };
            Ext.Start();
            Ping.Start();
        }

        // Раз в секунду: скорость по интерфейсам и диаграммы. Счётчики *Statistics
        // сбрасываются при переподнятии интерфейса — эту дельту просто пропускаем.
        public void Sample()
        {
            // On the first call the stopwatch is not running, so dt is 0 and the first point is 0.
            double dt = sw.IsRunning ? sw.Elapsed.TotalSeconds : 0;
            sw.Restart();
            long rx = 0, tx = 0;
            var cur = new Dictionary<string, long[]>();
            foreach (var ni in Net.Physical())
            {
                try
                {
                    IPv4InterfaceStatistics s = ni.GetIPv4Statistics();
                    long r = s.BytesReceived, t = s.BytesSent;
                    // An interface whose statistics throw gets no entry here, so its next delta is
                    // skipped as well.
                    cur[ni.Id] = new[] { r, t };
                    long[] p;
                    if (prev.TryGetValue(ni.Id, out p))
                    {
                        if (r >= p[0]) rx += r - p[0];
                        if (t >= p[1]) tx += t - p[1];
                    }
                }
                catch { }
            }
            prev = cur;
            // Drops the oldest point; index N-1 always holds the newest.
            Array.Copy(Down, 1, Down, 0, N - 1);
            Array.Copy(Up, 1, Up, 0, N - 1);
            // Example: 3,000,000 bytes over 1.02 s gives about 2,941,176 B/s; intervals under 0.1
            // s store 0.
            Down[N - 1] = dt > 0.1 ? rx / dt : 0;
            Up[N - 1] = dt > 0.1 ? tx / dt : 0;

            // Тип линии дёргать чаще графиков незачем: перечитываем раз в 5 с
            // или по событию адреса. Смена подключения — перепроверка внешнего IP.
            if (linkDirty || tick++ % 5 == 0)
            {
                linkDirty = false;
                LinkInfo l = Net.Link();
                // Compared before Link is replaced; the first pass compares against a default
                // LinkInfo.
                if (l.Vpn != Link.Vpn || l.LocalIp != Link.LocalIp) Ext.Refresh(1500);
                Link = l;
            }
        }
    }
}
