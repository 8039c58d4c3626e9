/*
 * Runs the app's message loop around one widget window, a tray icon, an optional taskbar strip and
 * a shared context menu. The external-IP checker in Model and the firewall Guard are tied together
 * here. Settings are loaded once from Store and written back after nearly every change. Guard
 * state sits in volatile fields, because the IP callbacks and the background threads read it while
 * the UI thread changes it. The one-second Tick samples speeds, updates the tooltip and mismatch
 * state, and re-reads the firewall rule every fifth tick. GuardChanged recomputes everything shown
 * to the user after any change to trusted, guardOn, paused or blocked.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
namespace NetWidget {
 internal class App : ApplicationContext {
  readonly Widget w;
  readonly Settings s = Store.Load();
  readonly Model m = new Model();
  readonly NotifyIcon tray = new NotifyIcon();
  readonly ContextMenuStrip menu = new ContextMenuStrip();
  /// <summary>
  /// The timer drives Tick once per second. The fast timer only repaints during a speed test and
  /// stops itself afterwards. The stripTimer keeps the taskbar strip attached and laid out.
  /// </summary>
  readonly Timer timer = new Timer { Interval = 1000 };
  readonly Timer fast = new Timer { Interval = 250 };
  readonly Timer stripTimer = new Timer { Interval = 500 };
  /// <summary>
  /// Both handles are registered at the end of the constructor. Exit fires once; show fires every
  /// time it is signalled.
  /// </summary>
  readonly EventWaitHandle exitSignal = Signals.Exit, showSignal = Signals.Show;
  ToolStripMenuItem miBytes, miTop, miAuto, miShow, miCompact, miTaskbar, miSpeed;
  ToolStripMenuItem miGuardRoot, miWatch, miSetIp, miGuard, miTrust, miEditIp, miInternetOn, miGuardRemove;
  TaskbarStrip strip;
  Icon icon, iconAlert;
  Alert alert;
  /// <summary>
  /// Counts Tick calls so that the firewall state is polled on every fifth tick.
  /// </summary>
  int ticks;
  /// <summary>
  /// asking stops a second TrustedDialog from opening while one is already shown. noTaskbar is set
  /// when the strip cannot attach at all.
  /// </summary>
  bool asking, noTaskbar;
  /// <summary>
  /// Whenever the trusted list changes, it is replaced by a new array and never edited in place, so
  /// callbacks on other threads always read a complete list.
  /// </summary>
  volatile string[] trusted = new string[0];
  /// <summary>
  /// busy is true while a block, unblock or elevated run is in progress. IsForeign returns false
  /// during that time, so no second leak is raised.
  /// </summary>
  volatile bool guardOn, paused, blocked, busy, watchOn, needAsk;
  public App() {
   noTaskbar = !TaskbarStrip.CanAttach();
   // If the strip cannot attach, taskbar mode is dropped for good, and the widget is made compact
   // and visible so it stays reachable outside the tray.
   if (noTaskbar && s.taskbar) { s.taskbar = false; s.compact = true; s.visible = true; Store.Save(s); }
   // Only a first run with no trusted addresses asks the user; askedTrusted stops the question
   // from coming back.
   needAsk = s.trusted.Count == 0 && !s.askedTrusted;
   m.Bytes = s.bytes;
   trusted = s.trusted.ToArray();
   // The guard counts as on only when at least one trusted address exists. paused only matters
   // while the guard is on.
   guardOn = s.guard && trusted.Length > 0;
   watchOn = s.watch;
   paused = guardOn && s.paused;
   BuildMenu();
   w = new Widget(m, menu);
   w.Compact = s.compact && !s.taskbar;
   w.TaskbarMode = s.taskbar;
   w.Moved = SavePosition;
   w.CollapseClicked = () => { if (s.taskbar) SetVisible(false); else SetCompact(!s.compact); };
   w.CloseClicked = () => SetVisible(false);
   w.SpeedClicked = StartSpeedTest;
   w.GuardClicked = ShowBlockedAlert;
   // Reading Handle creates the window handle now, which Place and every later w.BeginInvoke from
   // the callbacks depend on.
   IntPtr handle = w.Handle;
   w.TopMost = s.topmost;
   Place();
   int sz = SystemInformation.SmallIconSize.Width;
   icon = Art.MakeIcon(sz, false);
   iconAlert = Art.MakeIcon(sz, true);
   tray.Icon = icon;
   tray.Text = "Сеть";
   tray.ContextMenuStrip = menu;
   tray.MouseClick += delegate(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ToggleWidget(); };
   tray.Visible = true;
   strip = new TaskbarStrip(m, w.K);
   strip.Clicked = ToggleWidget;
   strip.RightClicked = () => menu.Show(Cursor.Position);
   if (s.taskbar) strip.Attach();
   stripTimer.Tick += delegate { if (!s.taskbar) return; if (strip.Attached) strip.Layout(); else strip.Attach(); };
   stripTimer.Start();
   // An address is foreign only while the guard is on, not paused, not already blocked, not busy,
   // and the address is not in trusted. Example: trusted {A}, current B, guard on gives true; the
   // same case while paused gives false.
   m.Ext.IsForeign = delegate(string ip) { return guardOn && !paused && !blocked && !busy && Array.IndexOf(trusted, ip) < 0; };
   m.Ext.OnLeak = ip => Leak(ip);
   // The first address seen starts the first-run dialog at most once. A paused guard resumes by
   // itself when a trusted address comes back. Both steps are posted to the UI thread.
   m.Ext.OnSeen = delegate(string ip) {
    if (needAsk) { needAsk = false; w.BeginInvoke(new Action(() => AskTrusted(true))); }
    if (paused && Array.IndexOf(trusted, ip) >= 0) w.BeginInvoke(new Action(() => { paused = false; s.paused = false; Store.Save(s); GuardChanged(); }));
   };
   // The code treats true as blocked, false as the rule being present but not blocking, and null
   // as no rule installed.
   if (Guard.IsBlocked() == true) blocked = true;
   GuardChanged();
   m.Start();
   timer.Tick += Tick;
   timer.Start();
   fast.Tick += delegate { w.Invalidate(); if (!m.Speed.Running) fast.Stop(); };
   // Runs one Tick at once so the tooltip and graph are filled before the first second passes.
   Tick(null, null);
   if (s.visible && !s.taskbar) w.Show();
   if (blocked) w.BeginInvoke(new Action(ShowBlockedAlert));
   // If no address arrives within 20 s, the user is asked anyway. needAsk is cleared first, so
   // only one of OnSeen and this timer opens the dialog.
   if (needAsk) {
    Timer once = new Timer { Interval = 20000 };
    once.Tick += delegate { once.Stop(); once.Dispose(); if (needAsk) { needAsk = false; AskTrusted(true); } };
    once.Start();
   }
   // The wait callbacks run on pool threads, so the work is marshalled to the widget's thread.
   // Exit is registered once only; show stays registered for repeated signals.
   ThreadPool.RegisterWaitForSingleObject(exitSignal, delegate { w.BeginInvoke(new Action(ExitThread)); }, null, -1, true);
   ThreadPool.RegisterWaitForSingleObject(showSignal, delegate { w.BeginInvoke(new Action(ShowWidget)); }, null, -1, false);
  }
  /// <summary>
  /// Items are created once. The Opening handler resets every text, check mark and visibility from
  /// the current state each time the menu opens.
  /// </summary>
  void BuildMenu() {
   menu.Items.Add("Скопировать IP", null, delegate { w.CopyIp(); });
   menu.Items.Add("Обновить IP", null, delegate { m.Ext.Refresh(0); });
   miSpeed = new ToolStripMenuItem("Замерить скорость интернета", null, delegate { StartSpeedTest(); });
   menu.Items.Add(miSpeed);
   menu.Items.Add(new ToolStripSeparator());
   miGuardRoot = new ToolStripMenuItem("Правильный IP");
   miWatch = new ToolStripMenuItem("Подсвечивать красным, если IP другой", null, delegate { watchOn = s.watch = !s.watch; Store.Save(s); GuardChanged(); });
   miSetIp = new ToolStripMenuItem("", null, delegate { SetExpected(m.Ext.Ip); });
   miTrust = new ToolStripMenuItem("", null, delegate { Trust(m.Ext.Ip); });
   miEditIp = new ToolStripMenuItem("Вписать правильные IP вручную…", null, delegate { AskTrusted(false); });
   miGuard = new ToolStripMenuItem("", null, delegate { if (guardOn) TurnGuardOff(); else TurnGuardOn(); });
   miInternetOn = new ToolStripMenuItem("Включить интернет", null, delegate { EnableInternet(null); });
   miGuardRemove = new ToolStripMenuItem("Удалить правило брандмауэра из Windows…", null, delegate { RemoveGuard(); });
   miGuardRoot.DropDownItems.AddRange(new ToolStripItem[] { miWatch, miSetIp, miTrust, miEditIp, new ToolStripSeparator(), miGuard, miInternetOn, miGuardRemove });
   menu.Items.Add(miGuardRoot);
   menu.Items.Add(new ToolStripSeparator());
   miTaskbar = new ToolStripMenuItem("IP в панели задач (щелчок открывает виджет)", null, delegate { SetTaskbarMode(!s.taskbar); });
   menu.Items.Add(miTaskbar);
   miCompact = new ToolStripMenuItem("", null, delegate { SetCompact(!s.compact); });
   miBytes = new ToolStripMenuItem("Скорость в МБ/с (как при скачивании)", null, delegate { s.bytes = m.Bytes = !s.bytes; Store.Save(s); w.Invalidate(); });
   miTop = new ToolStripMenuItem("Поверх всех окон", null, delegate { s.topmost = !s.topmost; w.TopMost = s.topmost; Store.Save(s); });
   // Failures are ignored; the check mark is read again from Autostart.IsOn the next time the menu
   // opens.
   miAuto = new ToolStripMenuItem("Запускать вместе с Windows", null, delegate { try { Autostart.Set(!Autostart.IsOn); } catch { } });
   menu.Items.Add(miCompact);
   menu.Items.Add(miBytes);
   menu.Items.Add(miTop);
   menu.Items.Add(miAuto);
   menu.Items.Add(new ToolStripSeparator());
   miShow = new ToolStripMenuItem("", null, delegate { ToggleWidget(); });
   menu.Items.Add(miShow);
   // Uninstalling is left to a new process of the same executable started with --uninstall.
   menu.Items.Add("Удалить виджет с компьютера…", null, delegate { try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--uninstall") { UseShellExecute = false }); } catch { } });
   menu.Items.Add("Выход", null, delegate { ExitThread(); });
   menu.Opening += delegate {
    string ip = m.Ext.Ip;
    miSpeed.Enabled = !m.Speed.Running;
    // A block takes precedence over a mismatch in the status suffix.
    miGuardRoot.Text = (trusted.Length > 0 ? "Правильный IP: " + string.Join(", ", trusted) : "Правильный IP не задан") + (blocked ? " — интернет отключён" : m.Mismatch ? " — сейчас другой!" : "");
    miWatch.Checked = s.watch;
    miWatch.Enabled = trusted.Length > 0;
    miSetIp.Text = (trusted.Length > 0 ? "Сделать правильным текущий: " : "Запомнить текущий как правильный: ") + (ip ?? "—");
    // Hidden only when the current address is already the sole trusted one. With trusted {A, B}
    // and current A, the item is shown and would reduce the list to {A}.
    miSetIp.Visible = ip != null && (trusted.Length != 1 || trusted[0] != ip);
    miTrust.Text = "Добавить текущий к правильным: " + (ip ?? "—");
    miTrust.Visible = ip != null && trusted.Length > 0 && Array.IndexOf(trusted, ip) < 0;
    miGuard.Text = guardOn ? "Не отключать интернет при другом IP" : "Ещё и отключать интернет, если IP другой…";
    miInternetOn.Visible = blocked;
    // Offered whenever the code sees a firewall rule at all, even when it is not blocking.
    miGuardRemove.Visible = Guard.IsBlocked() != null;
    miTaskbar.Checked = s.taskbar;
    miTaskbar.Visible = !noTaskbar;
    miCompact.Text = s.compact ? "Развернуть виджет" : "Свернуть в полоску с IP";
    miCompact.Visible = !s.taskbar;
    miBytes.Checked = s.bytes;
    miTop.Checked = s.topmost;
    miAuto.Checked = Autostart.IsOn;
    miShow.Text = w.Visible ? (s.taskbar ? "Спрятать виджет" : "Спрятать виджет (останется значок в трее)") : "Показать виджет";
   };
  }
  void ToggleWidget() { if (w.Visible) SetVisible(false); else ShowWidget(); }
  void ShowWidget() {
   // Places the widget above the strip instead of over it, with its right edge on the strip's
   // right edge, clamped into the working area. Example: strip right 1800, width 300, working-area
   // right 1920 gives x 1500.
   if (s.taskbar && strip.Attached) {
    // над полоской, не на её месте
    Rectangle sb = strip.ScreenBounds;
    Rectangle wa = Screen.FromRectangle(sb).WorkingArea;
    w.Location = new Point(Math.Max(wa.Left, Math.Min(sb.Right - w.Width, wa.Right - w.Width)), sb.Top - w.Height);
   }
   SetVisible(true);
  }
  /// <summary>
  /// Turning taskbar mode on also expands a compact widget. Turning it off restores the saved
  /// position and shows the widget, which is otherwise reachable only from the tray.
  /// </summary>
  void SetTaskbarMode(bool on) {
   s.taskbar = on;
   w.TaskbarMode = on;
   Store.Save(s);
   if (on) {
    if (s.compact) { w.Compact = false; s.compact = false; }   // компактное окно — только полоска
    if (!strip.Attach())
     Say("Не получилось встроиться в панель задач (вертикальная панель не поддерживается).", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
   } else {
    strip.Detach();
    Place();
    if (!w.Visible) SetVisible(true);
   }
  }
  int S(float v) { return w.S(v); }
  /// <summary>
  /// x == int.MinValue means no position has been saved. The saved spot counts as on screen if a
  /// probe point (at most 40 scaled px from the left edge, at mid-height) lies in some working
  /// area. Otherwise the widget goes 16 px from the bottom-right corner of the primary screen, and
  /// is then clamped into its screen.
  /// </summary>
  void Place() {
   Rectangle r = new Rectangle(s.x, s.y, w.Width, w.Height);
   bool onScreen = s.x != int.MinValue && Screen.AllScreens.Any(delegate(Screen sc) { return sc.WorkingArea.Contains(r.X + Math.Min(r.Width / 2, S(40f)), r.Y + r.Height / 2); });
   if (!onScreen) { Rectangle wa = Screen.PrimaryScreen.WorkingArea; r.Location = new Point(wa.Right - w.Width - S(16f), wa.Bottom - w.Height - S(16f)); }
   Rectangle b = Screen.FromRectangle(r).WorkingArea;
   r.X = Math.Max(b.Left, Math.Min(r.X, b.Right - r.Width));
   r.Y = Math.Max(b.Top, Math.Min(r.Y, b.Bottom - r.Height));
   w.Location = r.Location;
  }
  void SavePosition() { s.x = w.Left; s.y = w.Top; Store.Save(s); }
  /// <summary>
  /// Keeps the bottom edge fixed, and also the right edge when it lies within 40 scaled px of the
  /// working area's right side. Example: working-area right 1920 and widget right 1900 put the new
  /// x at 1900 minus the new width.
  /// </summary>
  void SetCompact(bool c) {
   Rectangle r = w.Bounds, wa = Screen.FromRectangle(r).WorkingArea;
   bool nearRight = wa.Right - r.Right < S(40f);
   w.Compact = c;
   s.compact = c;
   Size z = w.Size;
   int x = nearRight ? r.Right - z.Width : r.X, y = r.Bottom - z.Height;
   x = Math.Max(wa.Left, Math.Min(x, wa.Right - z.Width));
   y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - z.Height));
   w.Location = new Point(x, y);
   SavePosition();
  }
  void SetVisible(bool v) {
   // Setting TopMost to true and then back brings the window to the front even when always-on-top
   // is off.
   if (v) { w.Show(); w.TopMost = true; w.TopMost = s.topmost; }
   else {
    w.Hide();
    // The hint is shown only on the first hide outside taskbar mode; hintShown is persisted by the
    // Save below.
    if (!s.hintShown && !s.taskbar) { s.hintShown = true; tray.ShowBalloonTip(8000, "Виджет спрятан", "Вернуть — щелчок по этому значку со стрелками. Если его не видно, он под стрелкой «^» — его можно перетащить на панель.", ToolTipIcon.Info); }
   }
   s.visible = v;
   Store.Save(s);
  }
  /// <summary>
  /// A second start is ignored while a test runs. The widget is expanded and shown so the test's
  /// progress is visible.
  /// </summary>
  void StartSpeedTest() {
   if (m.Speed.Running) return;
   if (s.compact) SetCompact(false);
   if (!w.Visible) ShowWidget();
   m.Speed.Start(8, 6);
   fast.Start();
  }
  /// <summary>
  /// Tooltip text longer than 63 characters is cut, because NotifyIcon rejects longer text.
  /// </summary>
  void Tick(object o, EventArgs e) {
   m.Sample();
   UpdateMismatch();
   if (w.Visible) w.Invalidate();
   string[] dn = Fmt.Speed(m.Down[Model.N - 1], m.Bytes), up = Fmt.Speed(m.Up[Model.N - 1], m.Bytes);
   // Status priority: blocked, then mismatch, then guard off, paused, armed.
   string hold = blocked ? " · интернет отключён" : m.Mismatch ? " · НЕ ТОТ IP" : !guardOn ? "" : paused ? " · защита на паузе" : " · защита";
   string tip = "↓ " + dn[0] + " " + dn[1] + "   ↑ " + up[0] + " " + up[1] + "\nIP " + (m.Ext.Ip ?? "—") + hold;
   tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
   if (strip != null) strip.RefreshIfChanged();
   // Picks up changes to the rule made outside the widget. If the block was lifted, it goes
   // through Unblocked, which pauses the guard. If a block appeared, it is adopted.
   if (++ticks % 5 == 0 && (guardOn || blocked) && !busy) {
    bool? off = Guard.IsBlocked();
    if (off == false && blocked) Unblocked(null);
    else if (off == true && !blocked) { blocked = true; GuardChanged(); }
   }
  }
  void GuardChanged() {
   // Guard codes: 0 off, 1 armed, 2 paused, 3 blocked.
   m.Guard = blocked ? 3 : !guardOn ? 0 : paused ? 2 : 1;
   m.Trusted = string.Join(", ", trusted);
   // Polls every 10 s while the guard is on or highlighting has addresses to compare; otherwise
   // every 60 s.
   m.Ext.Interval = guardOn || (watchOn && trusted.Length > 0) ? 10000 : 60000;   // для подсветки — как для защиты
   UpdateMismatch();
   tray.Icon = blocked || m.Mismatch ? iconAlert : icon;
   w.Invalidate();
   if (strip != null) strip.RefreshIfChanged();
  }
  /// <summary>
  /// A mismatch needs highlighting on, a non-empty trusted list, and a known address that is not in
  /// the list. The early return skips repainting when nothing changed.
  /// </summary>
  void UpdateMismatch() {
   string ipNow = m.Ext.Ip;
   bool now = watchOn && trusted.Length > 0 && ipNow != null && Array.IndexOf(trusted, ipNow) < 0;
   if (now == m.Mismatch) return;
   m.Mismatch = now;
   tray.Icon = blocked || now ? iconAlert : icon;
   w.Invalidate();
   if (strip != null) strip.RefreshIfChanged();
  }
  void SetExpected(string ip) {
   if (ip == null) return;
   trusted = new[] { ip };
   paused = false;
   SaveGuard();
   GuardChanged();
  }
  /// <summary>
  /// askedTrusted is set on any result, so the first-run prompt does not come back. A non-empty
  /// result turns highlighting on. An empty result turns the guard off, since the guard needs
  /// trusted addresses. Refresh(0) checks the address again at once.
  /// </summary>
  void AskTrusted(bool first) {
   if (asking) return;
   asking = true;
   try {
    using (TrustedDialog d = new TrustedDialog(trusted, m.Ext.Ip, m.Ext.Geo, first)) {
     DialogResult r = d.ShowDialog();
     s.askedTrusted = true;
     if (r == DialogResult.OK) {
      trusted = d.Result;
      if (trusted.Length > 0) watchOn = s.watch = true; else guardOn = false;   // защиту не включаем сами
      paused = false;
      SaveGuard();
      GuardChanged();
      m.Ext.Refresh(0);
     } else Store.Save(s);   // запомнили, что спрашивали
    }
   } finally { asking = false; }
  }
  /// <summary>
  /// Copies the guard state into settings and saves it. Every caller runs this before GuardChanged.
  /// </summary>
  void SaveGuard() {
   s.guard = guardOn;
   s.paused = paused;
   s.trusted = trusted.ToList();
   Store.Save(s);
  }
  /// <summary>
  /// Started from the checker's OnLeak callback, so all UI work is posted to the widget's thread.
  /// On success, Online warns if traffic still gets through. On failure, the guard is paused so it
  /// does not retry on every poll; OnSeen resumes it when a trusted address returns.
  /// </summary>
  void Leak(string ip) {
   if (blocked || busy) return;
   busy = true;
   bool ok = false;
   string problem = null;
   try { ok = Guard.Block(); } catch (Exception x) { problem = x.Message; }
   if (ok) {
    blocked = true;
    if (Guard.Online()) problem = "соединения с интернетом всё ещё проходят — похоже, брандмауэр Windows не работает (его мог заменить антивирус)";
   } else {
    if (problem == null) problem = "Windows не запустила задание отключения. Выключите и снова включите защиту в меню виджета";
    paused = true;
   }
   busy = false;
   w.BeginInvoke(new Action(delegate {
    s.leakIp = ip;
    SaveGuard();
    GuardChanged();
    ShowLeakAlert(ip, ok, problem);
   }));
  }
  void ShowLeakAlert(string ip, bool ok, string problem) {
   string want = string.Join(", ", trusted);
   // Choice codes: 1 is the primary button and 3 is the link. The link also adds ip to the trusted
   // list before turning the internet back on.
   if (ok) {
    ShowAlert("Интернет отключён", "Внешний IP сменился: должен быть " + want + ", а стал " + ip + ".\n\nПохоже, отвалился VPN. Чтобы ничего не ушло мимо него, виджет отключил интернет. Локальная сеть (роутер, принтеры) работает." + (problem != null ? "\n\nВнимание: " + problem + "." : ""),
     "Включить интернет", "Оставить выключенным", "Это мой VPN, у него новый адрес — запомнить " + ip + " и включить интернет",
     c => { if (c == 1) EnableInternet(null); else if (c == 3) EnableInternet(ip); });
   } else {
    ShowAlert("Не получилось отключить интернет", "Внешний IP сменился: должен быть " + want + ", а стал " + ip + ".\n\n" + problem + ".\n\nЗащита на паузе — заработает снова, когда вернётся " + want + ".",
     "Понятно", null, "Это мой VPN, у него новый адрес — считать " + ip + " правильным", c => { if (c == 3) Trust(ip); });
   }
   System.Media.SystemSounds.Hand.Play();
  }
  void ShowBlockedAlert() {
   if (!blocked) return;
   ShowAlert("Интернет отключён", "Интернет выключила защита виджета: внешний IP был " + (s.leakIp ?? "не тот") + (trusted.Length > 0 ? " вместо " + string.Join(", ", trusted) : "") + ".\n\nЛокальная сеть (роутер, принтеры) работает.",
    "Включить интернет", "Оставить выключенным", null,
    c => { if (c == 1) EnableInternet(null); });
  }
  /// <summary>
  /// The old alert's Choice is cleared before it closes, so its callback never runs. The wrapper
  /// clears alert only if this window is still the current one. New alerts appear centred
  /// horizontally, one third of the way down.
  /// </summary>
  void ShowAlert(string title, string body, string primary, string secondary, string link, Action<int> choice) {
   // два окна сразу слишком много — заменяем
   if (alert != null) { alert.Choice = null; alert.Close(); }
   Alert a = new Alert(title, body, primary, secondary, link);
   a.Choice = delegate(int c) { if (alert == a) alert = null; choice(c); };
   Rectangle wa = Screen.FromControl(w).WorkingArea;
   a.Location = new Point(wa.Left + (wa.Width - a.Width) / 2, wa.Top + (wa.Height - a.Height) / 3);
   alert = a;
   a.Show();
   a.Activate();
  }
  void CloseAlert() {
   if (alert == null) return;
   alert.Choice = null;
   alert.Close();
   alert = null;
  }
  /// <summary>
  /// Unblock runs on a background thread. On failure, the block stays and manual steps are shown.
  /// </summary>
  void EnableInternet(string trustIp) {   // trustIp != null: этот VPN-адрес теперь тоже правильный
   if (busy) return;
   busy = true;
   new Thread(delegate() {
    bool ok = false;
    try { ok = Guard.Unblock(); } catch { }
    w.BeginInvoke(new Action(delegate {
     busy = false;
     if (!ok) { Say("Не получилось включить интернет.\n\nМожно вручную: Пуск → «Включить интернет (виджет сети)», или в «Брандмауэре Защитника Windows» → «Дополнительные параметры» → «Правила для исходящего подключения» выключить правило «NetWidget kill switch».", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
     Unblocked(trustIp);
    }));
   }) { IsBackground = true }.Start();
  }
  /// <summary>
  /// Without a new trusted address, the guard is paused, so the still-foreign address does not
  /// block again at once. With one, the address is added and the guard stays armed. Refresh waits
  /// 1500 ms before checking the address.
  /// </summary>
  void Unblocked(string trustIp) {
   blocked = false;
   if (trustIp != null && Array.IndexOf(trusted, trustIp) < 0) trusted = trusted.Concat(new[] { trustIp }).ToArray();
   paused = guardOn && trustIp == null;
   SaveGuard();
   GuardChanged();
   CloseAlert();
   m.Ext.Refresh(1500);   // дождаться, когда восстановится сеть
  }
  void Trust(string ip) {   // у того же VPN сменился внешний адрес
   if (ip == null) return;
   if (Array.IndexOf(trusted, ip) < 0) trusted = trusted.Concat(new[] { ip }).ToArray();
   paused = false;
   SaveGuard();
   GuardChanged();
  }
  /// <summary>
  /// Uses the existing trusted list, or else the current address, and shows its place only in the
  /// second case. If the rule is already installed, it arms at once; otherwise it installs the rule
  /// with elevation and checks Installed before arming.
  /// </summary>
  void TurnGuardOn() {
   string ip = m.Ext.Ip;
   string[] good = trusted.Length > 0 ? trusted : (ip != null ? new[] { ip } : null);
   if (good == null) { Say("Сейчас внешний IP неизвестен — подождите, пока он появится в виджете, и включите защиту снова.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }
   bool installed = Guard.Installed();
   string place = trusted.Length == 0 ? m.Ext.Geo : null;
   string txt = "Правильный IP — " + string.Join(", ", good) + (string.IsNullOrEmpty(place) ? "" : " (" + place + ")") + ".\n\n" +
    "Если внешний IP станет другим (например, отвалится VPN), виджет сразу отключит интернет и покажет окно с кнопкой «Включить интернет». Локальная сеть (роутер, принтеры) при этом работает. IP проверяется каждые 10 секунд." +
    (installed ? "" : "\n\nДля отключения интернета нужно правило в брандмауэре Windows. Сейчас Windows один раз спросит разрешение — нажмите «Да».");
   if (Say(txt, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK) return;
   if (installed) { Arm(good); return; }
   RunElevated("--guard-install", delegate(bool ok) {
    if (ok && Guard.Installed()) Arm(good);
    else Say("Защита не включена: Windows не дала создать правило брандмауэра (или в окне разрешения нажали «Нет»).", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
   });
  }
  void Arm(string[] good) {
   trusted = good;
   guardOn = true;
   paused = false;
   SaveGuard();
   GuardChanged();
   m.Ext.Refresh(0);
  }
  /// <summary>
  /// Turning the guard off also lifts an active block.
  /// </summary>
  void TurnGuardOff() {
   guardOn = false;
   paused = false;
   SaveGuard();
   GuardChanged();
   if (blocked) EnableInternet(null);
  }
  /// <summary>
  /// Success is judged by IsBlocked() returning null afterwards, not by the ok flag.
  /// </summary>
  void RemoveGuard() {
   if (Say("Удалить из Windows правило брандмауэра и задания защиты? Если интернет сейчас отключён защитой — он включится.\n\nWindows спросит разрешение — нажмите «Да».", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
   RunElevated("--guard-remove", delegate(bool ok) {
    if (Guard.IsBlocked() != null) { Say("Не получилось удалить защиту (или в окне разрешения нажали «Нет»).", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
    guardOn = false;
    paused = false;
    blocked = false;
    SaveGuard();
    GuardChanged();
    CloseAlert();
   });
  }
  /// <summary>
  /// Runs on a background STA thread. While busy, the request is dropped and done is never called.
  /// </summary>
  void RunElevated(string arg, Action<bool> done) {
   if (busy) return;
   busy = true;
   Thread t = new Thread(delegate() {
    bool ok = Guard.RunElevated(arg);
    w.BeginInvoke(new Action(delegate { busy = false; done(ok); }));
   }) { IsBackground = true };
   t.SetApartmentState(ApartmentState.STA);
   t.Start();
  }
  /// <summary>
  /// An invisible 1×1 topmost owner, placed at the widget or the primary working area, keeps the
  /// message box in front and near the widget.
  /// </summary>
  DialogResult Say(string text, MessageBoxButtons buttons, MessageBoxIcon icon) {
   using (Form hold = new Form { TopMost = true, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Size = new Size(1, 1), Opacity = 0 }) {
    hold.Location = w.Visible ? w.Location : Screen.PrimaryScreen.WorkingArea.Location;
    hold.Show();
    return MessageBox.Show(hold, text, "Виджет сети", buttons, icon);
   }
  }
  /// <summary>
  /// Timers stop first, so no Tick runs on disposed objects. The tray icon is hidden before
  /// disposal so it leaves the notification area.
  /// </summary>
  protected override void ExitThreadCore() {
   timer.Stop();
   fast.Stop();
   stripTimer.Stop();
   strip.Detach();
   SavePosition();
   CloseAlert();
   tray.Visible = false;
   tray.Dispose();
   w.Dispose();
   if (icon != null) icon.Dispose();
   if (iconAlert != null) iconAlert.Dispose();
   base.ExitThreadCore();
  }
 }
}
