/*
 * Sets up and starts the agent SDK from the current Orbix settings and handles its live updates.
 * InitializeSdksWithDefaultRetryPolicy wraps InitializeSdks in a Polly retry. InitializeSdks runs
 * InitializeAgentSdk, then asks the SDK for an agent token, and throws if either step fails. Setup
 * registers two live update callbacks: GetLiveUpdateDownloadPath, which the SDK calls to learn
 * where to save a package and which also records that package's version, and Update, which unpacks
 * the package, checks its signature and silently runs the installer inside. Each live update
 * failure is reported back through AgentSDK.LiveUpdate with the recorded version.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.Extensions.Options;
using EVVETOAgents.SDK.Modules.Logs.Model;
using EVVETOAgents.SDK.Setup;
using torrelio.SharedKernel.Result;
using torrelioSmart.DesignPatterns.Results;
using selneNo.Domain.Exceptions;
using selneNo.Domain.Settings;
using selneNo.Infra.Helpers;
using selneNo.Infra.Platform;
using Polly;
using EVVETOAgents.SDK.Modules.LiveUpdate;
using EVVETOAgents.SDK.Modules.LiveUpdate.Models;

namespace selneNo.Agent.AgentSdk;

[ExcludeFromCodeCoverage]
public class AgentSdkIntegration
{
    #region Private fields

    private readonly ILogger<AgentSdkIntegration> _logger;
    private readonly IOptionsMonitor<OrbixSettings> _orbixSettings;
    private readonly ProxyHelper _proxyHelper;
    private readonly ISignatureValidator _signatureValidator;
    /// <summary>
    /// Folder names under the configured WorkFolder: downloaded zips go in the first, and the
    /// unpacked package goes in the second, which Update wipes on each run.
    /// </summary>
    private const string LiveUpdateDownloadPath = "LiveUpdateDownloads";
    private const string LiveUpdatePackagesPath = "LiveUpdatePackages";
    private const string ModuleName = "Gateway Connector";
    private const string ServiceName = "PririRio";
    /// <summary>
    /// Version from the latest GetLiveUpdateDownloadPath call, read by Update when it reports a
    /// failed update; it stays empty until the SDK has asked for a download path.
    /// </summary>
    private string LastLiveUpdateVersion { get; set; } = string.Empty;
    /// <summary>
    /// Expected signer identity passed to IsCertificateKeyEqual; an installer whose certificate
    /// does not match it is rejected.
    /// </summary>
    private const string CertificateKey =
    "CN=Example Vendor Software, O=Example Vendor Software, S=Example State, C=BR|2C1F02302AB3F39D011B9E23FE9FE5C62EF1EAB8";

    #endregion

    #region Ctor

    public AgentSdkIntegration(
        ILogger<AgentSdkIntegration> logger,
        IOptionsMonitor<OrbixSettings> config,
        ProxyHelper proxyHelper,
        ISignatureValidator signatureValidator
    )
    {
        _logger = logger;
        _proxyHelper = proxyHelper;
        _signatureValidator = signatureValidator;
        _orbixSettings = config;
    }

    #endregion

    #region Public

    /// <summary>
    /// Logs and then throws the failure's exception, so a failed setup, start or token request
    /// reaches the caller as an exception. Success only needs a token to be obtained; the token
    /// itself is not kept.
    /// </summary>
    public void InitializeSdks()
    {
        var agentSDK = InitializeAgentSdk();
        if (agentSDK.IsFailure)
        {
            _logger.LogError(
                agentSDK.Failure,
                "AgentSDK was not able to initialize. DataCollector will be unavailable."
            );
            throw agentSDK.Failure;
        }

        var agentToken = agentSDK.Success.GetAgentToken();
        if (agentToken.IsFailure)
        {
            _logger.LogError(agentToken.Failure, "AgentSDK - Failed to get AgentToken.");
            throw agentToken.Failure;
        }
    }

    /// <summary>
    /// Runs InitializeSdks up to four times, the first try plus three retries, waiting 5, 10 and
    /// then 15 seconds, so at most 30 seconds of waiting in all. Returns the last attempt's result,
    /// which is a failure if all four attempts failed.
    /// </summary>
    public Result<Exception, Unit> InitializeSdksWithDefaultRetryPolicy()
    {
        var agentSdkPolicy = Policy
            .HandleResult<Result<Exception, Unit>>(e => e.IsFailure)
            .WaitAndRetry(
                3,
                retryCount =>
                    retryCount switch
                    {
                        1 => TimeSpan.FromSeconds(5),
                        2 => TimeSpan.FromSeconds(10),
                        _ => TimeSpan.FromSeconds(15),
                    },
                (result, timeSpan, retryCount, context) =>
                {
                    _logger.LogError(
                        "Retry {RetryCount} of AgentSDKRetryPolicy due to errors in the response... Trying again in {Minutes} minutes.",
                        retryCount,
                        timeSpan.TotalMinutes
                    );
                }
            )
            .WithPolicyKey("AgentSDKRetryPolicy");

        // Result.Run turns the void, throwing InitializeSdks into a Result<Exception, Unit>, which
        // is the type the policy's HandleResult predicate inspects.
        return agentSdkPolicy.Execute(() => Result.Run(InitializeSdks));
    }

    #endregion

    #region Private

    /// <summary>
    /// Returns a failure instead of throwing, for missing settings, a failed Setup or a failed
    /// Start, and on success returns the SDK instance produced by Setup. Each setting is read from
    /// CurrentValue at call time, so a retry picks up changed configuration.
    /// </summary>
    private Result<Exception, AgentSDK> InitializeAgentSdk()
    {
        if (_orbixSettings is null)
            return new InvalidSettingsException("Orbix settings for AgentSDK is empty.");

        var setup = AgentSDK.Instance.Setup(config =>
        {
            config
                .SetModule(ModuleName)
                .SetAgentDisplayName(_orbixSettings.CurrentValue.AgentName)
                .SetServiceName(ServiceName)
                .SetAgentType(_orbixSettings.CurrentValue.AgentType)
                .SetVersion(GetProductVersion())
                .SetLoggingFileConfig(10 * 1024 * 1024, LoggingLevelEnum.Info, 100)
                .SetHostType(_orbixSettings.CurrentValue.HostType)
                .SetServerAddress(
                    EndpointSettings.BuildAgentSdkEndpoint(_orbixSettings.CurrentValue.BaseUrl)
                )
                .SetWorkFolder(_orbixSettings.CurrentValue.WorkFolder)
                .SetTenantName(_orbixSettings.CurrentValue.TenantName)
                .SetOrganizationId(_orbixSettings.CurrentValue.OrganizationId)
                .SetProxy(_proxyHelper.GetApplicationProxy())
                .SetIdentityScopes(_orbixSettings.CurrentValue.Scopes)
                .AddLiveUpdate(builder =>
                    builder
                        .SaveFileAs(GetLiveUpdateDownloadPath)
                        .OnUpdating(Update)
                        .Build()
                );
        }, true, false);

        if (setup.IsFailure)
        {
            _logger.LogError(
                "An error occurred in the agent SDK setup. ErrorCode: Message: {ErrorMessage}",
                setup.Failure.Message
            );
            return setup.Failure;
        }

        // Start runs only after a successful Setup, and its failure is returned the same way.
        var start = AgentSDK.Instance.Start();
        if (start.IsFailure)
        {
            _logger.LogError(
                "An error occurred while starting the agent SDK: {ErrorMessage}",
                start.Failure.Message
            );
            return start.Failure;
        }

        _logger.LogInformation("Agent SDK started successfully");

        return setup.Success;
    }

    /// <summary>
    /// Records the version as a side effect, then builds
    /// WorkFolder/LiveUpdateDownloads/name-version.zip. For example, name pkg and version v2 under
    /// WorkFolder C:\Work give C:\Work\LiveUpdateDownloads\pkg-v2.zip.
    /// </summary>
    private string GetLiveUpdateDownloadPath(string name, string version)
    {
        LastLiveUpdateVersion = version;
        return Path.Combine(
            _orbixSettings.CurrentValue.WorkFolder,
            LiveUpdateDownloadPath,
            $"{name}-{version}.zip"
        );
    }

    /// <summary>
    /// Each early exit reports Fail to the SDK: no installer found, a failed signature check, a
    /// process that did not start, or any exception, whose full ToString text becomes the message.
    /// </summary>
    private void Update(string filePath)
    {
        _logger.LogInformation("Update information received.");

        try
        {
            string packageDirectoryPath = Path.Combine(
                _orbixSettings.CurrentValue.WorkFolder,
                LiveUpdatePackagesPath
            );
            // Deleting recursively and then recreating leaves the folder empty, so files from an
            // earlier package cannot be picked up as this package's installer.
            if (Directory.Exists(packageDirectoryPath))
                new DirectoryInfo(packageDirectoryPath).Delete(true);
            Directory.CreateDirectory(packageDirectoryPath);

            ZipHelper.ExtractZipSafely(filePath, packageDirectoryPath);
            // Searches subfolders too; when several .exe files exist, the one used is whichever
            // the directory enumeration returns first.
            var files = new DirectoryInfo(packageDirectoryPath).GetFiles("*.exe", SearchOption.AllDirectories);
            if (files.Length == 0)
            {
                _logger.LogError("No download file found. Aborting...");
                AgentSDK.LiveUpdate.NotifyUpdateStatus(
                    LiveUpdateStatusEnum.Fail,
                    LastLiveUpdateVersion,
                    "No download file found. Aborting..."
                );
                return;
            }

            string installerPath = files[0].FullName;
            // No process is started unless both signature checks pass.
            if (!VerifyInstallerSignature(installerPath))
            {
                _logger.LogError("Package signature validation failed.");
                AgentSDK.LiveUpdate.NotifyUpdateStatus(
                    LiveUpdateStatusEnum.Fail,
                    LastLiveUpdateVersion,
                    "Package signature validation failed"
                );
                return;
            }

            // The installer receives the work folder as a WORKFOLDER= argument plus /quiet, and it
            // runs without a window.
            var pro = Process.Start(
                new ProcessStartInfo
                {
                    FileName = installerPath,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    ArgumentList =
                    {
                        $"WORKFOLDER={_orbixSettings.CurrentValue.WorkFolder}",
                        "/quiet",
                    },
                }
            );

            // Process.Start can return null instead of throwing, and that case is reported as a
            // failed update.
            if (pro is null)
            {
                AgentSDK.LiveUpdate.NotifyUpdateStatus(
                    LiveUpdateStatusEnum.Fail,
                    LastLiveUpdateVersion,
                    "Failed to start the update process."
                );
                return;
            }

            // Reads the redirected output to its end, so the installer never blocks on a full pipe,
            // then blocks the SDK callback until it exits. No success status is reported here.
            pro.StandardOutput.ReadToEnd();
            pro.WaitForExit();
            pro.Close();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "An error occurred while trying to update the Print Queue Agent."
            );
            AgentSDK.LiveUpdate.NotifyUpdateStatus(
                LiveUpdateStatusEnum.Fail,
                LastLiveUpdateVersion,
                ex.ToString()
            );
        }
    }

    /// <summary>
    /// Checks first that the file carries a valid digital signature, then that its certificate
    /// matches CertificateKey. The first check that fails logs the validator's message and returns
    /// false.
    /// </summary>
    private bool VerifyInstallerSignature(string filePath)
    {
        // Verify digital signature
        if (!_signatureValidator.IsDigitallySigned(filePath, out var digitalSignatureMessage))
        {
            _logger.LogError(
                "Digital Signature error: {Error}",
                digitalSignatureMessage
            );
            return false;
        }
        // Verify certificate key
        if (!_signatureValidator.IsCertificateKeyEqual(filePath, CertificateKey, out var certificateKeyMessage))
        {
            _logger.LogError(
                "Certificate key error: {Error} - ",
                certificateKeyMessage
            );
            return false;
        }
        _logger.LogInformation(
            "Package is signed and the certificate key is valid. {DigitalSignatureMessage}",
            digitalSignatureMessage
        );
        return true;
    }

    /// <summary>
    /// Reads ProductVersion from the entry assembly's file and throws rather than return null; the
    /// ! assumes an entry assembly exists.
    /// </summary>
    private static string GetProductVersion()
    {
        return FileVersionInfo
                .GetVersionInfo(Assembly.GetEntryAssembly()!.Location)
                .ProductVersion ?? throw new InvalidOperationException("Product version is null");
    }

    #endregion
}
