using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace NetWidget.Tests {
    /// <summary>The network jobs against the services' stand-in, or a listener of the test's own.</summary>
    public class NetTests : IClassFixture<Services> {
        readonly Services services;

        public NetTests(Services s) { services = s; Services.Use(s.Url); }

        [Fact]
        public void ExternalIpGetsTheAddressAndItsPlace() {
            var ext = new ExternalIp();
            string seen = null;
            ext.OnSeen = ip => seen = ip;
            ext.Start();
            Assert.True(Services.Until(() => seen != null, 20000));
            Assert.Equal("127.0.0.1", ext.Ip);
            Assert.Equal("Петля этого компьютера · Локалхост, Россия", ext.Geo);
            Assert.False(ext.Failed);
        }

        [Fact]
        public void ForeignAddressConfirmedBySecondServiceRaisesLeak() {
            var ext = new ExternalIp { IsForeign = ip => ip != "203.0.113.9" };
            string leak = null, seen = null;
            ext.OnLeak = ip => leak = ip;
            ext.OnSeen = ip => seen = ip;
            ext.Start();
            // leak is checked straight after seen appears, so this test relies on OnLeak running
            // no later than OnSeen.
            Assert.True(Services.Until(() => seen != null, 20000));
            Assert.Equal("127.0.0.1", leak);
        }

        [Fact]
        public void ForeignAddressContradictedBySecondServiceIsNoLeak() {
            // "/" (the first service) says 203.0.113.5, "/ip" (the next one) says 198.51.100.7.
            int port = Services.FreePort();
            using (var l = new HttpListener()) {
                l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                l.Start();
                // Answers until the listener is disposed; GetContext then throws, and the catch
                // ends the thread.
                new Thread(() => {
                    try {
                        while (true) {
                            var c = l.GetContext();
                            byte[] b = Encoding.ASCII.GetBytes(c.Request.Url.AbsolutePath == "/" ? "203.0.113.5" : "198.51.100.7");
                            c.Response.OutputStream.Write(b, 0, b.Length);
                            c.Response.Close();
                        }
                    } catch { }
                }) { IsBackground = true }.Start();
                Services.Use("http://127.0.0.1:" + port);
                try {
                    var ext = new ExternalIp { IsForeign = ip => ip == "203.0.113.5" };
                    string leak = null, seen = null;
                    ext.OnLeak = ip => leak = ip;
                    ext.OnSeen = ip => seen = ip;
                    ext.Start();
                    Assert.True(Services.Until(() => seen != null, 20000));
                    Assert.Null(leak);
                    // Without a leak, the first service's answer stays the reported address.
                    Assert.Equal("203.0.113.5", ext.Ip);
                } finally { Services.Use(services.Url); }
            }
        }

        [Fact]
        public void SpeedTestMeasuresBothWays() {
            var t = new SpeedTest();
            t.Start(2, 2);
            Assert.True(Services.Until(() => !t.Running, 30000));
            Assert.Null(t.Error);
            Assert.True(t.Down > 0 && t.Up > 0);
        }

        [Fact]
        public void SpeedTestSaysSoWhenNothingAnswers() {
            // A free port with nothing listening, so every request made by this test fails.
            Services.Use("http://127.0.0.1:" + Services.FreePort());
            try {
                var t = new SpeedTest();
                t.Start(2, 2);
                Assert.True(Services.Until(() => !t.Running, 30000));
                Assert.Equal("нет связи с сервером замера", t.Error);
                // -1 in Down means there is no result; the widget shows its down line only when
                // Down is 0 or more.
                Assert.Equal(-1, t.Down);
            } finally { Services.Use(services.Url); }
        }

        [Fact]
        public void PingAnswersFromTheServersHost() {
            var p = new Pinger();
            p.Start();
            // -2 is the value before any measurement; waiting past it and then requiring 0 or more
            // shows that a real answer came back, not -1.
            Assert.True(Services.Until(() => p.Ms != -2, 20000));
            Assert.True(p.Ms >= 0);
        }

        [Fact]
        public void LinkFindsTheUpAdapterWithItsAddress() {
            LinkInfo l = Net.Link();
            Assert.NotNull(l.Adapter);
            // Needs an adapter that is up on the test machine, and its address must not be the
            // loopback one.
            Assert.False(l.LocalIp.StartsWith("127."));
        }

        [Fact]
        public void SampleReadsTheCountersAndShiftsTheGraph() {
            var m = new Model();
            // The newest point is the last slot; one Sample moves it one place toward the start.
            m.Down[Model.N - 1] = 5;
            m.Sample();
            Assert.Equal(5, m.Down[Model.N - 2]);
            var prev = (System.Collections.IDictionary)typeof(Model).GetField("prev", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m);
            // prev holds one entry per physical adapter, so this test also needs at least one
            // physical adapter.
            Assert.Equal(Net.Physical().Count, prev.Count);
            Assert.NotEmpty(prev);
        }
    }
}
