/*
 * Drives the launcher's main window, which is loaded from XAML and looked up by element name. It
 * connects buttons, navigation, the login overlay and the settings controls to an Updater and a
 * Settings object, and calls the server API on background threads. Updater state changes only set
 * a dirty flag. A 100 ms UI timer redraws the progress bar and Play button from that flag, and a
 * one-second timer drives offline retries and status polling. Network results always return to the
 * UI through Ui(), and login state lives in a few flags that the Play button, profile block and
 * auth flow all read. With the "/shot" arguments the window shows a fixed update state, renders
 * itself to a PNG and closes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using Path = System.Windows.Shapes.Path;

namespace EvdaLin
{
    /// <summary>
    /// Owns the Window rather than deriving from it, so every control is reached by name through
    /// E&lt;T&gt;.
    /// </summary>
    class LauncherWindow
    {
        public readonly Window Win;
        /// <summary>
        /// Every API call, and the rules links, are built from this base address.
        /// </summary>
        readonly string server = Program.ServerUrl();
        /// <summary>
        /// The game folder sits under the program root. It is created on demand when opened in
        /// Explorer.
        /// </summary>
        readonly string gameDir = System.IO.Path.Combine(Program.Root, "game");
        readonly Settings cfg = Settings.Load();
        readonly Updater upd;
        readonly string[] args;

        // --- проба: UI в картинку, status@3 download/ready ---
        readonly string shotFile, shotPage, shotState;

        /// <summary>
        /// regMode mirrors the selected login tab. busyAuth blocks a second auth request and
        /// disables Play while one is pending. playAfterLogin makes a successful login start the
        /// game. autoPlay comes from "/play" and is cleared after it fires once.
        /// </summary>
        bool loggedIn, busyAuth, regMode, playAfterLogin, autoPlay;
        /// <summary>
        /// retryIn is the offline countdown in seconds, and 0 means no countdown is running.
        /// </summary>
        bool serverUp; int retryIn = 0;
        long lordCrystals, lordLevel;
        bool dirty = true;                // UI надо перерисовать
        /// <summary>
        /// -1 means the player count is unknown because the last status request failed.
        /// </summary>
        int online = -1; string lordNick = "";
        /// <summary>
        /// Replaced as a whole on the UI thread by LoadNews and then rendered by BuildNews.
        /// </summary>
        List<Dictionary<string, object>> news = new List<Dictionary<string, object>>();
        readonly System.Windows.Media.Imaging.BitmapImage bg;          // декоративные картинки прогружаются ОДИН раз
        /// <summary>
        /// Three news thumbnails shared by all news rows and cards, picked by index modulo 3.
        /// </summary>
        readonly System.Windows.Media.Imaging.BitmapImage[] thumbs = new System.Windows.Media.Imaging.BitmapImage[3];

        /// <summary>
        /// Finds a named element from the loaded XAML and casts it. A name bound to a different
        /// element type fails at this cast.
        /// </summary>
        T E<T>(string name) where T : class { return (T)Win.FindName(name); }
        /// <summary>
        /// Attaches a click handler to any button-like element looked up by name.
        /// </summary>
        void On(string button, RoutedEventHandler h) { E<ButtonBase>(button).Click += h; }

        // шестерёнка: геометрия строится программно.
        static Geometry Gear()
        {
            // Builds SVG-style path markup that Geometry.Parse reads. InvariantCulture keeps the
            // decimal point a dot on machines with a comma locale.
            var sb = new System.Text.StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            // Eight teeth, one every 45 degrees, around the centre (12,12).
            for (int i = 0; i < 8; i++)
            {
                double a = i * 45;
                // Each tooth has two corners at radius 7.4 (root) and two at radius 10.2 (tip), at
                // angle offsets of ±15 and ±8 degrees. The teeth are joined into one closed
                // outline.
                double[][] pts = {
                    new[] { a - 15, 7.4 }, new[] { a - 8, 10.2 },
                    new[] { a + 8, 10.2 }, new[] { a + 15, 7.4 },
                };
                foreach (var p in pts)
                {
                    double r = p[0] * Math.PI / 180;
                    // Only the very first point is a move; every later point, including the gaps
                    // between teeth, is a line.
                    sb.Append(sb.Length == 0 ? "M" : " L");
                    // For i=0 the first point at -15 degrees, radius 7.4 becomes x = 12 +
                    // 7.4·cos(-15°) ≈ 19.148 and y = 12 + 7.4·sin(-15°) ≈ 10.085.
                    sb.Append((12 + p[1] * Math.Cos(r)).ToString("0.###", inv));
                    sb.Append(',');
                    sb.Append((12 + p[1] * Math.Sin(r)).ToString("0.###", inv));
                }
            }
            // Closes the outline and adds a radius-3.2 circle around the centre as an arc that
            // nearly returns to its start, which renders as a hole in the gear.
            sb.Append(" Z M15.2,12 A3.2,3.2 0 1 0 15.199,12 Z");
            return Geometry.Parse(sb.ToString());
        }

        public LauncherWindow(string[] args)
        {
            this.args = args;
            // Expected form is "/shot file [page] [state]", where page defaults to "home" and
            // state to "download". For example, "/shot out.png news ready" sets all three.
            int si = Array.IndexOf(args, "/shot");
            if (si >= 0 && si + 1 < args.Length) { shotFile = args[si + 1]; shotPage = si + 2 < args.Length ? args[si + 2] : "home"; shotState = si + 3 < args.Length ? args[si + 3] : "download"; }
            autoPlay = Array.IndexOf(args, "/play") >= 0;

            // Assets.Window loads the XAML, so every later E<T> lookup depends on the element
            // names it contains.
            Win = Assets.Window("Launcher.xaml");
            // CaptionHeight 0 removes the system title bar, which is why dragging and the
            // min/max/close buttons are handled in Wire.
            WindowChrome.SetWindowChrome(Win, new WindowChrome
            {
                CaptionHeight = 0, ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0, 0, 0, 1), CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            });

            var wa = SystemParameters.WorkArea;
            // Width is 86% of the work area, capped at 1440. Height keeps the 1672:941 ratio that
            // Shot also renders at. A 1920-wide work area gives 1651, capped to 1440, so the
            // height is round(1440·941/1672) = 810.
            double w = Math.Min(1440, Math.Floor(wa.Width * 0.86));
            Win.Width = w;
            Win.Height = Math.Round(w * 941 / 1672);

            bg = Assets.Image("bg.jpg");
            for (int i = 0; i < thumbs.Length; i++) thumbs[i] = Assets.Image("thumb" + (i + 1) + ".jpg");
            E<Image>("Bg").Source = bg;
            E<Path>("IcoGear").Data = Gear();
            // баннер обновления — кадр, вырезанный из фона.
            E<Rectangle>("UpdBanner").Fill = new ImageBrush(bg)
            {
                Viewbox = new Rect(1200, 493, 448, 297),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Right,
            };

            upd = new Updater(server, gameDir);
            // Updater events only raise the flag; the actual redraw happens on the UI timer tick.
            upd.Changed += () => dirty = true;
            // This event may come from a worker thread, so closing is posted to the window's
            // dispatcher.
            upd.RestartForSelfUpdate += () => Win.Dispatcher.BeginInvoke((Action)(() => Win.Close()));

            // Wire must run before SetLogin and the timers, because they rely on handlers and
            // elements set up there.
            Wire();
            BuildSettings();
            SetLogin(false);

            // UI обновляется на ~10 Гц и только когда что-то изменилось
            var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // Clearing dirty before redrawing means a change that arrives during the redraw sets
            // it again and is picked up on the next tick.
            tick.Tick += (s, e) => { if (dirty) { dirty = false; RefreshBar(); RefreshPlay(); } };
            tick.Start();
            var slow = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            slow.Tick += (s, e) => SlowTick();
            slow.Start();

            // Status and news load even in screenshot mode. The early return there keeps the
            // updater from ever starting, so the fixed state set by Shot stays in place.
            Win.Loaded += (s, e) =>
            {
                Bg(LoadStatus); Bg(LoadNews);
                if (shotFile != null) { Shot(); return; }
                upd.Start(false);
                // A saved token is checked against the server in the background; the profile stays
                // as Guest until the reply arrives.
                if (cfg.Token.Length > 0) Bg(CheckSession);
                if (Array.IndexOf(args, "/register") >= 0) OpenLogin(true);
                if (Array.IndexOf(args, "/settings") >= 0) E<RadioButton>("NavSettings").IsChecked = true;
            };
            // Closing the window stops any running update work.
            Win.Closing += (s, e) => upd.Stop();
        }

        /// <summary>
        /// Background threads do not keep the process alive once the window closes.
        /// </summary>
        void Bg(ThreadStart f) { new Thread(f) { IsBackground = true }.Start(); }
        /// <summary>
        /// Posts work to the window's thread; every network callback uses this before touching
        /// controls. Any exception from posting is swallowed.
        /// </summary>
        void Ui(Action a)
        {
            try { Win.Dispatcher.BeginInvoke(a); } catch { }
        }

        // --- окно: тянется за фон, двойной клик по нему — развернуть.

        void Wire()
        {
            // The background image doubles as the title bar for dragging.
            var topBar = E<Image>("Bg");   // сам фон, без отдельного контейнера
            topBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2) { ToggleMax(); return; }
                // DragMove throws if the left button is no longer pressed; that exception is
                // ignored.
                try { Win.DragMove(); } catch { }
            };
            On("WinMin", (s, e) => Win.WindowState = WindowState.Minimized);
            On("WinMax", (s, e) => ToggleMax());
            On("WinClose", (s, e) => Win.Close());
            Win.StateChanged += (s, e) =>
            {
                bool max = Win.WindowState == WindowState.Maximized;
                // A 7-unit inset is applied to the content only while maximized.
                E<Grid>("Outer").Margin = new Thickness(max ? 7 : 0);
                // Swaps the max button icon between an overlapping-windows shape and a single
                // square.
                E<Path>("WinMaxIco").Data = Geometry.Parse(max ? "M4,0 H20 V16 M0,4 H16 V20 H0 Z" : "M0,0 H20 V20 H0 Z");
                E<Button>("WinMax").ToolTip = max ? "Восстановить" : "Развернуть";
            };

            // --- навигация
            foreach (var nav in new[] { "NavHome", "NavNews", "NavUpdates", "NavSettings" })
            {
                // Selecting a navigation radio button is the only way pages change. Other code
                // switches pages by checking these buttons.
                E<RadioButton>(nav).Checked += (s, e) => ShowPage(nav);
            }
            On("Play", (s, e) => PlayClick());

            // --- меню Play: прячется кликом мимо и Esc
            On("PlayMore", (s, e) => { var p = E<Border>("PlayMenu"); p.Visibility = p.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; });
            // Preview handling sees every click in the window before controls consume it.
            Win.PreviewMouseDown += (s, e) =>
            {
                var m = E<Border>("PlayMenu");
                if (m.Visibility != Visibility.Visible) return;
                DependencyObject p = e.OriginalSource as DependencyObject;
                // Walks up from the clicked element. Non-visual elements such as text runs have
                // only logical parents. A click inside the menu, or on the PlayMore button that
                // toggles it, leaves the menu open, so PlayMore does not close and reopen it in
                // one click.
                while (p != null) { if (p == m || p == E<Button>("PlayMore")) return; p = p is System.Windows.Media.Visual ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p); }
                m.Visibility = Visibility.Collapsed;
            };
            On("MenuCheck", (s, e) => { HideMenu(); Repair(); });
            On("MenuFolder", (s, e) => { HideMenu(); OpenFolder(); });
            On("MenuSite", (s, e) => { HideMenu(); Program.Open("https://kestrelmoor.example"); });
            On("MenuRules", (s, e) => { HideMenu(); Program.Open(server + "/rules"); });

            // --- новости: строки на home переходят на «Все новости», блок правее — на сайт
            On("AllNews", (s, e) => E<RadioButton>("NavNews").IsChecked = true);
            On("NewsOnSite", (s, e) => Program.Open("https://kestrelmoor.example/#news"));
            On("UpdCheck", (s, e) => Repair());
            On("UpdFolder", (s, e) => OpenFolder());

            // --- кнопки на странице настроек
            On("SetFolder", (s, e) => OpenFolder());
            On("SetRepair", (s, e) => Repair());
            On("SetSite", (s, e) => Program.Open("https://kestrelmoor.example"));
            On("SetRules", (s, e) => Program.Open(server + "/rules"));

            // --- профиль в сайдбаре
            On("ProfSub", (s, e) => { if (loggedIn) Program.Open("https://kestrelmoor.example/#account"); else OpenLogin(false); });
            On("ProfAction", (s, e) => { if (loggedIn) Logout(); else OpenLogin(false); });

            // One button serves three roles by state. It pauses a download, resumes a paused one,
            // or restarts from Stopped, Offline or Error; in other states it does nothing.
            On("BarPause", (s, e) =>
            {
                switch (upd.State)
                {
                    case Phase.Downloading: upd.Pause(); break;
                    case Phase.Paused: upd.Resume(); break;
                    case Phase.Stopped: case Phase.Offline: case Phase.Error: upd.Start(false); break;
                }
            });
            On("BarCancel", (s, e) => upd.Stop());

            // --- вход
            On("LoginClose", (s, e) => CloseLogin());
            On("LoginGo", (s, e) => DoAuth());
            On("LinkRules", (s, e) => Program.Open(server + "/rules"));
            E<RadioButton>("TabLogin").Checked += (s, e) => SetRegMode(false);
            E<RadioButton>("TabReg").Checked += (s, e) => SetRegMode(true);
            E<TextBox>("InNick").KeyDown += (s, e) => { if (e.Key == Key.Return) E<PasswordBox>("InPass").Focus(); };
            E<PasswordBox>("InPass").KeyDown += (s, e) => { if (e.Key == Key.Return) { if (regMode) E<PasswordBox>("InPass2").Focus(); else DoAuth(); } };
            E<PasswordBox>("InPass2").KeyDown += (s, e) => { if (e.Key == Key.Return) DoAuth(); };
            // Escape closes the login overlay first, and the Play menu only when no overlay is
            // open.
            Win.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Escape) return;
                if (E<Grid>("LoginOverlay").Visibility == Visibility.Visible) CloseLogin(); else HideMenu();
            };
        }

        void HideMenu() { E<Border>("PlayMenu").Visibility = Visibility.Collapsed; }
        void ToggleMax() { Win.WindowState = Win.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }

        // --- папка игры и Проверить/Восстановить
        void OpenFolder()
        {
            try
            {
                Directory.CreateDirectory(gameDir);
                // The path is quoted so folders with spaces open as one argument.
                Process.Start("explorer.exe", "\"" + gameDir + "\"");
            }
            catch { }
        }

        void Repair()
        {
            // Ignored while the updater is busy, except in Ready or Error, so a running download
            // or check is not restarted.
            if (upd.Working && upd.State != Phase.Ready && upd.State != Phase.Error) return;
            // Removing this marker file before Start(true) is what turns a normal check into a
            // full recheck. A missing file is not an error.
            try { File.Delete(System.IO.Path.Combine(gameDir, ".installed.json")); } catch { }
            upd.Start(true);
        }

        void ShowPage(string nav)
        {
            HideMenu();
            // на главной фон открыт, на остальных страницах затемнён
            bool home = nav == "NavHome";
            E<Canvas>("Home").Visibility = home ? Visibility.Visible : Visibility.Collapsed;
            E<Rectangle>("Dimmer").Visibility = home ? Visibility.Collapsed : Visibility.Visible;
            FrameworkElement shown = null;
            foreach (var name in new[] { "PageNews", "PageUpdates", "PageSettings" })
            {
                var page = E<Border>(name);
                // Exactly one of the three pages is visible for News, Updates or Settings. For
                // Home none are, and Home itself becomes the animated element.
                bool on = (name == "PageNews" && nav == "NavNews") || (name == "PageUpdates" && nav == "NavUpdates")
                       || (name == "PageSettings" && nav == "NavSettings");
                page.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                if (on) shown = page;
            }
            if (shown == null) shown = E<Canvas>("Home");
            // RefreshBar only refreshes the Updates page while it is visible, so it is filled here
            // on entry.
            if (nav == "NavUpdates") RefreshUpdatesPage();
            Appear(shown);
        }

        // --- появление содержимого страницы: фейд + сдвиг
        static void Appear(FrameworkElement el)
        {
            // Content starts 14 units lower and fully transparent, then fades in over 220 ms while
            // sliding up over 260 ms. A new call replaces the transform, so repeated page switches
            // restart the effect cleanly.
            var t = new TranslateTransform(0, 14);
            el.RenderTransform = t;
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var slide = new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            el.BeginAnimation(UIElement.OpacityProperty, fade);
            t.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        // --- статус-бар с прогрессом

        void RefreshBar()
        {
            // Reads the updater state once so every branch below works from the same value.
            var st = upd.State;
            var title = E<TextBlock>("BarTitle");
            var size = E<TextBlock>("BarSize");
            var speedT = E<TextBlock>("BarSpeed");
            var pause = E<Button>("BarPause");
            var cancel = E<Button>("BarCancel");
            var ico = E<Path>("BarPauseIco");
            double frac = 0;
            string sizeText = "", speedText = "";
            bool showPause = false, showCancel = false, paused = false, err = false;
            // Resets the title colour each time, because only the Offline/Error branch turns it
            // red.
            title.Foreground = (Brush)Win.FindResource("Ink");
            switch (st)
            {
                case Phase.Checking:
                case Phase.SelfUpdate:
                    title.Text = upd.Title;
                    break;
                case Phase.Verifying:
                    title.Text = upd.Title;
                    frac = upd.Total > 0 ? (double)upd.Done / upd.Total : 0;
                    sizeText = string.Format("{0} из {1} файлов", upd.Done, upd.Total);
                    showCancel = true;
                    break;
                case Phase.Downloading:
                case Phase.Paused:
                    // A paused download shows "Пауза" instead of the updater title but keeps the
                    // byte counts.
                    title.Text = st == Phase.Paused ? "Пауза" : upd.Title;
                    frac = upd.Total > 0 ? (double)upd.Done / upd.Total : 0;
                    // Shows the percentage with no decimals, so 34.8% appears as "35%".
                    sizeText = string.Format("{0} из {1} ({2:0}%)", Updater.Size(upd.Done), Updater.Size(upd.Total), frac * 100);
                    speedText = st == Phase.Paused ? "на паузе" : Updater.Size((long)upd.Speed) + "/с";
                    showPause = showCancel = true;
                    paused = st == Phase.Paused;
                    break;
                case Phase.Stopped:
                    title.Text = upd.Title;
                    frac = upd.Total > 0 ? (double)upd.Done / upd.Total : 0;
                    sizeText = upd.Total > 0 ? Updater.Size(upd.Done) + " из " + Updater.Size(upd.Total) : "";
                    // Stopped reuses the pause button with the resume icon, so the user can
                    // restart without a cancel option.
                    showPause = paused = true;
                    break;
                case Phase.Ready:
                    title.Text = upd.Title;
                    frac = 1;
                    sizeText = (upd.Version.Length > 0 ? "Версия " + DisplayVersion() + " · " : "") + upd.Detail;
                    break;
                case Phase.Offline:
                case Phase.Error:
                    title.Text = upd.Title;
                    title.Foreground = (Brush)Win.FindResource("Red");
                    // Offline shows the SlowTick countdown; Error shows the updater's detail text
                    // instead.
                    sizeText = st == Phase.Offline ? (retryIn > 0 ? "Повтор через " + retryIn + " с" : "") : upd.Detail;
                    showPause = err = true;
                    break;
            }
            size.Text = sizeText;
            speedT.Text = speedText;
            // панель скорости видна только когда есть что показать
            E<StackPanel>("SpeedBox").Visibility = speedText.Length > 0 ? Visibility.Visible : Visibility.Hidden;
            pause.Visibility = showPause ? Visibility.Visible : Visibility.Hidden;
            cancel.Visibility = showCancel ? Visibility.Visible : Visibility.Hidden;
            // In Error/Offline the button becomes a stroked retry arrow. Otherwise it is a filled
            // play triangle when paused or two filled pause bars, which is why Fill and Stroke are
            // swapped together below.
            ico.Data = Geometry.Parse(err
                ? "M17,4 A9,9 0 1 0 19.5,11 M17,4 V9.5 H11.5"
                : paused ? "M0,0 L16,10 L0,20 Z" : "M0,0 H5 V20 H0 Z M11,0 H16 V20 H11 Z");
            ico.Fill = err ? null : (Brush)Win.FindResource("Ink");
            ico.Stroke = err ? (Brush)Win.FindResource("Ink") : null;
            ico.StrokeThickness = 2.2;
            pause.ToolTip = err ? "Повторить" : paused ? "Продолжить" : "Пауза";
            var fill = E<Border>("BarFill");
            // Full width is 914 units, and any nonzero progress shows at least 18. A fraction of
            // 0.348 gives about 318.
            double w = Math.Max(frac > 0 ? 18 : 0, 914 * Math.Min(1, frac));
            // Animates only when the target really changes, or on the first pass while Width is
            // still unset (NaN). This avoids restarting the animation on every tick.
            if (Math.Abs(w - fill.ActualWidth) > 0.5 || double.IsNaN(fill.Width))
                fill.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(w, TimeSpan.FromMilliseconds(260)) { EasingFunction = new QuadraticEase() });

            // --- блоки справа: версия и список изменений из данных обновления
            string v = DisplayVersion();
            E<TextBlock>("VersionText").Text = "Версия: " + (v.Length > 0 ? v : "—");
            // The tooltip shows the raw build string and, when known, the release date.
            E<Grid>("VersionInfo").ToolTip = upd.Version.Length > 0
                ? "Сборка " + upd.Version + (upd.Released > 0 ? " · вышла " + Date(upd.Released, "d MMMM yyyy") : "")
                : "Версия появится после проверки обновлений";
            E<TextBlock>("UpdTitle").Text = "Обновление " + (v.Length > 0 ? ShortVersion() : "");
            // The home panel shows at most four change-note lines.
            FillBullets(E<StackPanel>("UpdList"), NoteLines(), 4, baseSize: 18);
            if (E<Border>("PageUpdates").Visibility == Visibility.Visible) RefreshUpdatesPage();
        }

        /// <summary>
        /// A human-readable VersionTitle wins over the raw build string; both empty yields "".
        /// </summary>
        string DisplayVersion()
        {
            if (upd.VersionTitle.Length > 0) return upd.VersionTitle;
            return upd.Version;
        }
        string ShortVersion()    // 2026.11.09-1151 → 09.11.2026
        {
            // When a title exists, only a trailing parenthesised part is dropped, so "1.4 (test)"
            // becomes "1.4".
            if (upd.VersionTitle.Length > 0)
                return Regex.Replace(upd.VersionTitle, @"\s*\(.*\)$", "");
            var m = Regex.Match(upd.Version, @"^(\d{4})\.(\d\d)\.(\d\d)");
            // A raw build such as "2026.11.09-1151" is reordered into day.month.year. Anything not
            // starting with that pattern is shown unchanged.
            return m.Success ? m.Groups[3].Value + "." + m.Groups[2].Value + "." + m.Groups[1].Value : upd.Version;
        }
        // note делится на пункты точкой с запятой, переводом строки или «|».
        List<string> NoteLines()
        {
            var lines = new List<string>();
            // Splits on ";", line breaks, or a "|" with a whitespace character on each side, so
            // "a|b" stays one line. Empty pieces are dropped and a trailing period is removed, so
            // "Fix A; Fix B." becomes "Fix A" and "Fix B".
            foreach (var part in Regex.Split(upd.Note ?? "", @"\s*(?:;|\r?\n|\s\|\s)\s*"))
                if (part.Trim().Length > 0) lines.Add(part.Trim().TrimEnd('.'));
            // Never returns an empty list. A placeholder line stands in, chosen by whether a
            // version is known yet.
            if (lines.Count == 0) lines.Add(upd.Version.Length > 0 ? "Свежая сборка раннего теста" : "Проверка обновлений…");
            return lines;
        }

        void FillBullets(StackPanel panel, List<string> lines, int max, double baseSize)
        {
            // Rebuilds the panel from scratch on each call, so repeated refreshes do not pile up
            // rows.
            panel.Children.Clear();
            for (int i = 0; i < lines.Count && i < max; i++)
            {
                // Spacing scales with font size: baseSize 18 gives a 12.6-unit gap under each row.
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, baseSize * 0.7) };
                row.Children.Add(new Path
                {
                    Data = Geometry.Parse("M7,0 L14,7 L7,14 L0,7 Z"), Stroke = new SolidColorBrush(Color.FromRgb(0xA7, 0x70, 0xFF)),
                    Fill = new SolidColorBrush(Color.FromArgb(0x3C, 0x8B, 0x4D, 0xFF)), StrokeThickness = 2.2,
                    Width = 14, Height = 14, Stretch = Stretch.Uniform, Margin = new Thickness(0, baseSize * 0.24, baseSize * 0.7, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                });
                row.Children.Add(new TextBlock
                {
                    Text = lines[i], FontSize = baseSize, Style = (Style)Win.FindResource("T"),
                    TextWrapping = TextWrapping.Wrap, MaxWidth = panel.Width > 0 ? panel.Width - 40 : 1100,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xEC, 0xE8, 0xF5)),
                });
                panel.Children.Add(row);
            }
        }

        // --- страница «Обновления» крупно: версия, дата, что входит в сборку
        void RefreshUpdatesPage()
        {
            string v = DisplayVersion();
            E<TextBlock>("UpdBigVersion").Text = v.Length > 0 ? v : "—";
            E<TextBlock>("UpdDate").Text = upd.Released > 0 ? "Вышла " + Date(upd.Released, "d MMMM yyyy, HH:mm") : "";
            var local = E<TextBlock>("UpdLocal");  // установленная версия отмечается галочкой
            // States other than Ready, Downloading, Paused and Offline all read as still checking.
            local.Text = upd.State == Phase.Ready ? "✓  Установлена на этом компьютере"
                : upd.State == Phase.Downloading || upd.State == Phase.Paused ? "Скачивается…"
                : upd.State == Phase.Offline ? "Нет связи с сервером" : "Проверяется…";
            local.Foreground = (Brush)Win.FindResource(upd.State == Phase.Ready ? "Green" : "Dim");
            FillBullets(E<StackPanel>("UpdFull"), NoteLines(), max: 12, baseSize: 19);
        }

        void RefreshPlay()
        {
            var btn = E<Button>("Play");
            var txt = E<TextBlock>("PlayText");
            var ico = E<Path>("PlayIco");
            Phase st = upd.State;
            // Play stays usable after an error as long as game files are already on disk.
            bool playable = st == Phase.Ready || (st == Phase.Error && upd.GameOnDisk);
            if (!playable)
            {
                btn.IsEnabled = false;
                // With Done 500 and Total 2000, the label becomes "Загрузка 25%", or "Обновление
                // 25%" if game files already exist.
                string pct = upd.Total > 0 ? string.Format(" {0:0}%", 100.0 * upd.Done / upd.Total) : "";
                txt.Text = st == Phase.Offline ? "Нет связи"
                    : (st == Phase.Downloading || st == Phase.Paused || st == Phase.Stopped) ? (upd.GameOnDisk ? "Обновление" : "Загрузка") + pct
                    : "Проверка…";
                ico.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Disabled during a login request so Play cannot start a second login flow.
                btn.IsEnabled = !busyAuth;
                txt.Text = loggedIn ? "Играть" : "Войти";
                ico.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
                // "/play" fires at most once, at the first redraw where the game is playable and
                // the player is logged in. The flag is cleared before PlayClick so it cannot
                // recurse.
                if (autoPlay && loggedIn) { autoPlay = false; PlayClick(); }
            }
        }

        void PlayClick()
        {
            HideMenu();
            // Remembers the intent so a successful DoAuth can start the game right after login.
            if (!loggedIn) { playAfterLogin = true; OpenLogin(false); return; }
            if (upd.State != Phase.Ready && !upd.GameOnDisk) return;
            // Launch returns null on success, or a message that is shown in the bar title.
            string bad = upd.Launch(cfg);
            if (bad != null) { E<TextBlock>("BarTitle").Text = bad; return; }
            if (cfg.CloseOnPlay) Win.Close(); else Win.WindowState = WindowState.Minimized;
        }

        // --- раз в секунду: таймер повтора в офлайне; статус сервера — каждые 30 с
        void SlowTick()
        {
            // The countdown runs only while offline and idle; any other state resets it.
            if (upd.State == Phase.Offline && !upd.Working)
            {
                // The first offline tick starts at 20. Each later tick counts down, and reaching 0
                // restarts the updater and reloads status and news, about 20 seconds after going
                // offline.
                if (retryIn <= 0) retryIn = 20;
                else if (--retryIn == 0) { upd.Start(false); Bg(LoadStatus); Bg(LoadNews); }
                dirty = true;
            }
            else retryIn = 0;
            // Status refresh follows the wall clock, firing on ticks whose seconds are 0 or 30,
            // not on a per-window counter.
            if (DateTime.Now.Second % 30 == 0) Bg(LoadStatus);
        }

        // статус сервера и число игроков онлайн
        void LoadStatus()
        {
            Dictionary<string, object> r;
            // Blocking request; this method is only run through Bg, and every control update goes
            // through Ui.
            int code = Net.Call("GET", server + "/api/status", null, null, out r);
            Ui(() =>
            {
                serverUp = code == 200;
                // Any non-200 reply counts as down and hides the player count.
                online = serverUp ? (int)Net.N(r, "online") : -1;
                var dot = E<Ellipse>("StatusDot");
                dot.Fill = (Brush)Win.FindResource(serverUp ? "Green" : "Red");
                ((DropShadowEffect)dot.Effect).Color = serverUp ? Color.FromRgb(0x4B, 0xE3, 0x6A) : Color.FromRgb(0xFF, 0x61, 0x78);
                ((DropShadowEffect)dot.Effect).Opacity = 0.8;
                var word = E<System.Windows.Documents.Run>("StatusWord");
                word.Text = serverUp ? "Онлайн" : "Недоступен";
                word.Foreground = (Brush)Win.FindResource(serverUp ? "Green" : "Red");
                E<TextBlock>("PlayersText").Text = serverUp ? "Игроков онлайн: " + online : "Игроков: —";
                E<Path>("Bars").Fill = serverUp ? (Brush)Win.FindResource("Green") : new SolidColorBrush(Color.FromRgb(0x5A, 0x54, 0x6C));
            });
        }

        void LoadNews()
        {
            Dictionary<string, object> r;
            int code = Net.Call("GET", server + "/api/news?limit=30", null, null, out r);
            // On failure the previous news list and rendered rows stay as they were.
            if (code != 200) return;
            var list = Net.L(r, "news");
            Ui(() => { news = list; BuildNews(); });
        }

        static string Date(long ts, string fmt)
        {
            // Converts Unix seconds to local time and formats it with Russian month names.
            var d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts).ToLocalTime();
            return d.ToString(fmt, new CultureInfo("ru-RU"));
        }

        static string FirstLine(string t, int max)
        {
            // Collapses all whitespace to single spaces, so multi-line text becomes one line.
            t = Regex.Replace(t ?? "", @"\s+", " ").Trim();
            // The lazy match needs at least 20 characters before a ., ! or ? that is followed by a
            // space or the end. A version like "1.2.3" inside the first words therefore does not
            // end the sentence early.
            var m = Regex.Match(t, @"^.{20,}?[.!?](\s|$)");  // первое предложение, а не до первой точки («1.2.3»)
            if (m.Success && m.Length <= max) return m.Value.Trim();
            // Without a short enough first sentence, text over max is cut to max-1 characters plus
            // an ellipsis. With max 70, that is 69 characters and "…".
            return t.Length <= max ? t : t.Substring(0, max - 1).TrimEnd() + "…";
        }

        // миниатюра новости — один из трёх кадров, общих для всех блоков
        Border Thumb(int i, double w, double h, double r)
        {
            return new Border
            {
                Width = w, Height = h, CornerRadius = new CornerRadius(r),
                Background = new ImageBrush(thumbs[i % thumbs.Length]) { Stretch = Stretch.UniformToFill },
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x3C, 255, 255, 255)),
                BorderThickness = new Thickness(1),
            };
        }

        void BuildNews()
        {
            var list = E<StackPanel>("NewsList");
            list.Children.Clear();
            var style = (Style)Win.FindResource("T");
            var dim = (Brush)Win.FindResource("Dim");
            // The home list shows the first three items, with a divider rectangle before every row
            // except the first.
            for (int i = 0; i < news.Count && i < 3; i++)
            {
                var n = news[i];
                if (i > 0) list.Children.Add(new Rectangle { Height = 1, Fill = new SolidColorBrush(Color.FromRgb(0x24, 0x1E, 0x33)), Margin = new Thickness(0, 10, 0, 9) });
                var row = new Grid { Height = 58, Background = Brushes.Transparent, Cursor = Cursors.Hand };
                row.Children.Add(Thumb(i, 124, 58, 4));
                ((Border)row.Children[0]).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                row.Children.Add(new TextBlock { Text = Net.S(n, "title"), Style = style, FontSize = 18, Margin = new Thickness(150, 2, 120, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                // The home row uses only the first sentence of the text, capped at 70 characters.
                row.Children.Add(new TextBlock { Text = FirstLine(Net.S(n, "text"), 70), Style = style, Foreground = dim, FontSize = 15, Margin = new Thickness(150, 31, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(new TextBlock { Text = Date(Net.N(n, "ts"), "dd.MM.yyyy"), Style = style, Foreground = dim, FontSize = 15, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 5, 0, 0) });
                // Clicking a home row opens the news page rather than the single item.
                row.MouseLeftButtonUp += (s, e) => E<RadioButton>("NavNews").IsChecked = true;
                list.Children.Add(row);
            }
            var full = E<StackPanel>("NewsFull");
            full.Children.Clear();
            // The News page renders every item loaded, up to the 30 requested.
            for (int i = 0; i < news.Count; i++)
            {
                var n = news[i];
                var card = new Border
                {
                    CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(255, 22, 18, 32)),
                    BorderBrush = (Brush)Win.FindResource("PanelLine"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 14),
                };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition());
                var th = Thumb(i, 230, 108, 6);
                th.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                g.Children.Add(th);
                var col = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
                Grid.SetColumn(col, 1);
                col.Children.Add(new TextBlock { Text = Net.S(n, "title"), Style = (Style)Win.FindResource("TSemi"), FontSize = 23, TextWrapping = TextWrapping.Wrap });
                col.Children.Add(new TextBlock { Text = Date(Net.N(n, "ts"), "d MMMM yyyy"), Style = style, Foreground = (Brush)Win.FindResource("PurpleLight"), FontSize = 15, Margin = new Thickness(0, 4, 0, 10) });
                col.Children.Add(new TextBlock { Text = Net.S(n, "text"), Style = style, Foreground = new SolidColorBrush(Color.FromRgb(0xD9, 0xD3, 0xE6)), FontSize = 17, TextWrapping = TextWrapping.Wrap, LineHeight = 25 });
                g.Children.Add(col);
                card.Child = g;
                full.Children.Add(card);
            }
            // The placeholder appears only on the full news page; the home list is simply left
            // empty.
            if (news.Count == 0)
                full.Children.Add(new TextBlock { Text = "Новостей пока нет", Style = style, Foreground = dim, FontSize = 18 });
        }

        // --- настройки: разрешение игры и переключатели

        void BuildSettings()
        {
            var panel = E<WrapPanel>("ResPanel");
            // One pill per fixed resolution. A saved size not in Res leaves none selected.
            foreach (var res in Res)
            {
                var b = new RadioButton
                {
                    Style = (Style)Win.FindResource("Pill"), GroupName = "res",
                    Content = res[0] + " × " + res[1], Margin = new Thickness(0, 0, 10, 10),
                    IsChecked = cfg.ResX == res[0] && cfg.ResY == res[1],
                };
                // The pair is saved as soon as a pill is chosen.
                b.Checked += (s, e) => { cfg.ResX = res[0]; cfg.ResY = res[1]; cfg.Save(); };
                panel.Children.Add(b);
            }
            Bind("SetFull", cfg.Fullscreen, v => cfg.Fullscreen = v);
            Bind("SetLow", cfg.LowQuality, v => cfg.LowQuality = v);
            Bind("SetClose", cfg.CloseOnPlay, v => cfg.CloseOnPlay = v);
            // Also mirrors the value into the login dialog's checkbox so both controls agree.
            Bind("SetRemember", cfg.Remember, v => { cfg.Remember = v; E<CheckBox>("ChkRemember").IsChecked = v; });
            E<TextBlock>("SetPath").Text = gameDir;
            // The server address is shown only when it differs from the built-in default.
            E<TextBlock>("SetAbout").Text = "Лаунчер 3 · Kestrelmoor Studio"
                + (server != "https://game.kestrelmoor.example" ? " · сервер " + server : "");
        }

        void Bind(string name, bool value, Action<bool> set)
        {
            // The initial value is assigned before handlers are attached, so loading does not
            // trigger a save. Every later toggle writes the settings file.
            var cb = E<CheckBox>(name); cb.IsChecked = value;
            cb.Checked += (s, e) => { set(true); cfg.Save(); };
            cb.Unchecked += (s, e) => { set(false); cfg.Save(); };
        }

        // --- вход/регистрация

        void OpenLogin(bool register)
        {
            HideMenu();
            var overlay = E<Grid>("LoginOverlay");
            overlay.Visibility = Visibility.Visible;
            // Checking the tab fires SetRegMode only if the tab changes. The explicit call after
            // it also covers a tab that was already selected.
            E<RadioButton>(register ? "TabReg" : "TabLogin").IsChecked = true;
            SetRegMode(register);
            E<TextBox>("InNick").Text = cfg.Nick;
            E<CheckBox>("ChkRemember").IsChecked = cfg.Remember;
            // Animates the overlay's first visual child, the dialog itself, rather than the dimmed
            // backdrop.
            Appear((FrameworkElement)VisualTreeHelper.GetChild(overlay, 0));
            // Focus is deferred to Input priority so it runs after the overlay has been laid out.
            // A remembered nick sends the cursor straight to the password box.
            Win.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            { if (E<TextBox>("InNick").Text.Length > 0) E<PasswordBox>("InPass").Focus(); else E<TextBox>("InNick").Focus(); }));
        }
        /// <summary>
        /// Dropping playAfterLogin here means a dismissed dialog never launches the game later.
        /// </summary>
        void CloseLogin() { E<Grid>("LoginOverlay").Visibility = Visibility.Collapsed; playAfterLogin = false; }

        void SetRegMode(bool reg)
        {
            regMode = reg;
            E<TextBlock>("LoginTitle").Text = reg ? "Новый лорд" : "Вход в королевство";
            E<StackPanel>("RegExtra").Visibility = reg ? Visibility.Visible : Visibility.Collapsed;
            E<CheckBox>("ChkRemember").Visibility = reg ? Visibility.Collapsed : Visibility.Visible;
            E<TextBlock>("LoginGoText").Text = reg ? "Создать лорда" : "Войти";
            // Switching modes always clears any earlier error message.
            LoginError("");
        }

        void LoginError(string s)
        {
            var t = E<TextBlock>("LoginErr");
            t.Text = s;
            t.Visibility = s.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void DoAuth()
        {
            if (busyAuth) return;
            string nick = E<TextBox>("InNick").Text.Trim();
            string pw = E<PasswordBox>("InPass").Password;
            // Copied so the request goes to the endpoint of the mode it was sent with, even if the
            // user switches tabs meanwhile.
            bool reg = regMode;
            if (nick.Length == 0 || pw.Length == 0) { LoginError("Введите ник и пароль"); return; }
            if (reg)
            {
                // Registration allows 3–16 Latin or Cyrillic letters, digits or underscores; login
                // skips these checks and lets the server decide.
                if (!Regex.IsMatch(nick, @"^[A-Za-zА-Яа-яЁё0-9_]{3,16}$")) { LoginError("Ник: 3–16 букв, цифр или _"); return; }
                if (pw.Length < 6) { LoginError("Пароль: не короче 6 символов"); return; }
                if (pw != E<PasswordBox>("InPass2").Password) { LoginError("Пароли не совпадают"); return; }
                if (E<CheckBox>("ChkRules").IsChecked != true) { LoginError("Нужно принять правила королевства"); return; }
            }
            else
            {
                cfg.Remember = E<CheckBox>("ChkRemember").IsChecked == true;
                // Setting the settings-page checkbox runs its Bind handler, which saves the value
                // and updates the login checkbox.
                E<CheckBox>("SetRemember").IsChecked = cfg.Remember;
            }
            // Set before the thread starts so a second Enter press or click returns at the guard
            // above.
            busyAuth = true;
            LoginError("");
            E<Button>("LoginGo").IsEnabled = false;
            E<TextBlock>("LoginGoText").Text = "Связь с сервером…";
            Bg(delegate
            {
                Dictionary<string, object> r;
                int code = Net.Call("POST", server + (reg ? "/api/register" : "/api/login"),
                    new Dictionary<string, object> { { "nick", nick }, { "password", pw } }, null, out r);
                Ui(delegate
                {
                    busyAuth = false;
                    E<Button>("LoginGo").IsEnabled = true;
                    // Restores the button text that was replaced by "Связь с сервером…", for the
                    // tab selected now.
                    SetRegMode(regMode);
                    // Any non-200 code leaves the dialog open with the server's error text, and
                    // the entered password stays.
                    if (code != 200) { LoginError(Net.Err(code, r)); return; }
                    E<PasswordBox>("InPass").Password = "";
                    E<PasswordBox>("InPass2").Password = "";
                    cfg.Token = Net.S(r, "token"); cfg.Nick = Net.S(r, "nick"); cfg.Save();
                    lordNick = cfg.Nick; lordCrystals = Net.N(r, "crystals");
                    // Read before CloseLogin, which clears playAfterLogin.
                    bool go = playAfterLogin;
                    CloseLogin(); SetLogin(true);
                    dirty = true;
                    // Login replies carry no castle level, so the profile is completed by a
                    // follow-up /api/me call.
                    Bg(CheckSession);
                    // If files are still downloading, the game does not start; the user presses
                    // Play later.
                    if (go && upd.State == Phase.Ready) PlayClick();
                });
            });
        }

        void CheckSession()
        {
            Dictionary<string, object> r;
            int code = Net.Call("GET", server + "/api/me", null, cfg.Token, out r);
            Ui(delegate
            {
                // The level is shown as at least 1 after a successful check.
                if (code == 200) { lordNick = Net.S(r, "nick"); lordLevel = Math.Max(1, Net.N(r, "level")); lordCrystals = Net.N(r, "crystals"); SetLogin(true); }
                else if (code == 401 || code == 403) { cfg.Token = ""; cfg.Save(); SetLogin(false); }
                dirty = true;
            });
        }

        void SetLogin(bool on)
        {
            loggedIn = on;
            E<TextBlock>("ProfName").Text = on ? lordNick : "Гость";
            // A level of 5 and 120 crystals gives "Замок 5 ур. · 120 кр."; level 0 leaves out the
            // castle part.
            E<TextBlock>("ProfSubText").Text = on ? (lordLevel > 0 ? "Замок " + lordLevel + " ур. · " : "") + lordCrystals + " кр." : "Войти в аккаунт";
            E<Button>("ProfSub").ToolTip = on ? "Личный кабинет на сайте" : null;
            // The icon is an arrow out of a door frame when logged in and an arrow into it when
            // not.
            E<Path>("ProfActionIco").Data = Geometry.Parse(on
                ? "M14,4 H19 V20 H14 M10,8 L6,12 L10,16 M6,12 H15.5"
                : "M10,4 H5 V20 H10 M14,8 L18,12 L14,16 M8.5,12 H18");
            E<Button>("ProfAction").ToolTip = on ? "Выйти" : "Войти";
            dirty = true;
        }

        void Logout()
        {
            // The token is copied before it is cleared below, so the background logout request
            // still sends it.
            string tok = cfg.Token;
            // The reply is ignored; local logout does not wait for or depend on the server.
            Bg(delegate { Dictionary<string, object> r; Net.Call("POST", server + "/api/logout", null, tok, out r); });
            cfg.Token = ""; cfg.Save(); lordLevel = 0;
            SetLogin(false);
        }

        // ============================== ПРОБА: кадры ==============================

        void Shot()
        {
            // фиксированный статус — чтобы кадр не зависел от случайностей
            upd.Version = "2026.11.02-1151"; upd.Released = 1793623000;  // 2026-11-02 12:36 UTC
            // Fixed change notes so the rendered note bullets are the same on every run.
            upd.Note = "Игра переехала на новый сервер; Новый лаунчер Kestrelmoor; Вход на сайте не выбрасывает из игры";
            if (shotState == "ready")
            {
                upd.State = Phase.Ready; upd.Title = "Игра готова к запуску"; upd.Detail = "У вас последняя версия";
            }
            else
            {
                upd.State = Phase.Downloading; upd.Title = "Загрузка обновления…";
                // These numbers make a bar at about 34.8%, roughly 318 of 914 units.
                upd.Done = 1331439862; upd.Total = 3822520320; upd.Speed = 19293798.0; // ~19 МБ/с, 34.8%
            }
            // Pages are chosen through the navigation buttons so the same handlers run as for a
            // user click.
            if (shotPage == "news") E<RadioButton>("NavNews").IsChecked = true;
            if (shotPage == "updates") E<RadioButton>("NavUpdates").IsChecked = true;
            if (shotPage == "settings") E<RadioButton>("NavSettings").IsChecked = true;
            if (shotPage == "login") OpenLogin(false);
            if (shotPage == "register") OpenLogin(true);
            // за экран — иначе окно появляется поверх остальных
            Win.Left = -4000; Win.ShowInTaskbar = false;
            // The three-second delay gives background status and news requests time to fill their
            // blocks before capture.
            var tmr = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            tmr.Tick += (s, e) =>
            {
                tmr.Stop();
                // Redraws directly here instead of waiting for the next 100 ms tick, so the
                // capture below sees the fixed state.
                dirty = true;
                RefreshBar(); RefreshPlay();
                var root = E<Canvas>("Root");
                // снимок — когда диспетчер простаивает, после отрисовки
                Win.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)(delegate
                {
                    // The fixed 1672×941 size matches the window's aspect ratio. Rendering the
                    // Root canvas captures the content without the system frame.
                    var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(1672, 941, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(root);
                    var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                    using (var fs = File.Create(shotFile)) png.Save(fs);
                    // Closing right after saving ends the capture run; the Closing handler still
                    // stops the updater.
                    Win.Close();
                }));
            };
            tmr.Start();
        }

        // разрешения игры на выбор
        static readonly int[][] Res = { new[] { 1280, 720 }, new[] { 1600, 900 }, new[] { 1920, 1080 }, new[] { 2560, 1440 } };
    }
}
