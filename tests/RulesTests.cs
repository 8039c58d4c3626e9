/*
 * Checks three rules on their own: how the trusted-address text is parsed, what an alert closed
 * without a button reports, and how settings.json falls back to defaults.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace NetWidget.Tests {
    /// <summary>The rules the trusted list, the alert and the settings rest on.</summary>
    public class RulesTests {
        /// <summary>
        /// Parse is private, so it is called through reflection on a dialog built only for that
        /// purpose.
        /// </summary>
        static string[] Parse(string text) {
            using (var d = new TrustedDialog(new string[0], null, null, false))
                return (string[])typeof(TrustedDialog).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[] { text, false });
        }

        [Fact]
        public void TrustedListKeepsEachAddressOnceAndRejectsShortForms() {
            // Commas, semicolons and line breaks all separate addresses; the repeated address is
            // dropped, and the IPv6 address comes back in its short form.
            Assert.Equal(new[] { "203.0.113.1", "2001:db8::1" }, Parse("203.0.113.1, 203.0.113.1;\r\n2001:db8:0::1"));
            Assert.Empty(Parse(" \r\n"));
            // A single short form such as 10.1 rejects the whole text with null, not just that
            // line.
            Assert.Null(Parse("203.0.113.1\r\n10.1"));
        }

        [Fact]
        public void AlertClosedWithoutAButtonReportsTheSecondChoice() {
            var a = new Alert("Интернет отключён", "текст", "Включить интернет", null, null);
            int chosen = 0;
            a.Choice = c => chosen = c;
            a.Show();
            a.Close();
            Assert.Equal(2, chosen);
        }

        [Fact]
        public void SettingsFallBackToDefaults() {
            string file = Path.Combine(Store.Dir, "settings.json");
            File.WriteAllText(file, "{\"x\":5,\"trusted\":null}");
            Settings s = Store.Load();
            Assert.Equal(5, s.x);
            Assert.Empty(s.trusted);
            Assert.True(s.taskbar);
            File.WriteAllText(file, "{ broken");
            // Text that is not JSON yields the defaults, and x defaults to int.MinValue.
            Assert.Equal(int.MinValue, Store.Load().x);
            s.trusted.Add("198.51.100.7");
            Store.Save(s);
            Assert.Equal(new[] { "198.51.100.7" }, Store.Load().trusted);
        }
    }
}
