// Stand-in for the agent SDK (EVVETOAgents.SDK), the client of a management and sign-in server
// that can't be had here. It keeps its configuration, logs to a file under the work folder, gives
// a new token once started, and plays the server's part in live updates: every file waiting in
// WorkFolder/LiveUpdateOffers named <name>-<version>.zip is handed to the live update.
using System.Net;
using EVVETOAgents.SDK.Modules.LiveUpdate;
using EVVETOAgents.SDK.Modules.Logs;
using EVVETOAgents.SDK.Modules.Logs.Model;
using torrelio.SharedKernel.Result;
using torrelioSmart.DesignPatterns.Results;

namespace EVVETOAgents.SDK.Setup;

public sealed class AgentSDK
{
    private const string LiveUpdateOffersPath = "LiveUpdateOffers";
    private static readonly TimeSpan _offerPollInterval = TimeSpan.FromSeconds(5);
    private AgentSDKConfiguration? _configuration;
    private bool _started;
    private Task? _offerDelivery;

    public static AgentSDK Instance { get; } = new();

    /// <summary>
    /// Null until Start succeeds.
    /// </summary>
    public static AgentLog Log { get; private set; } = null!;

    /// <summary>
    /// Null until Start succeeds.
    /// </summary>
    public static AgentLiveUpdate LiveUpdate { get; private set; } = null!;

    /// <summary>
    /// Runs the configuration; an exception thrown by it is the failure. The two flags are the
    /// caller's and this stand-in has no use for them.
    /// </summary>
    public Result<Exception, AgentSDK> Setup(Action<AgentSDKConfiguration> configure, bool firstFlag, bool secondFlag)
    {
        try
        {
            var configuration = new AgentSDKConfiguration();
            configure(configuration);
            _configuration = configuration;
            return this;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    public Result<Exception, Unit> Start()
    {
        if (_configuration is null)
            return new InvalidOperationException("The agent SDK must be set up before it starts.");

        Log = new AgentLog(_configuration.WorkFolder, _configuration.LoggingLevel);
        LiveUpdate = new AgentLiveUpdate(Log);
        _started = true;
        _offerDelivery ??= Task.Run(DeliverOffersAsync);
        return Unit.Value;
    }

    /// <summary>
    /// There is no sign-in server here, so a started SDK gives a new token.
    /// </summary>
    public Result<Exception, string> GetAgentToken()
    {
        if (!_started)
            return new InvalidOperationException("The agent SDK is not started.");

        return Guid.NewGuid().ToString("N");
    }

    private async Task DeliverOffersAsync()
    {
        while (true)
        {
            var liveUpdate = _configuration!.LiveUpdate;
            var offersFolder = Path.Combine(_configuration.WorkFolder, LiveUpdateOffersPath);
            if (liveUpdate is not null && Directory.Exists(offersFolder))
            {
                foreach (var offer in Directory.GetFiles(offersFolder, "*-*.zip"))
                {
                    try
                    {
                        var nameAndVersion = Path.GetFileNameWithoutExtension(offer);
                        var dash = nameAndVersion.LastIndexOf('-');
                        var path = liveUpdate.SaveFileAs(nameAndVersion[..dash], nameAndVersion[(dash + 1)..]);
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                        File.Move(offer, path, true);
                        liveUpdate.OnUpdating(path);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, $"The live update offer {offer} could not be delivered.");
                    }
                }
            }

            await Task.Delay(_offerPollInterval);
        }
    }
}

public sealed class AgentSDKConfiguration
{
    public string Module { get; private set; } = string.Empty;
    public string AgentDisplayName { get; private set; } = string.Empty;
    public string ServiceName { get; private set; } = string.Empty;
    public string AgentType { get; private set; } = string.Empty;
    public string Version { get; private set; } = string.Empty;
    public long MaxLogFileSize { get; private set; }
    public LoggingLevelEnum LoggingLevel { get; private set; } = LoggingLevelEnum.Info;
    public int MaxLogFiles { get; private set; }
    public string HostType { get; private set; } = string.Empty;
    public string ServerAddress { get; private set; } = string.Empty;
    public string WorkFolder { get; private set; } = string.Empty;
    public string TenantName { get; private set; } = string.Empty;
    public string OrganizationId { get; private set; } = string.Empty;
    public IWebProxy? Proxy { get; private set; }
    public string IdentityScopes { get; private set; } = string.Empty;
    public LiveUpdateOptions? LiveUpdate { get; private set; }

    public AgentSDKConfiguration SetModule(string module) => Set(() => Module = module);
    public AgentSDKConfiguration SetAgentDisplayName(string name) => Set(() => AgentDisplayName = name);
    public AgentSDKConfiguration SetServiceName(string name) => Set(() => ServiceName = name);
    public AgentSDKConfiguration SetAgentType(string agentType) => Set(() => AgentType = agentType);
    public AgentSDKConfiguration SetVersion(string version) => Set(() => Version = version);
    public AgentSDKConfiguration SetHostType(string hostType) => Set(() => HostType = hostType);
    public AgentSDKConfiguration SetServerAddress(string address) => Set(() => ServerAddress = address);
    public AgentSDKConfiguration SetWorkFolder(string workFolder) => Set(() => WorkFolder = workFolder);
    public AgentSDKConfiguration SetTenantName(string tenantName) => Set(() => TenantName = tenantName);
    public AgentSDKConfiguration SetOrganizationId(string organizationId) => Set(() => OrganizationId = organizationId);
    public AgentSDKConfiguration SetProxy(IWebProxy? proxy) => Set(() => Proxy = proxy);
    public AgentSDKConfiguration SetIdentityScopes(string scopes) => Set(() => IdentityScopes = scopes);

    public AgentSDKConfiguration SetLoggingFileConfig(long maxFileSize, LoggingLevelEnum level, int maxFiles) =>
        Set(() => (MaxLogFileSize, LoggingLevel, MaxLogFiles) = (maxFileSize, level, maxFiles));

    public AgentSDKConfiguration AddLiveUpdate(Func<LiveUpdateBuilder, LiveUpdateOptions> build) =>
        Set(() => LiveUpdate = build(new LiveUpdateBuilder()));

    private AgentSDKConfiguration Set(Action assign)
    {
        assign();
        return this;
    }
}
