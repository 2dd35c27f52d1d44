/*
 * Drives the VPN client's main window by keeping the account session, the server catalog and the
 * tunnel state, and exposing them as bindable properties and commands. Signing in or restoring a
 * session starts the ten-second monitor and fills Proxies from the API. ServerView sorts, groups
 * and filters Proxies for display. Connecting fetches the catalog again, asks the tunnel to
 * connect to the selected server, and records that server as connectedEndpoint. A generation
 * counter goes up on every connect, disconnect and dispose, so async work started before one of
 * those events discards its results when it finishes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using FenriVan.Core;

namespace FenriVan.Desktop;

/// <summary>
/// Must be used from the UI thread, because it mutates an ObservableCollection bound to a
/// collection view and runs a DispatcherTimer.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IClientTunnel tunnel;
    private readonly IDesktopApi api;
    /// <summary>
    /// Redirects are disabled and requests time out after 20 seconds. This client is shared with
    /// the default DesktopApi and every BackendClient, and is disposed in Dispose.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    private DesktopSession? session;
    private readonly ISessionStore? sessionStore;
    /// <summary>
    /// Non-null only while ConnectAsync runs. IsBusy is derived from it, and DisconnectAsync,
    /// Dispose and ConnectCommand cancel through it.
    /// </summary>
    private CancellationTokenSource? connecting;
    private readonly DispatcherTimer monitor = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// monitoring and refreshing block re-entry into their methods. updatingSelection lets
    /// ApplyCatalog change the selection while busy without starting a reconnect.
    /// </summary>
    private bool monitoring, updatingSelection, refreshing, disposed, installingEngine;
    /// <summary>
    /// Each async path copies this value before awaiting and drops its results if the value has
    /// changed by the time it resumes.
    /// </summary>
    private int generation;
    /// <summary>
    /// Completed in the finally of ConnectAsync so that DisconnectAsync can wait for a cancelled
    /// connect to finish cleaning up. It runs continuations asynchronously so waiting code does not
    /// run inline inside that finally.
    /// </summary>
    private TaskCompletionSource? connectionFinished;
    private string connectionStatus = "NON CONNECTÉ", accountStatus = "Non connecté";
    public bool IsSignedIn => session is not null;
    public bool IsSignedOut => !IsSignedIn;
    private void AccountChanged()
    {
        Changed(nameof(IsSignedIn)); 
        Changed(nameof(IsSignedOut));
    }
    public ICollectionView ServerView { get; }
    /// <summary>
    /// The connected server takes priority over the selection. The placeholder appears only when
    /// both are null.
    /// </summary>
    public string ActiveLabel
        => connectedEndpoint?.Label ?? SelectedProxy?.Label ?? "Choisissez un serveur";
    public bool IsConnected => connectedEndpoint is not null;
    public bool IsBusy => connecting is not null;
    public bool CanSelectServer => !IsBusy;
    /// <summary>
    /// Busy is checked first, so during a connect the button offers cancellation even if a previous
    /// endpoint is still set.
    /// </summary>
    public string ConnectLabel => IsBusy ? "Annuler la connexion" : IsConnected ? "Se déconnecter" : "Se connecter";
    public string ConnectionColor => IsConnected ? "#16834A" : IsBusy ? "#996500" : "#A32940";
    public string ConnectionTint => IsConnected ? "#EAF7EF" : IsBusy ? "#FFF7DF" : "#FCF0F2";
    /// <summary>
    /// Every property that depends on connecting or connectedEndpoint must be refreshed here,
    /// because none of them has its own backing field.
    /// </summary>
    private void ConnectionChanged()
    {
        foreach (var name in new[]
        {
            nameof(IsConnected),
            nameof(IsBusy),
            nameof(CanSelectServer),
            nameof(ConnectLabel),
            nameof(ConnectionColor),
            nameof(ConnectionTint),
            nameof(ActiveLabel)
        })
        {
            Changed(name);
        }
    }
    public string ConnectionStatus
    {
        get => connectionStatus;
        private set { connectionStatus = value; Changed(); }
    }
    public string AccountStatus
    {
        get => accountStatus;
        private set { accountStatus = value; Changed(); }
    }
    private string email = "";
    public string Email
    {
        get => email;
        set { email = value; Changed(); }
    }
    public ObservableCollection<ProxyEndpoint> Proxies { get; } = [];
    private ProxyEndpoint? selectedProxy;
    private ProxyEndpoint? connectedEndpoint;
    public ProxyEndpoint? SelectedProxy
    {
        get => selectedProxy;
        // While a connect is running, user selection changes are ignored. When the user picks a
        // server with a different Id while connected, a reconnect to that server starts.
        set
        {
            if (IsBusy && !updatingSelection)
                return;
            var previous = selectedProxy?.Id;
            selectedProxy = value;
            Changed();
            Changed(nameof(ActiveLabel));
            if (!updatingSelection && IsConnected && value is not null && previous != value.Id)
            {
                ConnectAsync();
            }
        }
    }
    public ICommand RefreshProxiesCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand SignupCommand { get; }
    public ICommand ElevateCommand { get; }
    public ICommand InstallEngineCommand { get; }
    public event PropertyChangedEventHandler? PropertyChanged;
    private string search = "";

    public string Search
    {
        get => search;
        // Refreshing the view reapplies the filter, and NoResults then reflects the new filtered
        // count.
        set
        {
            search = value;
            Changed();
            ServerView.Refresh();
            Changed(nameof(NoResults));
        }
    }

    public bool NoResults => ServerView.IsEmpty;

    private string notice = "";

    public string Notice
    {
        get => notice;
        private set { notice = value; Changed(); Changed(nameof(HasNotice)); }
    }
    public bool HasNotice => Notice.Length > 0;

    private string backendStatus = "Non vérifiée";

    public string BackendStatus
    {
        get => backendStatus;
        private set { backendStatus = value; Changed(); }
    }

    private string proxyStatus = "Non vérifiée";

    public string ProxyStatus
    {
        get => proxyStatus;
        private set { proxyStatus = value; Changed(); }
    }

    /// <summary>
    /// The page strings here must match the whitelist in Navigate and the parameters the view
    /// passes to NavigateCommand.
    /// </summary>
    public bool IsDashboard => page == "Connexion";
    public bool IsLocations => page == "Destinations";
    public bool IsAccount => page == "Mon compte";
    public bool IsSettings => page == "Paramètres";
    private string page = "Connexion";
    public string Page => page;
    public ICommand NavigateCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand HealthCommand { get; }
    public ICommand ProxyHealthCommand { get; }
    public ICommand DismissCommand { get; }
    public ICommand OpenAccountCommand { get; }
    public ICommand OpenProxyAdminCommand { get; }

    /// <summary>
    /// Uses the real tunnel and API, with a persisted session store.
    /// </summary>
    public MainViewModel() : this(null, null, new SessionStore()) { }

    public MainViewModel(IClientTunnel? clientTunnel, IDesktopApi? desktopApi, ISessionStore? store = null)
    {
        sessionStore = store;
        tunnel = clientTunnel ?? new ProxyTunnel();
        api = desktopApi ?? new DesktopApi(http);
        // The default view is shared by every binding to Proxies, so this sorting, grouping and
        // filtering applies everywhere the collection is shown.
        ServerView = CollectionViewSource.GetDefaultView(Proxies);
        ServerView.SortDescriptions.Add(new SortDescription(nameof(ProxyEndpoint.CountryName), ListSortDirection.Ascending));
        ServerView.SortDescriptions.Add(new SortDescription(nameof(ProxyEndpoint.LatencyMs), ListSortDirection.Ascending));
        ServerView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProxyEndpoint.CountryName)));
        // Matching is a case-insensitive substring test on Label, so an empty Search matches every
        // server.
        ServerView.Filter = item => item is ProxyEndpoint endpoint && endpoint.Label.Contains(Search, StringComparison.OrdinalIgnoreCase);
        RefreshProxiesCommand = new AsyncCommand(RefreshProxiesAsync, ReportError);
        LogoutCommand = new AsyncCommand(LogoutAsync, ReportError);
        SignupCommand = new RelayCommand(_ => OpenPortal("inscription/"));
        ElevateCommand = new RelayCommand(_ => Elevate());
        InstallEngineCommand = new AsyncCommand(async () =>
        {
            // The engine is not updated while a tunnel runs or a connect is in flight.
            // installingEngine then makes ConnectAsync refuse to start until the install finishes
            // or fails.
            if (tunnel.Running || connecting is not null)
            {
                Notice = "Déconnectez le tunnel avant de mettre à jour le moteur.";
                return;
            }
            installingEngine = true;
            try
            {
                Notice = "Téléchargement du moteur officiel et vérification de son intégrité…";
                await EngineInstaller.InstallAsync();
                Notice = "Moteur installé. Activez le mode administrateur pour créer le tunnel Windows.";
            }
            finally { installingEngine = false; }
        }, ReportError);
        monitor.Tick += async (_, _) => await MonitorAsync();
        NavigateCommand = new RelayCommand(p =>
        {
            var target = p?.ToString() ?? "Connexion";
            Navigate(target);
        });
        // The last delegate cancels any in-flight connect through its token source.
        ConnectCommand = new AsyncCommand(ToggleConnectionAsync, ReportError, () => connecting?.Cancel());
        DisconnectCommand = new AsyncCommand(DisconnectAsync, ReportError);
        HealthCommand = new AsyncCommand(CheckHealthAsync, ReportError);
        ProxyHealthCommand = new AsyncCommand(CheckProxyAsync, ReportError);
        DismissCommand = new RelayCommand(_ => Notice = "");
        OpenAccountCommand = new RelayCommand(_ => OpenPortal("dashboard/"));
        OpenProxyAdminCommand = new RelayCommand(_ => OpenPortal("admin/proxies/"));
    }
    public void Navigate(string target)
    {
        // Unknown targets are ignored, so the page always stays one of the four known values.
        if (target != "Connexion" && target != "Destinations"
            && target != "Mon compte" && target != "Paramètres")
        {
            return;
        }
        page = target;
        // Going back to the dashboard clears the search, which also resets the server filter.
        if (target == "Connexion" && Search.Length > 0)
            Search = "";
        foreach (var n in new[] { nameof(Page), nameof(IsDashboard), nameof(IsLocations), nameof(IsAccount), nameof(IsSettings) })
            Changed(n);
    }
    public async Task LoginAsync(string password)
    {
        // Logging out first disconnects any tunnel and clears the previous session and catalog, so
        // a failed sign-in leaves the client signed out. Failures are shown through Notice and are
        // not thrown.
        await LogoutAsync();
        try
        {
            session = await api.LoginAsync(Email.Trim(), password);
            sessionStore?.Save(session);
            AccountChanged();
            AccountStatus = $"{session.User.Name} · {session.User.Plan}";
            Notice = "Compte connecté. Chargement des serveurs…";
            monitor.Start();
            await RefreshProxiesAsync();
        }
        catch (Exception error)
        {
            ReportError(error);
        }
    }

    public async Task RestoreSessionAsync()
    {
        try
        {
            session = sessionStore?.Load();
            if (session is null)
                return;
            // A session without ExpiresAt is kept and checked only through ValidateAsync.
            if (session.ExpiresAt is { } expire && expire <= DateTimeOffset.UtcNow)
            {
                sessionStore?.Clear();
                session = null;
                return;
            }
            Email = session.User.Email;
            AccountStatus = $"{session.User.Name} · {session.User.Plan}";
            // The UI shows the account as signed in before the server confirms it. If validation
            // is rejected with UnauthorizedAccessException, the local session is logged out below.
            AccountChanged();
            monitor.Start();
            await api.ValidateAsync(session);
            await RefreshProxiesAsync();
        }
        catch (UnauthorizedAccessException)
        {
            await LogoutAsync();
            Notice = "Session révoquée. Reconnectez votre compte.";
        }
        catch (Exception error)
        {
            ReportError(error);
        }
    }
    public Task RefreshProxiesAsync() => RefreshCatalogAsync(false);

    /// <summary>
    /// In background mode it neither navigates nor touches Notice. It skips while another refresh
    /// or a connect is running, and it discards a catalog that arrives after the session or
    /// generation has changed or the view model has been disposed.
    /// </summary>
    private async Task RefreshCatalogAsync(bool background)
    {
        if (session is null)
        {
            if (!background)
            {
                Navigate("Mon compte");
                Notice = "Connectez votre compte FenriVan pour charger les serveurs.";
            }
            return;
        }
        if (refreshing || IsBusy)
            return;
        refreshing = true;
        var currentSession = session;
        var epoch = generation;
        try
        {
            var endpoints = await api.GetProxiesAsync(currentSession);
            if (session != currentSession || generation != epoch || disposed)
                return;
            ApplyCatalog(endpoints);
            if (!background)
                Notice = Proxies.Count == 0
                    ? "Aucun serveur disponible pour le moment."
                    : "";
        }
        finally
        {
            refreshing = false;
        }
    }

    /// <summary>
    /// Merges by Id instead of replacing the collection, so the bound list keeps its existing
    /// items. For example, if Proxies is [A1, B3], the incoming list is [A1, C2] and B3 was
    /// selected, the result is [A1, C2] with A1 selected. Missing Ids are dropped, known Ids are
    /// kept or swapped in place, and new Ids are appended.
    /// </summary>
    private void ApplyCatalog(ProxyEndpoint[] endpoints)
    {
        var previous = SelectedProxy?.Id;
        // This flag lets the SelectedProxy setter accept the change while busy and stops it from
        // starting a reconnect.
        updatingSelection = true;
        try
        {
            for (var i = Proxies.Count - 1; i >= 0; i--)
            {
                if (!endpoints.Any(p => p.Id == Proxies[i].Id))
                    Proxies.RemoveAt(i);
            }
            foreach (var endpoint in endpoints)
            {
                var current = Proxies.FirstOrDefault(p => p.Id == endpoint.Id);
                if (current is null)
                    Proxies.Add(endpoint);
                else if (current != endpoint)
                    Proxies[Proxies.IndexOf(current)] = endpoint;
            }
            SelectedProxy = Proxies.FirstOrDefault(p => p.Id == previous) ?? Proxies.FirstOrDefault();
            Changed(nameof(NoResults));
        }
        finally
        {
            updatingSelection = false;
        }
    }

    /// <summary>
    /// While busy this calls DisconnectAsync, which cancels the connect in progress.
    /// </summary>
    public Task ToggleConnectionAsync() => IsConnected || IsBusy
        ? DisconnectAsync()
        : ConnectAsync();

    /// <summary>
    /// Each guard returns with a notice and does not throw. A single connect runs at a time, and it
    /// gives up after six minutes.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (connecting is not null)
            return;
        if (installingEngine)
        {
            Notice = "Attendez la fin du téléchargement du moteur.";
            return;
        }
        if (session is null)
        {
            Navigate("Mon compte");
            Notice = "Connectez votre compte FenriVan avant de démarrer le tunnel.";
            return;
        }
        if (SelectedProxy is null)
        {
            Notice = "Actualisez et sélectionnez un serveur disponible.";
            return;
        }
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(6));
        connecting = cancellation;
        connectionFinished = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Increasing generation makes any in-flight catalog refresh or monitor tick discard its
        // results.
        generation++;
        // The Id is captured now, so later selection changes during the awaits do not change the
        // target.
        var selectedId = SelectedProxy.Id;
        ConnectionChanged();
        try
        {
            ConnectionStatus = "VÉRIFICATION…";
            // Any existing tunnel is stopped first, so switching servers never runs two tunnels.
            await tunnel.DisconnectAsync();
            connectedEndpoint = null;
            ConnectionChanged();
            // The catalog is fetched again to confirm the chosen server is still offered before
            // the tunnel is started.
            var endpoints = await api.GetProxiesAsync(session, cancellation.Token);
            var endpoint = endpoints.FirstOrDefault(p => p.Id == selectedId)
                ?? throw new IOException("Ce serveur n’est plus disponible. Actualisez la liste.");
            cancellation.Token.ThrowIfCancellationRequested();
            Notice = "Préparation de la connexion. Le moteur est installé automatiquement si nécessaire…";
            var route = await tunnel.ConnectAsync(endpoint, cancellation.Token);
            // The token is checked after each await, so a cancellation that arrives while the
            // tunnel call is finishing still goes through the cleanup in the catch.
            cancellation.Token.ThrowIfCancellationRequested();
            connectedEndpoint = endpoint;
            ConnectionChanged();
            ConnectionStatus = $"CONNECTÉ · {route}";
            Notice = $"Connecté à {endpoint.CountryName} · {route}.";
            monitor.Start();
        }
        catch (Exception error)
        {
            // Every failure, including cancellation and the timeout, stops the tunnel and resets
            // the state before the error is reported.
            await tunnel.DisconnectAsync();
            connectedEndpoint = null;
            ConnectionChanged();
            ConnectionStatus = "NON CONNECTÉ";
            ReportError(error);
        }
        finally
        {
            // The token source is disposed only after this finally has run, so the token source is
            // never left pointing at a disposed object.
            connecting = null;
            ConnectionChanged();
            connectionFinished?.TrySetResult();
        }
    }
    public async Task DisconnectAsync()
    {
        // Increasing generation first makes a monitor tick that is in progress drop its results
        // instead of acting on stale state.
        generation++;
        if (connecting is not null)
        {
            connecting.Cancel();
            if (connectionFinished is not null)
            {
                // Waiting here lets a cancelled ConnectAsync finish its own cleanup before the
                // tunnel is stopped again and the status is reset.
                await connectionFinished.Task;
            }
        }
        await tunnel.DisconnectAsync();
        connectedEndpoint = null;
        ConnectionChanged();
        ConnectionStatus = "NON CONNECTÉ";
        Notice = "Tunnel arrêté. La connexion Internet habituelle est rétablie.";
    }
    /// <summary>
    /// The monitor is stopped and the stored session is cleared before any await, so no tick can
    /// act on the session while it is being torn down. The remote logout is attempted last. Only
    /// the network, timeout and authorization errors listed below are turned into a notice.
    /// </summary>
    public async Task LogoutAsync()
    {
        monitor.Stop();
        sessionStore?.Clear();
        await DisconnectAsync();
        var previousSession = session;
        session = null;
        AccountStatus = "Non connecté";
        AccountChanged();
        Proxies.Clear();
        // The connect has already ended and IsConnected is false, so this assignment is accepted
        // and cannot trigger a reconnect.
        SelectedProxy = null;
        if (previousSession is not null)
        {
            try
            {
                await api.LogoutAsync(previousSession);
            }
            catch (Exception error) when (error is HttpRequestException
                or TaskCanceledException or UnauthorizedAccessException)
            {
                Notice = "Session effacée sur cet appareil. Révocation distante non confirmée. Changez votre mot de passe depuis le site pour révoquer les sessions restantes.";
            }
        }
    }

    /// <summary>
    /// On each tick, it refreshes the catalog in the background. If connected, it also checks that
    /// the tunnel is still running and that its server is still listed, then verifies the exit. It
    /// skips ticks while busy, signed out, disposed or already running.
    /// </summary>
    public async Task MonitorAsync()
    {
        if (monitoring || IsBusy || session is null || disposed)
            return;
        monitoring = true;
        var epoch = generation;
        try
        {
            await RefreshCatalogAsync(true);
            // Any action the user took during the refresh wins, and the tunnel checks run only
            // while connected.
            if (generation != epoch || disposed || !IsConnected)
                return;
            if (!tunnel.Running || connectedEndpoint is null
                || Proxies.All(p => p.Id != connectedEndpoint.Id))
                throw new IOException("Ce serveur n’est plus disponible.");
            await tunnel.VerifyExitAsync();
        }
        catch (UnauthorizedAccessException)
        {
            // A revoked session forces a logout, unless a user action or disposal happened after
            // this tick started.
            if (generation == epoch && !disposed)
            {
                await LogoutAsync();
                Notice = "Session révoquée. Reconnectez votre compte.";
            }
            return;
        }
        catch
        {
            if (generation == epoch && !disposed)
            {
                // When connected, any failure drops the tunnel. Otherwise, a failed refresh only
                // leaves a notice, and the next tick retries.
                if (IsConnected)
                {
                    await DisconnectAsync();
                    Notice = "Connexion interrompue : serveur ou session indisponible.";
                }
                else
                {
                    Notice = "Liste momentanément indisponible. Nouvelle tentative en cours.";
                }
            }
        }
        finally
        {
            monitoring = false;
        }
    }
    private void Elevate()
    {
        if (ProxyTunnel.IsAdministrator)
        {
            Notice = "Le mode administrateur est déjà actif.";
            return;
        }
        try
        {
            // The app relaunches itself through the shell with the runas verb, then exits.
            // Declining the elevation prompt raises Win32Exception, and the current instance then
            // keeps running.
            Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FenriVan.exe")) { UseShellExecute = true, Verb = "runas" });
            Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Notice = "Autorisation administrateur annulée. Aucun tunnel activé.";
        }
    }

    public async Task CheckProxyAsync()
    {
        ProxyStatus = "Vérification…";
        try
        {
            // Only confirms that the checker site answers, and shows whatever string it returns.
            var version = await new BackendClient(http).CheckProxyAsync();
            ProxyStatus = version;
            Notice = "Le site du checker répond. Cette vérification ne teste ni les proxies ni un tunnel VPN.";
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            ProxyStatus = "Inaccessible";
            Notice = "proxies.fenrivan.example ne répond pas correctement. Le checker est hébergé séparément du site FenriVan ; vérifiez le serveur Hetzner et son pare-feu.";
        }
    }

    public async Task CheckHealthAsync()
    {
        BackendStatus = "Vérification…";
        try
        {
            // Reports the version returned by the backend. Unreadable or mismatched responses are
            // treated the same as an unreachable service.
            var health = await new BackendClient(http).CheckHealthAsync();
            BackendStatus = $"Disponible · v{health.Version}";
            Notice = "Le site FenriVan répond. Votre compte et le support sont accessibles dans votre navigateur. Aucun tunnel VPN n’est actif.";
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidDataException or System.Text.Json.JsonException)
        {
            BackendStatus = "Indisponible";
            Notice = "Le service FenriVan est inaccessible ou incompatible. Vérifiez votre connexion Internet puis réessayez.";
        }
    }
    private void OpenPortal(string path)
    {
        try
        {
            // path is appended to the portal root and opened in the default browser.
            Process.Start(new ProcessStartInfo("https://fenrivan.example/" + path) { UseShellExecute = true });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Notice = "Ouvrez https://fenrivan.example dans votre navigateur pour accéder à votre espace.";
        }
    }

    private void ReportError(Exception error)
    {
        // Messages from these three exception types are shown as they are, because the code throws
        // IOException with text meant for the user. Cancellations and timeouts get a generic
        // message, and any other error gets a support message.
        Notice = error is UnauthorizedAccessException or InvalidOperationException or IOException
            ? error.Message
            : error is OperationCanceledException
                ? "Opération annulée ou délai dépassé."
                : "Le service est inaccessible. Réessayez ; si le problème persiste, contactez le support.";
    }

    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// disposed and the generation bump make pending refresh and monitor work drop their results.
    /// The connect is cancelled before the tunnel and HTTP client it uses are disposed.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        generation++;
        connecting?.Cancel();
        monitor.Stop();
        tunnel.Dispose();
        http.Dispose();
    }
}
