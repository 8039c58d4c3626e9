using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NetWidget.Tests {
    /// <summary>The app as Program runs it: settings from settings.json, the widget, the named events.</summary>
    public class AppTests : IClassFixture<Services> {
        public AppTests(Services s) {
            Services.Use(s.Url);
            Environment.SetEnvironmentVariable("NETWIDGET_NO_TASKBAR", "1");
        }

        static object Field(App app, string name) { return typeof(App).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app); }

        [Fact]
        public void StartsFromSettingsFlagsMismatchAndObeysShowAndExit() {
            File.WriteAllText(Path.Combine(Store.Dir, "settings.json"),
                "{\"x\":40,\"y\":50,\"visible\":false,\"taskbar\":false,\"askedTrusted\":true,\"trusted\":[\"203.0.113.9\"]}");
            var app = new App();
            bool exited = false;
            app.ThreadExit += delegate { exited = true; };
            Widget w = (Widget)Field(app, "w");
            Assert.False(w.Visible);
            Assert.Equal(new System.Drawing.Point(40, 50), w.Location);

            // The stand-in answers 127.0.0.1, which is not the trusted address.
            var m = (Model)Field(app, "m");
            // Until pumps the UI thread's messages, so the app's work is handled even though no
            // Application.Run loop is running here.
            Assert.True(Services.Until(() => m.Mismatch, 20000));

            using (var show = Signals.Show) show.Set();
            Assert.True(Services.Until(() => w.Visible, 10000));
            using (var exit = Signals.Exit) exit.Set();
            Assert.True(Services.Until(() => exited, 10000));
            Assert.True(w.IsDisposed);
            Assert.True(Store.Load().visible);
        }
    }
}
