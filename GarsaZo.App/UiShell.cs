/*
 * Builds and drives the launcher's main WPF window. It loads the window from embedded or on-disk
 * XAML and runs the package checks; once those pass it hooks named elements to navigation, search,
 * the screenshot strip and per-game buttons, and hands the window to the feature modules. Catalog
 * data flows one way: LoadCatalog fetches on a worker task, ApplyCatalog stores and filters it on
 * the UI thread, the card builders draw it, and a card click calls OpenGame, which sets the
 * selected game that later handlers read. All state lives in static fields shared by every
 * handler, so Create must run before anything else touches them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Shape = System.Windows.Shapes.Shape;
using GarsaZo.Core.Catalog;

namespace GarsaZo.App
{
    public static class UiShell
    {
        /// <summary>
        /// Window kept for the polling timer, whose tick has no window argument of its own.
        /// </summary>
        private static Window _win;
        /// <summary>
        /// Game currently open in the detail panel; set only by OpenGame and read lazily by the
        /// button and navigation handlers, so they always act on the latest selection.
        /// </summary>
        private static CatalogGame _sel;
        /// <summary>
        /// Folder passed with --ui-cache, or null; used both to find interfaccia.xaml and to locate
        /// the sealed catalogo.json.
        /// </summary>
        private static string _uiCache;
        /// <summary>
        /// Guards WireGameActions so the per-game buttons get their Click handlers only once,
        /// however many games are opened.
        /// </summary>
        private static bool _gameActionsWired;
        /// <summary>
        /// Catalog games after the per-user visibility filter; starts empty rather than null so the
        /// drawing loops can iterate it before the first load finishes.
        /// </summary>
        private static CatalogGame[] _games = new CatalogGame[0];
        /// <summary>
        /// Screenshot file paths for the open game; the strip shows a window of these starting at
        /// _strisciaDa.
        /// </summary>
        private static string[] _scattiPaths = new string[0];
        /// <summary>
        /// Index of the first screenshot shown in the strip; the arrow buttons move it and
        /// DrawStriscia clamps it into range.
        /// </summary>
        private static int _strisciaDa;
        /// <summary>
        /// Maximum number of thumbnails shown at once in the strip.
        /// </summary>
        private const int ScattiInFila = 4;
        /// <summary>
        /// True while a catalog load is running; further LoadCatalog calls return at once until the
        /// UI-thread callback clears it.
        /// </summary>
        private static bool _catalogLoading;
        /// <summary>
        /// UTC time the last load finished; MinValue means never, which makes the first load show
        /// the "updating" text and lets the first activation reload.
        /// </summary>
        private static DateTime _catalogLastCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Single timer shared by the process; created only on the first call to
        /// WireCatalogLivePolling.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer _catalogTimer;
        /// <summary>
        /// Remote launcher version seen by the previous ApplyCatalog, used to offer the update
        /// popup only once per new version.
        /// </summary>
        private static string _lastRemoteLauncher;
        /// <summary>
        /// Last applied catalog document, possibly null; its Hub value picks the API address for
        /// the next load and it is handed to UpdateUiActions through a getter.
        /// </summary>
        private static CatalogDocument _doc;

        /// <summary>
        /// Returns the window to show: the real UI when XAML loads and every check passes,
        /// otherwise a plain message window. Chrome and images are applied before the checks, but
        /// all feature wiring and the first catalog load happen only after them, so a failed check
        /// leaves no active handlers beyond close, minimise, resize and drag.
        /// </summary>
        public static Window Create(string[] args)
        {
            _uiCache = ParseArg(args, "--ui-cache");
            // Exceptions from reading a XAML file on disk are not caught here and reach the
            // caller; only a missing file leads to the fallback.
            Window win = LoadWindow(_uiCache);
            if (win == null)
            {
                return CreateFallback("Manca interfaccia.xaml (embedded o --ui-cache).");
            }
            // Set before the checks so the timer and other handlers find the window once wiring
            // completes.
            _win = win;
            WireChrome(win);
            ApplyChromeImages(win);
            try
            {
                string pkg = AppDomain.CurrentDomain.BaseDirectory;
                // The three package calls run in order and any exception from them ends startup;
                // the message is shown in a dialog and then also as the fallback window's text.
                GarsaZo.Core.Security.SecureTransport.EnsureTls();
                GarsaZo.Core.Security.AntiTamperProbe.RequireValid(pkg);
                GarsaZo.Core.Security.AuthenticodeProbe.RequirePackageBinaries(pkg);
            }
            catch (Exception guardEx)
            {
                AppDialog.Show(guardEx.Message, "Project ItaPatch",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return CreateFallback(guardEx.Message);
            }
            WireNav(win);
            WireGalleria(win);
            GarsaZo.Core.IO.LauncherPaths.EnsureDirs();
            AccountUiActions.Wire(win);
            // Both delegates read the static fields when invoked, not now, so the update module
            // always sees the current catalog and can trigger a fresh network load.
            UpdateUiActions.Wire(win, delegate { return _doc; }, delegate { LoadCatalog(win, true); });
            RichiesteUiActions.Wire(win);
            LabUiActions.Wire(win, delegate { return _games; });
            // Supplies the ids of the currently visible games, in order, keeping a null slot for
            // any null entry so positions match _games.
            CommunityUiActions.Wire(win, delegate
            {
                if (_games == null)
                {
                    return new string[0];
                }
                string[] ids = new string[_games.Length];
                for (int i = 0; i < _games.Length; i++)
                {
                    ids[i] = _games[i] != null ? _games[i].Id : null;
                }
                return ids;
            });
            // Home links: an href of "lab" (any case) opens the lab section; every other value
            // opens the community section. Checking the radio goes through MapNav's handler; the
            // direct ShowSection call covers a layout without that radio.
            HomeUiActions.Wire(win, delegate(string href)
            {
                if (string.Equals(href, "lab", StringComparison.OrdinalIgnoreCase))
                {
                    RadioButton rb = Find<RadioButton>(win, "VoceLaboratorio");
                    if (rb != null)
                    {
                        rb.IsChecked = true;
                    }
                    else
                    {
                        ShowSection(win, "SezLaboratorio");
                    }
                    return;
                }
                RadioButton cb = Find<RadioButton>(win, "VoceCommunity");
                if (cb != null)
                {
                    cb.IsChecked = true;
                }
                else
                {
                    ShowSection(win, "SezCommunity");
                }
            });
            RoadmapUiActions.Wire(win);
            BetaUiActions.Wire(win);
            EventUiActions.Wire(win);
            GuardianUiActions.Wire(win);
            ClassificaUiActions.Wire(win);
            SegnalaUiActions.Wire(win, delegate { return _sel; });
            AdminUiActions.Wire(win);
            UtentiUiActions.Wire(win);
            // Polling is wired before the first load so the initial result also sets
            // _catalogLastCheckUtc, which the activation handler checks.
            WireCatalogLivePolling(win);
            // Starts a background load; the catalog lists stay empty until ApplyCatalog runs on
            // the UI thread.
            LoadCatalog(win, true);
            ShowSection(win, "SezHome");
            HomeUiActions.OnShow(win);
            return win;
        }

        /// <summary>Catalogo live: refresh all'attivazione finestra e ogni 45s senza riavvio.</summary>
        private static void WireCatalogLivePolling(Window win)
        {
            // A null window is ignored so no handlers or timer are created.
            if (win == null)
            {
                return;
            }
            // Each activation reloads unless the last load finished under 20 seconds ago; with a
            // load at 10:00:00 and focus returning at 10:00:15 nothing happens, at 10:00:25 a load
            // starts.
            win.Activated += delegate
            {
                if ((DateTime.UtcNow - _catalogLastCheckUtc).TotalSeconds < 20d)
                {
                    return;
                }
                LoadCatalog(win, true);
            };
            // The timer is created once per process; a second call still adds an Activated handler
            // to its window but reuses the existing timer.
            if (_catalogTimer != null)
            {
                return;
            }
            _catalogTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(45d)
            };
            // Ticks reload through _win rather than the captured window, so they follow whatever
            // window Create last stored.
            _catalogTimer.Tick += delegate
            {
                if (_win == null)
                {
                    return;
                }
                LoadCatalog(_win, true);
            };
            _catalogTimer.Start();
        }

        /// <summary>
        /// Fills the chrome images from UiImages; any image that fails to load leaves its element
        /// as the XAML defined it.
        /// </summary>
        private static void ApplyChromeImages(Window win)
        {
            // Decoded at 512 pixels and shared by the big logo, mini logo and account preview.
            BitmapImage logo = UiImages.LoadLogo(512);
            if (logo != null)
            {
                Image mainLogo = Find<Image>(win, "Logo");
                if (mainLogo != null)
                {
                    mainLogo.Source = logo;
                    mainLogo.Visibility = Visibility.Visible;
                }
                Image miniLogo = Find<Image>(win, "LogoMini");
                if (miniLogo != null)
                {
                    miniLogo.Source = logo;
                }
                FrameworkElement boxMini = Find<FrameworkElement>(win, "BoxLogoMini");
                if (boxMini != null)
                {
                    boxMini.Visibility = Visibility.Visible;
                }
                FrameworkElement textEmblem = Find<FrameworkElement>(win, "EmblemaTesto");
                if (textEmblem != null)
                {
                    textEmblem.Visibility = Visibility.Collapsed;
                }
                Image accAvatar = Find<Image>(win, "AccountAvatarAnteprima");
                if (accAvatar != null)
                {
                    accAvatar.Source = logo;
                }
            }
            // Backgrounds are decoded at widths matching their use: full window at 1920, sidebar
            // at 480.
            BitmapImage defBg = UiImages.LoadSfondo("default.jpg", 1920);
            Image defImg = Find<Image>(win, "SfondoDefaultImg");
            if (defImg != null && defBg != null)
            {
                defImg.Source = defBg;
            }
            BitmapImage accBg = UiImages.LoadSfondo("account.jpg", 1920);
            Image accImg = Find<Image>(win, "SfondoAccount");
            if (accImg != null && accBg != null)
            {
                accImg.Source = accBg;
            }
            BitmapImage sidebarBg = UiImages.LoadSfondo("sidebar.jpg", 480);
            Image sideImg = Find<Image>(win, "SfondoSidebar");
            if (sideImg != null && sidebarBg != null)
            {
                sideImg.Source = sidebarBg;
            }
            // Starts in the no-game state: default background visible, game veil hidden.
            SetGameBackground(win, null);
        }

        /// <summary>Sfondo gioco solo in Traduzione/Glossario/Segnala.</summary>
        private static void SetGameBackground(Window win, BitmapImage gameBg)
        {
            // A null bitmap clears the game image and swaps back to the default background; a
            // non-null one hides the default and shows the veil over the game art. Both states
            // flip together from this single flag.
            Image gameImg = Find<Image>(win, "SfondoImg");
            if (gameImg != null)
            {
                gameImg.Source = gameBg;
            }
            bool hasGame = gameBg != null;
            FrameworkElement defImg = Find<FrameworkElement>(win, "SfondoDefaultImg");
            if (defImg != null)
            {
                defImg.Visibility = hasGame ? Visibility.Collapsed : Visibility.Visible;
            }
            FrameworkElement velo = Find<FrameworkElement>(win, "VeloSfondoGioco");
            if (velo != null)
            {
                velo.Visibility = hasGame ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Tries the embedded interfaccia.xaml first, then a file found by FindXaml; returns null
        /// only when neither exists.
        /// </summary>
        private static Window LoadWindow(string uiCache)
        {
            try
            {
                using (Stream manifest = typeof(UiShell).Assembly.GetManifestResourceStream(
                    "GarsaZo.App.interfaccia.xaml"))
                {
                    if (manifest != null)
                    {
                        // The cast throws if the XAML root is not a Window; on this embedded path
                        // that, like any parse error, is swallowed and the file path is tried
                        // next.
                        return (Window)XamlReader.Load(manifest);
                    }
                }
            }
            catch
            {
            }
            // Reached when the resource is absent or failed to load.
            string xamlPath = FindXaml(uiCache);
            if (xamlPath == null)
            {
                return null;
            }
            using (FileStream fs = File.OpenRead(xamlPath))
            {
                return (Window)XamlReader.Load(fs);
            }
        }

        /// <summary>
        /// Minimal window built in code so an error can be shown even without any XAML.
        /// </summary>
        private static Window CreateFallback(string msg)
        {
            return new Window
            {
                Title = "Project ItaPatch",
                Width = 720,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Brush("#1A1814"),
                Content = new TextBlock
                {
                    Text = msg,
                    Margin = new Thickness(32),
                    Foreground = Brush("#E6C27A"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14
                }
            };
        }

        /// <summary>
        /// Wires the custom title bar: close, minimise, corner resize grip and dragging the window
        /// by any free area.
        /// </summary>
        private static void WireChrome(Window win)
        {
            Button close = Find<Button>(win, "BtnClose");
            if (close != null)
            {
                close.Click += delegate { win.Close(); };
            }
            Button min = Find<Button>(win, "BtnMin");
            if (min != null)
            {
                min.Click += delegate { win.WindowState = WindowState.Minimized; };
            }
            Thumb grip = Find<Thumb>(win, "GripResize");
            if (grip != null)
            {
                // Resize adds the drag delta to the current size but never goes below
                // MinWidth/MinHeight; with MinWidth 800 and Width 900, a delta of -150 gives 800.
                grip.DragDelta += delegate(object s, DragDeltaEventArgs e)
                {
                    double w = System.Math.Max(win.MinWidth, win.Width + e.HorizontalChange);
                    double h = System.Math.Max(win.MinHeight, win.Height + e.VerticalChange);
                    win.Width = w;
                    win.Height = h;
                };
            }
            // Any left press on the window starts a drag unless it came from inside the resize
            // grip, so the two gestures do not fight. Child elements that mark the press handled,
            // such as the screenshot thumbnails, never reach this handler.
            win.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                if (e.ButtonState != MouseButtonState.Pressed)
                {
                    return;
                }
                if (IsUnderNamed(e.OriginalSource as DependencyObject, "GripResize"))
                {
                    return;
                }
                try
                {
                    // DragMove throws when the button is no longer down by the time it runs; the
                    // catch makes that a no-op.
                    win.DragMove();
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element and reports whether it or any ancestor
        /// has the given name, compared case-sensitively.
        /// </summary>
        private static bool IsUnderNamed(DependencyObject src, string name)
        {
            DependencyObject o = src;
            while (o != null)
            {
                FrameworkElement fe = o as FrameworkElement;
                if (fe != null && string.Equals(fe.Name, name, StringComparison.Ordinal))
                {
                    return true;
                }
                o = VisualTreeHelper.GetParent(o);
            }
            return false;
        }

        /// <summary>
        /// Binds each sidebar radio to its section plus an optional refresh hook; the three home
        /// buttons and the search box also drive the list section.
        /// </summary>
        private static void WireNav(Window win)
        {
            MapNav(win, "VoceHome", "SezHome", delegate { HomeUiActions.OnShow(win); });
            MapNav(win, "VoceLista", "SezLista");
            MapNav(win, "VoceInfo", "SezInfo");
            MapNav(win, "VoceAccount", "SezAccount", delegate { AccountUiActions.OnShow(win); });
            MapNav(win, "VoceRichieste", "SezRichieste", delegate { RichiesteUiActions.OnShow(win); });
            MapNav(win, "VoceClassifica", "SezClassifica", delegate { ClassificaUiActions.OnShow(win); });
            MapNav(win, "VoceCommunity", "SezCommunity", delegate { CommunityUiActions.OnShow(win); });
            MapNav(win, "VoceRoadmap", "SezRoadmap", delegate { RoadmapUiActions.OnShow(win); });
            // The lab receives the game array as it is when the section is shown, so it reflects
            // the last applied catalog.
            MapNav(win, "VoceLaboratorio", "SezLaboratorio", delegate { LabUiActions.OnShow(win, _games); });
            MapNav(win, "VoceTraduzione", "SezTraduzione");
            // The glossary reloads only when a game is selected; the report section syncs even
            // with a null selection.
            MapNav(win, "VoceGlossario", "SezGlossario",
                delegate { if (_sel != null) GlossarioUiActions.LoadForGame(win, _sel); });
            MapNav(win, "VoceSegnala", "SezSegnala",
                delegate { SegnalaUiActions.Sync(win, _sel); });
            MapNav(win, "VoceAdmin", "SezAdmin", delegate { AdminUiActions.OnShow(win); });
            MapNav(win, "VoceUtenti", "SezUtenti", delegate { UtentiUiActions.OnShow(win); });
            Button book = Find<Button>(win, "BtnHomeCatalogo");
            if (book != null)
            {
                // Checking the radio raises its Checked handler from MapNav, which shows the
                // section; ShowSection is called directly only if the radio is missing.
                book.Click += delegate
                {
                    RadioButton rb = Find<RadioButton>(win, "VoceLista");
                    if (rb != null)
                    {
                        rb.IsChecked = true;
                    }
                    else
                    {
                        ShowSection(win, "SezLista");
                    }
                };
            }
            Button hi = Find<Button>(win, "BtnHomeInfo");
            if (hi != null)
            {
                hi.Click += delegate
                {
                    RadioButton rb = Find<RadioButton>(win, "VoceInfo");
                    if (rb != null)
                    {
                        rb.IsChecked = true;
                    }
                    else
                    {
                        ShowSection(win, "SezInfo");
                    }
                };
            }
            Button homeAll = Find<Button>(win, "BtnHomeVediTutti");
            if (homeAll != null)
            {
                homeAll.Click += delegate
                {
                    RadioButton rb = Find<RadioButton>(win, "VoceLista");
                    if (rb != null)
                    {
                        rb.IsChecked = true;
                    }
                    else
                    {
                        ShowSection(win, "SezLista");
                    }
                };
            }
            TextBox cerca = Find<TextBox>(win, "CercaGiochi");
            if (cerca != null)
            {
                // The placeholder hint shows only while the box is empty, and every keystroke
                // redraws the list with the new filter.
                cerca.TextChanged += delegate
                {
                    TextBlock sug = Find<TextBlock>(win, "CercaGiochiSuggerimento");
                    if (sug != null)
                    {
                        sug.Visibility = string.IsNullOrEmpty(cerca.Text) ? Visibility.Visible : Visibility.Collapsed;
                    }
                    DrawCatalogCards(win, cerca.Text);
                };
            }
            Button refresh = Find<Button>(win, "BtnRicarica");
            if (refresh != null)
            {
                // Manual refresh always asks for a network attempt; LoadCatalog still drops it
                // while another load is running.
                refresh.Click += delegate { LoadCatalog(win, true); };
            }
        }

        /// <summary>
        /// Subscribes to the radio's Checked event so the section switch and its onShow hook run
        /// whenever that radio becomes checked; a missing radio is silently skipped.
        /// </summary>
        private static void MapNav(Window win, string radioName, string section, Action onShow = null)
        {
            RadioButton rb = Find<RadioButton>(win, radioName);
            if (rb == null)
            {
                return;
            }
            rb.Checked += delegate
            {
                // The section is made visible before onShow runs, so the hook fills an element
                // that is already shown.
                ShowSection(win, section);
                if (onShow != null)
                {
                    onShow();
                }
            };
        }

        /// <summary>
        /// Shows exactly one named section and collapses the rest, then adjusts the side panels.
        /// Names outside the list collapse every section.
        /// </summary>
        private static void ShowSection(Window win, string nome)
        {
            string[] secs = { "SezHome", "SezLista", "SezClassifica", "SezCommunity", "SezRoadmap", "SezAccount", "SezAdmin", "SezUtenti", "SezTraduzione", "SezGlossario", "SezSegnala", "SezInfo", "SezRichieste", "SezLaboratorio" };
            foreach (string n in secs)
            {
                FrameworkElement f = Find<FrameworkElement>(win, n);
                if (f != null)
                {
                    f.Visibility = n == nome ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            // The right panel and its 320-pixel column exist only for the translation section;
            // elsewhere the column shrinks to zero width.
            FrameworkElement right = Find<FrameworkElement>(win, "PannelloDestro");
            bool tradu = nome == "SezTraduzione";
            if (right != null)
            {
                right.Visibility = tradu ? Visibility.Visible : Visibility.Collapsed;
            }
            ColumnDefinition col = Find<ColumnDefinition>(win, "ColDestra");
            if (col != null)
            {
                col.Width = tradu ? new GridLength(320) : new GridLength(0);
            }
            // The game panel belongs to translation, glossary and report. Leaving those clears the
            // game art and gallery; entering one re-applies the selected game's visuals, if any.
            bool showPanel = nome == "SezTraduzione" || nome == "SezGlossario" || nome == "SezSegnala";
            FrameworkElement panel = Find<FrameworkElement>(win, "PannelloSezioni");
            if (panel != null)
            {
                panel.Visibility = showPanel ? Visibility.Visible : Visibility.Collapsed;
            }
            if (!showPanel)
            {
                SetGameBackground(win, null);
                ClearGalleria(win);
            }
            else if (_sel != null)
            {
                ApplyGameVisuals(win, _sel);
            }
        }

        /// <summary>
        /// Starts one catalog load on a worker task and applies the result on the UI thread. Calls
        /// made while a load is running are dropped, not queued, so a reload requested during a
        /// slow fetch is lost.
        /// </summary>
        private static void LoadCatalog(Window win, bool tryNetwork)
        {
            if (win == null)
            {
                return;
            }
            if (_catalogLoading)
            {
                return;
            }
            _catalogLoading = true;
            string sealedCat = null;
            // The sealed catalog path exists only when --ui-cache was given; otherwise it stays
            // null.
            if (!string.IsNullOrEmpty(_uiCache))
            {
                sealedCat = Path.Combine(_uiCache, "catalogo.json");
            }
            const string defaultApi = "https://hub.example/api/v1/catalog";
            // A built-in API address is used until a loaded catalog supplies a hub, after which
            // the address is derived from that hub.
            string catalogApi = defaultApi;
            if (_doc != null && !string.IsNullOrWhiteSpace(_doc.Hub))
            {
                catalogApi = CatalogLiveService.CatalogApiFromHub(_doc.Hub);
            }
            TextBlock ct = Find<TextBlock>(win, "CatalogoTesto");
            // The "updating" text appears only on the first load or when the last one finished
            // over 90 seconds ago, so 45-second timer reloads refresh silently.
            bool checking = tryNetwork && (_catalogLastCheckUtc == DateTime.MinValue
                || (DateTime.UtcNow - _catalogLastCheckUtc).TotalSeconds > 90d);
            if (ct != null && checking)
            {
                ct.Text = "Aggiorno catalogo...";
            }
            // The paths and URL were computed above on the UI thread; the task touches no UI
            // elements itself.
            System.Threading.Tasks.Task.Run(delegate
            {
                CatalogDocument doc = null;
                try
                {
                    doc = CatalogLiveService.LoadBest(sealedCat, catalogApi, tryNetwork);
                    // The fallback copy comes from the embedded resource, then the sealed file,
                    // then catalogo.json beside the executable; the first non-null one is passed
                    // with the loaded document to the enricher.
                    CatalogDocument bundled = LoadEmbeddedCatalog() ?? CatalogDocumentLoader.LoadFile(sealedCat)
                        ?? CatalogDocumentLoader.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogo.json"));
                    CatalogSignatureEnricher.EnrichMissing(doc, bundled);
                }
                finally
                {
                    // Runs in finally so the loading flag is cleared and ApplyCatalog runs even
                    // when loading throws; doc is then null and the UI shows the unreachable
                    // state.
                    win.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        _catalogLoading = false;
                        _catalogLastCheckUtc = DateTime.UtcNow;
                        ApplyCatalog(win, doc, tryNetwork);
                    }));
                }
            });
        }

        /// <summary>
        /// Parses the catalogo.json resource as UTF-8 text; a missing resource or any read or parse
        /// error yields null.
        /// </summary>
        private static CatalogDocument LoadEmbeddedCatalog()
        {
            try
            {
                using (Stream s = typeof(UiShell).Assembly.GetManifestResourceStream("GarsaZo.App.catalogo.json"))
                {
                    if (s == null)
                    {
                        return null;
                    }
                    using (StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8))
                    {
                        return CatalogDocumentLoader.Parse(sr.ReadToEnd());
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies a loaded catalog, which may be null, to every catalog-dependent part of the UI.
        /// It filters games by the session's admin flag, sets the status dot and text, compares
        /// launcher versions, then redraws the home and list cards and refreshes the account,
        /// requests and admin views.
        /// </summary>
        private static void ApplyCatalog(Window win, CatalogDocument doc, bool fromNetworkAttempt)
        {
            _doc = doc;
            CatalogGame[] all = doc != null && doc.Giochi != null ? doc.Giochi : new CatalogGame[0];
            // The admin flag is reread from the session file on every apply, which is how login
            // and logout change the visible games.
            bool admin = GarsaZo.Core.IO.ConfigSessionStore.ReadSession(GarsaZo.Core.IO.LauncherPaths.ConfigFile).Admin;
            _games = CatalogVisibility.FilterForUser(all, admin);
            if (doc != null && !string.IsNullOrEmpty(doc.Hub))
            {
                AccountUiActions.SetHub(doc.Hub);
            }
            Shape dot = Find<Shape>(win, "CatalogoDot");
            TextBlock ct = Find<TextBlock>(win, "CatalogoTesto");
            // A catalog whose filtered game list is empty is shown as unreachable, the same as a
            // failed load.
            if (_games.Length > 0)
            {
                if (dot != null) { try { dot.Fill = Brush("#57B96B"); } catch { } }
                if (ct != null)
                {
                    // The wording reflects only whether a network attempt was requested, not
                    // whether the network actually answered.
                    ct.Text = fromNetworkAttempt
                        ? "Catalogo aggiornato (" + _games.Length + " giochi)"
                        : "Catalogo locale (" + _games.Length + " giochi)";
                }
            }
            else
            {
                if (dot != null) { try { dot.Fill = Brush("#C8452F"); } catch { } }
                if (ct != null)
                {
                    ct.Text = "Catalogo non raggiungibile";
                }
            }
            string localLauncher = CatalogLiveService.LocalLauncherVersion(AppDomain.CurrentDomain.BaseDirectory);
            TextBlock bv = Find<TextBlock>(win, "BarraVersione");
            if (bv != null)
            {
                bv.Text = localLauncher;
            }
            string remoteLauncher = doc != null ? doc.LauncherVersione : null;
            // The outdated flag swaps the update box and the up-to-date chip, so exactly one of
            // the two is visible when both exist.
            bool launcherOutdated = CatalogLiveService.LauncherUpdateAvailable(localLauncher, remoteLauncher);
            TextBlock iv = Find<TextBlock>(win, "InfoLauncher");
            if (iv != null)
            {
                iv.Text = launcherOutdated
                    ? "Launcher " + localLauncher + "  ·  disponibile " + remoteLauncher
                    : "Launcher " + localLauncher;
            }
            FrameworkElement upd = Find<FrameworkElement>(win, "BoxAggiornaBarra");
            FrameworkElement upOk = Find<FrameworkElement>(win, "ChipLauncherOk");
            if (upd != null)
            {
                upd.Visibility = launcherOutdated ? Visibility.Visible : Visibility.Collapsed;
            }
            if (upOk != null)
            {
                upOk.Visibility = launcherOutdated ? Visibility.Collapsed : Visibility.Visible;
            }
            Button btnUp = Find<Button>(win, "BtnAggiornaBarra");
            if (btnUp != null)
            {
                btnUp.Visibility = Visibility.Visible;
            }
            // Hub address with trailing slashes removed, falling back to a built-in address when
            // the catalog gives none.
            string hub = doc != null && !string.IsNullOrWhiteSpace(doc.Hub)
                ? doc.Hub.Trim().TrimEnd('/') : "https://hub.example";
            bool versionChanged = !string.Equals(
                _lastRemoteLauncher ?? "", remoteLauncher ?? "", StringComparison.OrdinalIgnoreCase);
            // The popup is suggested only when the launcher is outdated and the remote version is
            // new to this process. Local 1.9 with remote 2.0: the first apply suggests it, later
            // polls still returning 2.0 do not, and a later remote 2.1 suggests it again.
            bool suggestPopup = launcherOutdated && (string.IsNullOrEmpty(_lastRemoteLauncher) || versionChanged);
            UpdateUiActions.SyncInviteUi(win, localLauncher, remoteLauncher, launcherOutdated, hub, suggestPopup);
            // Stored after the sync call so the comparison above always uses the previous apply's
            // value.
            _lastRemoteLauncher = remoteLauncher;
            DrawHomeGames(win);
            TextBox cerca = Find<TextBox>(win, "CercaGiochi");
            // Keeps the user's current search text so a background refresh does not reset the
            // filter.
            DrawCatalogCards(win, cerca != null ? cerca.Text : null);
            AccountUiActions.Sync(win);
            RichiesteUiActions.RefreshHome(win);
            AdminUiActions.RefreshBadge(win);
        }

        /// <summary>Dopo login/logout: ricarica lista solo giochi con accesso.</summary>
        public static void ReloadCatalogVisibility(Window win)
        {
            // Goes through the same in-progress guard as every other load, so it does nothing
            // while a load is already running.
            if (win == null)
            {
                return;
            }
            LoadCatalog(win, true);
        }

        /// <summary>
        /// Reads a version value from a small JSON-like file by plain text search rather than
        /// parsing; returns an em dash when the file, key or quotes are missing or reading fails.
        /// </summary>
        private static string ReadVersioneLocale(string path)
        {
            if (!File.Exists(path))
            {
                return "—";
            }
            try
            {
                string text = File.ReadAllText(path);
                int i = text.IndexOf("\"versione\"", StringComparison.OrdinalIgnoreCase);
                if (i < 0)
                {
                    return "—";
                }
                // Skips the 10 characters of the quoted key. For text {"versione": "1.2"}, i is 1,
                // the search starts just after the key's closing quote, q1 is the value's opening
                // quote, q2 its closing quote, and the result is 1.2.
                int q1 = text.IndexOf('"', i + 10);
                int q2 = text.IndexOf('"', q1 + 1);
                if (q1 < 0 || q2 < 0)
                {
                    return "—";
                }
                return text.Substring(q1 + 1, q2 - q1 - 1);
            }
            catch
            {
                return "—";
            }
        }

        /// <summary>
        /// Home shows at most the first four visible games in catalog order; the empty notice
        /// appears only when there are none.
        /// </summary>
        private static void DrawHomeGames(Window win)
        {
            Panel panel = Find<Panel>(win, "ListaHomeGiochi");
            if (panel == null)
            {
                return;
            }
            panel.Children.Clear();
            FrameworkElement vuoto = Find<FrameworkElement>(win, "HomeGiochiVuoto");
            int max = _games.Length < 4 ? _games.Length : 4;
            if (vuoto != null)
            {
                vuoto.Visibility = max == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            for (int i = 0; i < max; i++)
            {
                panel.Children.Add(CreateHomeCard(_games[i], win));
            }
        }

        /// <summary>
        /// Rebuilds the full list from _games using CatalogFilter, with a null query treated as
        /// empty, and updates the count and status texts.
        /// </summary>
        private static void DrawCatalogCards(Window win, string query)
        {
            Panel panel = Find<Panel>(win, "ListaCarte");
            if (panel == null)
            {
                return;
            }
            panel.Children.Clear();
            System.Collections.Generic.List<CatalogGame> filtered = new System.Collections.Generic.List<CatalogGame>();
            foreach (CatalogGame g in _games)
            {
                if (CatalogFilter.Matches(g.Nome, g.Edizione, g.Id, query ?? ""))
                {
                    filtered.Add(g);
                }
            }
            TextBlock cnt = Find<TextBlock>(win, "ListaGiochiCount");
            if (cnt != null)
            {
                cnt.Text = "" + filtered.Count;
            }
            TextBlock esito = Find<TextBlock>(win, "ListaGiochiEsito");
            TextBlock vuoto = Find<TextBlock>(win, "ListaVuota");
            // Empty results get different wording depending on whether a search is active: an
            // empty catalog versus no match.
            if (filtered.Count == 0)
            {
                if (vuoto != null)
                {
                    vuoto.Text = string.IsNullOrWhiteSpace(query)
                        ? "Nel catalogo non c'è ancora nessun gioco."
                        : "Nessun gioco corrisponde alla ricerca.";
                    vuoto.Visibility = Visibility.Visible;
                }
                if (esito != null)
                {
                    esito.Text = string.IsNullOrWhiteSpace(query) ? "" : "Prova un altro nome.";
                }
            }
            else
            {
                if (vuoto != null)
                {
                    vuoto.Visibility = Visibility.Collapsed;
                }
                if (esito != null)
                {
                    // Without a query the text invites opening a card; with one it only counts
                    // results, using the singular for exactly 1.
                    esito.Text = string.IsNullOrWhiteSpace(query)
                        ? (filtered.Count == 1
                            ? "1 titolo: apri la scheda per installare o aggiornare."
                            : filtered.Count + " titoli: apri la scheda per installare o aggiornare.")
                        : (filtered.Count == 1 ? "1 risultato." : filtered.Count + " risultati.");
                }
            }
            foreach (CatalogGame g in filtered)
            {
                panel.Children.Add(CreateListCard(g, win));
            }
        }

        /// <summary>
        /// Home card: fixed-height tile with the game art at 640 pixels, if it loads, and a name
        /// strip; the game rides in Tag and a left click opens it.
        /// </summary>
        private static Border CreateHomeCard(CatalogGame g, Window win)
        {
            Border b = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                BorderBrush = Brush("#33E6C27A"),
                Margin = new Thickness(0, 0, 10, 0),
                Height = 148,
                Cursor = Cursors.Hand,
                ClipToBounds = true,
                Background = Brush("#99141218"),
                Tag = g
            };
            Grid grid = new Grid();
            BitmapImage bg = UiImages.LoadSfondo(g.Sfondo, 640);
            if (bg != null)
            {
                grid.Children.Add(new Image { Source = bg, Stretch = Stretch.UniformToFill, Opacity = 0.88 });
            }
            Border foot = new Border
            {
                Background = Brush("#B0141218"),
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(10, 8, 10, 10)
            };
            TextBlock tt = new TextBlock
            {
                Text = g.Nome ?? g.Id,
                Foreground = Brush("#EFE9DD"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            foot.Child = tt;
            grid.Children.Add(foot);
            b.Child = grid;
            b.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                // Marked handled so ancestors do not also act on the release.
                e.Handled = true;
                OpenGame(win, g);
            };
            return b;
        }

        /// <summary>
        /// List card built by UiGameCoverCard; an empty edition is passed as null, and the title
        /// falls back to the id, then to an empty string.
        /// </summary>
        private static Border CreateListCard(CatalogGame g, Window win)
        {
            string title = g.Nome ?? g.Id ?? "";
            string ed = string.IsNullOrEmpty(g.Edizione) ? null : g.Edizione;
            Border card = UiGameCoverCard.Create(
                title,
                ed,
                g.Sfondo,
                "Apri la scheda di " + title,
                delegate { OpenGame(win, g); });
            card.Tag = g;
            return card;
        }

        /// <summary>
        /// Makes g the selected game and switches to its translation view. _sel is set first
        /// because the section switch and every later module call read it.
        /// </summary>
        private static void OpenGame(Window win, CatalogGame g)
        {
            _sel = g;
            TextBlock t = Find<TextBlock>(win, "TitoloGioco");
            if (t != null)
            {
                t.Text = (g.Nome ?? g.Id ?? "").ToUpperInvariant();
            }
            TextBlock sub = Find<TextBlock>(win, "SottoTitolo");
            if (sub != null)
            {
                string ed = g.Edizione ?? "";
                // With an edition the whole subtitle is upper-cased, edition included; without one
                // only the fixed text shows.
                sub.Text = string.IsNullOrEmpty(ed)
                    ? "TRADUZIONE ITALIANA"
                    : ("TRADUZIONE ITALIANA · " + ed).ToUpperInvariant();
            }
            ApplyGameVisuals(win, g);
            FrameworkElement panel = Find<FrameworkElement>(win, "PannelloSezioni");
            if (panel != null)
            {
                panel.Visibility = Visibility.Visible;
            }
            // Checking the radio triggers ShowSection through MapNav, which applies the game
            // visuals again with the new _sel.
            RadioButton rb = Find<RadioButton>(win, "VoceTraduzione");
            if (rb != null)
            {
                rb.IsChecked = true;
            }
            else
            {
                ShowSection(win, "SezTraduzione");
            }
            // Button wiring happens on the first open only; the calls after it refresh the
            // language list, details, glossary and report form for this game each time.
            WireGameActions(win);
            SchedaUiActions.WireLingue(win, g);
            SchedaUiActions.Refresh(win, g);
            GlossarioUiActions.LoadForGame(win, g);
            SegnalaUiActions.Sync(win, g);
        }

        /// <summary>
        /// A null game clears the art and gallery; otherwise the background is decoded at 1236
        /// pixels and the screenshot strip rebuilt.
        /// </summary>
        private static void ApplyGameVisuals(Window win, CatalogGame g)
        {
            if (g == null)
            {
                SetGameBackground(win, null);
                ClearGalleria(win);
                return;
            }
            BitmapImage bg = UiImages.LoadSfondo(g.Sfondo, 1236);
            SetGameBackground(win, bg);
            LoadGalleria(win, g);
        }

        /// <summary>
        /// The previous arrow never goes below 0; the next arrow only increments and relies on
        /// DrawStriscia to clamp it.
        /// </summary>
        private static void WireGalleria(Window win)
        {
            Button prev = Find<Button>(win, "BtnStrPrec");
            if (prev != null)
            {
                prev.Click += delegate
                {
                    _strisciaDa = _strisciaDa - 1 < 0 ? 0 : _strisciaDa - 1;
                    DrawStriscia(win);
                };
            }
            Button next = Find<Button>(win, "BtnStrSucc");
            if (next != null)
            {
                next.Click += delegate
                {
                    _strisciaDa = _strisciaDa + 1;
                    DrawStriscia(win);
                };
            }
        }

        /// <summary>
        /// Fetches the game's screenshot paths and restarts the strip at the first one; the centre
        /// area aligns to the top only when there are screenshots to leave room for.
        /// </summary>
        private static void LoadGalleria(Window win, CatalogGame g)
        {
            _scattiPaths = UiImages.ListScatti(g != null ? g.Scatti : null);
            _strisciaDa = 0;
            FrameworkElement centro = Find<FrameworkElement>(win, "Centro");
            if (centro != null)
            {
                centro.VerticalAlignment = _scattiPaths.Length > 0 ? VerticalAlignment.Top : VerticalAlignment.Center;
            }
            DrawStriscia(win);
        }

        /// <summary>
        /// Empties the gallery state and hides the strip so no thumbnails from a previous game
        /// remain.
        /// </summary>
        private static void ClearGalleria(Window win)
        {
            _scattiPaths = new string[0];
            _strisciaDa = 0;
            Panel list = Find<Panel>(win, "ListaScatti");
            if (list != null)
            {
                list.Children.Clear();
            }
            FrameworkElement box = Find<FrameworkElement>(win, "Striscia");
            if (box != null)
            {
                box.Visibility = Visibility.Collapsed;
            }
            FrameworkElement centro = Find<FrameworkElement>(win, "Centro");
            if (centro != null)
            {
                centro.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        /// <summary>
        /// Draws up to ScattiInFila thumbnails starting at _strisciaDa after clamping it into
        /// range. With 6 screenshots: 4 shown, highest start 2, so a start of 3 becomes 2 and items
        /// 2 to 5 are drawn.
        /// </summary>
        private static void DrawStriscia(Window win)
        {
            Panel list = Find<Panel>(win, "ListaScatti");
            FrameworkElement box = Find<FrameworkElement>(win, "Striscia");
            if (list == null)
            {
                return;
            }
            list.Children.Clear();
            int n = _scattiPaths.Length;
            if (n == 0)
            {
                if (box != null)
                {
                    box.Visibility = Visibility.Collapsed;
                }
                return;
            }
            // Fewer screenshots than the strip holds leaves highest start 0, so the start is
            // forced back to the beginning.
            int mostra = n < ScattiInFila ? n : ScattiInFila;
            int maxStart = n - mostra;
            if (_strisciaDa > maxStart)
            {
                _strisciaDa = maxStart;
            }
            if (_strisciaDa < 0)
            {
                _strisciaDa = 0;
            }
            int visibili = 0;
            for (int k = 0; k < mostra; k++)
            {
                int idx = _strisciaDa + k;
                if (idx >= n)
                {
                    break;
                }
                // A thumbnail that fails to load is skipped without taking its place, so the strip
                // can show fewer than mostra items.
                BitmapImage thumb = UiImages.LoadFile(_scattiPaths[idx], 292);
                if (thumb == null)
                {
                    continue;
                }
                Border cor = new Border
                {
                    Height = 82,
                    Margin = new Thickness(6, 0, 6, 0),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1),
                    BorderBrush = Brush("#26E6C27A"),
                    Cursor = Cursors.Hand,
                    Tag = idx,
                    Background = new ImageBrush(thumb) { Stretch = Stretch.UniformToFill }
                };
                // Dark veil over each thumbnail that clears on hover, together with a brighter
                // border.
                Border velo = new Border { CornerRadius = new CornerRadius(5), Background = Brush("#660A090B") };
                cor.Child = velo;
                cor.MouseEnter += delegate
                {
                    cor.BorderBrush = Brush("#B3E6C27A");
                    velo.Background = Brushes.Transparent;
                };
                cor.MouseLeave += delegate
                {
                    cor.BorderBrush = Brush("#26E6C27A");
                    velo.Background = Brush("#660A090B");
                };
                // Marking the press handled stops it reaching the window's drag handler, so
                // clicking a thumbnail does not start a window drag.
                cor.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    e.Handled = true;
                };
                cor.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    e.Handled = true;
                    try
                    {
                        // Hands the file path to Process.Start to open it outside the launcher;
                        // any error is ignored.
                        Process.Start(_scattiPaths[idx]);
                    }
                    catch
                    {
                    }
                };
                list.Children.Add(cor);
                visibili++;
            }
            if (box != null)
            {
                box.Visibility = visibili > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            // Arrows appear only when more screenshots exist than fit; Hidden rather than
            // Collapsed keeps their layout space.
            bool overflow = n > mostra;
            Button prev = Find<Button>(win, "BtnStrPrec");
            Button next = Find<Button>(win, "BtnStrSucc");
            Visibility navVis = overflow ? Visibility.Visible : Visibility.Hidden;
            if (prev != null)
            {
                prev.Visibility = navVis;
                prev.IsEnabled = _strisciaDa > 0;
                prev.Opacity = prev.IsEnabled ? 1 : 0.25;
            }
            if (next != null)
            {
                next.Visibility = navVis;
                next.IsEnabled = _strisciaDa < maxStart;
                next.Opacity = next.IsEnabled ? 1 : 0.25;
            }
            TextBlock nota = Find<TextBlock>(win, "StrisciaNota");
            if (nota != null)
            {
                // Shows the visible range one-based. For 6 images starting at 2 with all four
                // loaded the text reads 6 images, 3-6.
                nota.Text = overflow
                    ? (n + " immagini · " + (_strisciaDa + 1) + "-" + (_strisciaDa + visibili) + " · clicca per aprire")
                    : (n + " immagini della traduzione · clicca per aprire");
            }
        }

        /// <summary>
        /// Handlers read _sel when clicked, so wiring once serves every game opened later; each
        /// does nothing when no game is selected.
        /// </summary>
        private static void WireGameActions(Window win)
        {
            if (_gameActionsWired)
            {
                return;
            }
            _gameActionsWired = true;
            Button on = Find<Button>(win, "BtnOn");
            if (on != null)
            {
                on.Click += delegate { if (_sel != null) GameUiActions.InstallAsync(win, _sel); };
            }
            Button play = Find<Button>(win, "BtnAvvia");
            if (play != null)
            {
                play.Click += delegate { if (_sel != null) GameUiActions.Launch(win, _sel); };
            }
            Button off = Find<Button>(win, "BtnOff");
            if (off != null)
            {
                off.Click += delegate { if (_sel != null) GameUiActions.UninstallAsync(win, _sel); };
            }
            Button pathBtn = Find<Button>(win, "BtnPath");
            if (pathBtn != null)
            {
                pathBtn.Click += delegate { if (_sel != null) GameUiActions.ChoosePath(win, _sel); };
            }
            Button fix = Find<Button>(win, "BtnAllineaGioco");
            if (fix != null)
            {
                fix.Click += delegate { if (_sel != null) SchedaUiActions.ConfirmAllinea(win, _sel); };
            }
            Button warn = Find<Button>(win, "BtnAvvertenze");
            if (warn != null)
            {
                warn.Click += delegate { if (_sel != null) SchedaUiActions.ShowAvvertenze(win, _sel); };
            }
            Button man = Find<Button>(win, "BtnManuale");
            if (man != null)
            {
                man.Click += delegate { if (_sel != null) SchedaUiActions.ShowManuale(win, _sel); };
            }
            GlossarioUiActions.Wire(win);
        }

        /// <summary>
        /// Looks up a named element in the window's name scope; a missing name or wrong type gives
        /// null, which every caller checks.
        /// </summary>
        private static T Find<T>(Window win, string name) where T : class
        {
            return win.FindName(name) as T;
        }

        /// <summary>
        /// Builds a solid brush from a hex string; eight-digit forms carry the alpha value first,
        /// which the translucent card colours use.
        /// </summary>
        private static Brush Brush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Returns the argument after the first case-insensitive match of name; a flag given last
        /// with no value yields null.
        /// </summary>
        private static string ParseArg(string[] args, string name)
        {
            if (args == null)
            {
                return null;
            }
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Candidate XAML locations in priority order: the --ui-cache folder, a risorse folder
        /// beside the executable, then one four levels up; the first that exists wins and lookup
        /// errors just skip a candidate.
        /// </summary>
        private static string FindXaml(string uiCache)
        {
            System.Collections.Generic.List<string> cand =
                new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(uiCache))
            {
                cand.Add(Path.Combine(uiCache, "interfaccia.xaml"));
            }
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            cand.Add(Path.Combine(baseDir, "risorse", "interfaccia.xaml"));
            cand.Add(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "risorse", "interfaccia.xaml")));
            foreach (string p in cand)
            {
                try
                {
                    if (File.Exists(p))
                    {
                        return p;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Same search pattern as FindXaml for catalogo.json: the cache folder, the executable
        /// folder, then catalog folders five and four levels above it.
        /// </summary>
        private static string FindCatalog(string uiCache)
        {
            System.Collections.Generic.List<string> cand =
                new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(uiCache))
            {
                cand.Add(Path.Combine(uiCache, "catalogo.json"));
            }
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            cand.Add(Path.Combine(baseDir, "catalogo.json"));
            cand.Add(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "catalog", "catalogo.json")));
            cand.Add(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "catalog", "catalogo.json")));
            foreach (string p in cand)
            {
                try
                {
                    if (File.Exists(p))
                    {
                        return p;
                    }
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
