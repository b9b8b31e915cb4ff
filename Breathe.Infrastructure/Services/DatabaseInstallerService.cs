/*
 * Installs the MongoDB server on macOS or Windows, reporting progress as text on the message hub
 * as well as in the log. On macOS it runs the command-line tools installer and the Homebrew
 * install script, then uses Homebrew to add the MongoDB tap, install the server and start it as a
 * service. On Windows, WindowsDownloadDatabaseAsync first fetches the MSI package with curl to a
 * fixed path, and WindowsInstallDatabase then runs it with msiexec, so the download must come
 * first. On both platforms the final result comes from checking for files or folders the install
 * leaves behind.
 */
using System.Diagnostics;
using CliWrap;
using CliWrap.EventStream;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;
using Breathe.Core.Models;

namespace Breathe.Infrastructure.Services;

public class DatabaseInstallerService(IMessageHub messageHub, ILogger<DatabaseInstallerService> logger) : IDatabaseInstallerService
{
    private readonly ILogger<DatabaseInstallerService> _logger = logger;
    private readonly IMessageHub _messageHub = messageHub;
    
    #region Mac
    
    /// <summary>
    /// Paths whose presence counts as an installed server: the Windows install folder, and
    /// mongod.conf under Homebrew's default prefixes for Intel and Apple silicon Macs.
    /// </summary>
    private const string MongoDbWindowsPath = "C:\\Program Files\\MongoDB";
    private const string MongoDbMacIntelPath = "/usr/local/etc/mongod.conf";
    private const string MongoDbMacAppleSiliconPath = "/opt/homebrew/etc/mongod.conf";
    
