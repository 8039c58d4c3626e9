/*
 * Provides the named events other copies of the widget use to ask the running one to show its
 * window or to exit, plus a plain holder for connection details.
 */
using System.Threading;

namespace NetWidget
{
    /// <summary>Именованные события для работающей копии: показать окно и выйти.</summary>
    static class Signals
    {
        /// <summary>
        /// Each get creates a new handle to the same named kernel event, which the caller must
        /// dispose. AutoReset means one Set releases one waiting thread, and the Local prefix
        /// limits the event to the current session.
        /// </summary>
        public static EventWaitHandle Show { get { return new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\NetWidget.Show"); } }
        public static EventWaitHandle Exit { get { return new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\NetWidget.Exit"); } }
    }

    /// <summary>Сведения о подключении: локальный IP, адаптер, скорость линка, VPN.</summary>
    class LinkInfo
    {
        public string LocalIp;
        public string Adapter;
        public long LinkSpeed;
        public string Vpn;
    }
}