    public async Task<bool> MacInstallDatabaseAsync()
    {
        try
        {
            // The tool exits non-zero when the command-line tools are already installed, so its exit
            // code does not stop the install.
            Command xcodeSelect = Cli.Wrap("xcode-select").WithArguments(["--install"])
                .WithValidation(CommandResultValidation.None);
            await ExecuteCommandAsync(xcodeSelect);

            // Runs the Homebrew install script fetched by curl through bash. Like the later brew
            // steps, it keeps CliWrap's default validation, so a non-zero exit throws and the
            // method returns false.
            Command brew =
                Cli.Wrap("/bin/bash")
                    .WithArguments(["-c",
                        "/bin/bash -c \"$(curl -fsSL https://raw.githubusercontent.com/Homebrew/install/HEAD/install.sh)\""]);
            await ExecuteCommandAsync(brew);

            Command brewTap = Cli.Wrap("brew").WithArguments(["tap", "mongodb/brew"]);
            await ExecuteCommandAsync(brewTap);

            // The tap added above supplies this versioned formula, and the same name is used to
            // start it as a background service.
            Command brewInstall = Cli.Wrap("brew").WithArguments(["install", "mongodb-community@8.2"]);
            await ExecuteCommandAsync(brewInstall);

            Command brewService =
                Cli.Wrap("brew").WithArguments(["services", "start", "mongodb-community@8.2"]);
            await ExecuteCommandAsync(brewService);

            return IsMongoDbInstalledOnMac();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(MacInstallDatabaseAsync));
            return false;
        }
    }
    
    #endregion
    
    #region Windows
    
    /// <summary>
    /// The installer is both downloaded to and run from this one path.
    /// </summary>
    private const string DownloadedDatabaseFile = "C:\\ProgramData\\BreatheXS\\mongodb.msi";
    
    public async Task<bool> WindowsDownloadDatabaseAsync()
    {
        try
        {
            _messageHub.Publish("Starting database download process, please wait...");

            // Removing an old download first means a failed download can't leave a stale file that
            // passes the size check.
            if (File.Exists(DownloadedDatabaseFile))
            {
                _messageHub.Publish("Deleting old database download.");
                File.Delete(DownloadedDatabaseFile);
            }

            _messageHub.Publish("Attempting database download, please wait...");

            // -f makes curl fail on HTTP errors rather than save an error page, -L follows
            // redirects and -o writes to the fixed path.
            var cmd = Cli.Wrap("curl").WithArguments([
                "-fL", "-o", DownloadedDatabaseFile,
                "https://fastdl.mongodb.org/windows/mongodb-windows-x86_64-8.2.5-signed.msi"
            ]);

            await ExecuteCommandAsync(cmd);

            if (IsDownloadDatabaseFileValid() == false)
            {
                _messageHub.Publish("The database could not be found, please download it manually.");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(WindowsDownloadDatabaseAsync));
            return false;
        }
    }

    /// <summary>
    /// Checks the download before running msiexec. The installer's own result is not used; success
    /// is decided by whether the MongoDB folder under Program Files exists afterwards.
    /// </summary>
    public bool WindowsInstallDatabase()
    {
        try
        {
            if (IsDownloadDatabaseFileValid() == false)
            {
                _messageHub.Publish("The database could not be found, please download it manually.");
                return false;
            }

            _messageHub.Publish("Attempting to install the database, please wait...");

            
            InstallMongoDbMsi();

            return IsMongoDbInstalledOnWindows();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(WindowsInstallDatabase));
            return false;
        }
    }
    
    #endregion
    
    #region Helper Methods

    /// <summary>
    /// Streams the command's events, forwarding its start, each line of standard output and error,
    /// and its exit code to both the log and the hub. A null command, or any failure raised by
    /// CliWrap, is logged and rethrown to the caller.
    /// </summary>
    private async Task ExecuteCommandAsync(Command cmd)
    {
        try
        {
            if (cmd is null)
            {
                throw new ArgumentNullException(nameof(cmd));
            }

            await foreach (var cmdEvent in cmd.ListenAsync())
            {
                switch (cmdEvent)
                {
                    case StartedCommandEvent started:

                        _logger.LogInformation("Process Started. PID: {ProcessId}", started.ProcessId);
                        _messageHub.Publish($"Process Started. PID: {started.ProcessId}");
                        break;

                    case StandardOutputCommandEvent stdOut:

                        _logger.LogInformation("OUT> {Text}", stdOut.Text);
                        _messageHub.Publish("> " + stdOut.Text);
                        break;

                    case StandardErrorCommandEvent stdErr:

                        _logger.LogInformation("ERR> {Text}", stdErr.Text);
                        _messageHub.Publish("> " + stdErr.Text);
                        break;

                    case ExitedCommandEvent exited:

                        _logger.LogInformation("Process exited. Code: {ExitCode}", exited.ExitCode);
                        _messageHub.Publish($"Process exited. Code: {exited.ExitCode}");
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(ExecuteCommandAsync));
            throw;
        }
    }

    /// <summary>
    /// Runs the MSI with /i, selects only the ServerService and Router features through ADDLOCAL,
    /// passes SHOULD_INSTALL_COMPASS as "0" and uses /qb for a basic progress UI. Whatever msiexec
    /// prints is published; false comes only from an exception.
    /// </summary>
    public bool InstallMongoDbMsi()
    {
        try
        {
            var output = RunProcess("msiexec.exe",
                $"/i {DownloadedDatabaseFile} ADDLOCAL=\"ServerService,Router\" SHOULD_INSTALL_COMPASS=\"0\" /qb");

            _messageHub.Publish(output);
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(RunProcess));
            return false;
        }
    }
    
    private bool IsDownloadDatabaseFileValid()
    {
        // A zero-length file counts as a failed download, so an empty curl output never reaches
        // msiexec through WindowsInstallDatabase.
        if (File.Exists(DownloadedDatabaseFile) && new FileInfo(DownloadedDatabaseFile).Length > 0)
        {
            _messageHub.Publish("The database has been downloaded successfully.");
            return true;
        }

        _messageHub.Publish("The database failed to downloaded.");
        return false;
    }

    private bool IsMongoDbInstalledOnWindows()
    {
        if (Directory.Exists(MongoDbWindowsPath))
        {
            _messageHub.Publish("The database has been installed successfully.");
            return true;
        }

        _messageHub.Publish("The database has not been installed.");
        return false;
    }

    private bool IsMongoDbInstalledOnMac()
    {
        // Both Homebrew prefixes are checked because the config file's location depends on the
        // Mac's processor.
        bool intel = File.Exists(MongoDbMacIntelPath);
        bool appleSilicon = File.Exists(MongoDbMacAppleSiliconPath);

        if (intel || appleSilicon)
        {
            _messageHub.Publish("The database has been installed successfully.");
            return true;
        }

        _messageHub.Publish("The database has not been installed.");
        return false;
    }

    /// <summary>
    /// Starts the program hidden with standard output redirected, blocks until it exits and returns
    /// what it printed; standard error is not captured. If Process.Start returns null, a message
    /// naming the program is returned instead of an exception.
    /// </summary>
    public string RunProcess(string fileName, string arguments)
    {
        try
        {
            using (Process? p = Process.Start(new ProcessStartInfo
                   {
                       FileName = fileName,
                       Arguments = arguments,
                       CreateNoWindow = true,
                       WindowStyle = ProcessWindowStyle.Hidden,
                       RedirectStandardOutput = true,
                       UseShellExecute = false
                   }))
            {
                if (p != null)
                {
                    // The output is read before waiting, so a full pipe can't block the child.
                    var output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }

                return "Error running the process " + fileName;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(RunProcess));
            throw;
        }
    }
    
    #endregion
}
