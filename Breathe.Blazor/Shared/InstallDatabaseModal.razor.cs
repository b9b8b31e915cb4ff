/*
 * Modal that reports a missing database and offers an automatic install and manual steps for each
 * OS, in two tabs. The install button runs InstallDatabaseAsync, which calls
 * IDatabaseInstallerService for the platform named by MultiPlatform.OperatingSystem and closes the
 * modal on success. Each string published on the message hub while the modal is open is added to
 * debugData and shown as a table row. The subscription is taken in OnInitialized and removed in
 * Dispose, so the two must stay paired. The Close button, like a successful install, ends the
 * modal through Cancel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Blazored.Modal;
using Blazored.Toast.Services;
using Breathe.Core.Models;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Breathe.Blazor.Shared
{
    /// <summary>
    /// Blazor calls Dispose when the component is removed, and that is where the hub subscription
    /// taken in OnInitialized is dropped.
    /// </summary>
    public class InstallDatabaseModal : ComponentBase, IDisposable
    {
        [CascadingParameter]
        private BlazoredModalInstance BlazoredModal { get; set; } = default!;

        [Inject]
        private IMessageHub messageHub { get; set; } = default!;

        [Inject]
        private IToastService toastService { get; set; } = default!;

        [Inject] 
        IDatabaseInstallerService DatabaseInstallerService { get; set; } = default!;

        /// <summary>
        /// Chooses between the install button and the waiting text; it is set true when an install
        /// starts and back to false on each failure path.
        /// </summary>
        private bool isInstalling;

        /// <summary>
        /// Installer output, newest first, capped at 10 lines by UpdateDisplayAsync.
        /// </summary>
        private List<string> debugData = new();

        /// <summary>
        /// Returned by Subscribe and needed by Unsubscribe; without it the handler would go on
        /// receiving messages after the modal closes.
        /// </summary>
        private Guid subscriptionToken;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<p>The BreatheXS software requires a Database to be installed, in order to function as required.</p>\r\n");
            builder.AddMarkupContent(1, "<p>The Database could not be detected. Please install the database using the options below:</p>\r\n\r\n");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card shadow mb-4");
            // The tab headers are static markup; their hrefs must match the ids automatic and
            // manual of the panes below, and the browser switches tabs through the data-toggle
            // attribute, not through this component.
            builder.AddMarkupContent(4,
                "<div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\">" +
                "<ul class=\"nav nav-tabs card-header-tabs\" id=\"tabContent\">" +
                "<li class=\"nav-item \"><a class=\"nav-link active\" href=\"#automatic\" data-toggle=\"tab\">Automatic</a></li>\r\n" +
                "<li class=\"nav-item\"><a class=\"nav-link\" href=\"#manual\" data-toggle=\"tab\">Manual</a></li>" +
                "</ul></div>\r\n");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-body-database-overflow");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "tab-content");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "tab-pane active align-items-center");
            builder.AddAttribute(11, "id", "automatic");

            // While an install runs, the button is replaced by text, so it can't be clicked again
            // until a failure resets isInstalling.
            if (!this.isInstalling)
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "class", "btn btn-primary");
                builder.AddAttribute(14, "style", "margin-left: 15px; margin-top: 10px;");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.InstallDatabaseAsync));
                builder.AddContent(16, "Download and Install");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(17, "<p>Installing the database, please wait...</p>");
            }

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "table-responsive");
            builder.OpenElement(20, "table");
            builder.AddAttribute(21, "class", "table table-bordered");
            builder.OpenElement(22, "tbody");

            if (this.debugData != null)
            {
                // Each line becomes one table row; every row reuses the same sequence numbers, as
                // loop bodies do, so rows are matched by position.
                foreach (var line in this.debugData)
                {
                    builder.OpenElement(23, "tr");
                    builder.OpenElement(24, "td");
                    builder.AddContent(25, line);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "tab-pane");
            builder.AddAttribute(29, "id", "manual");

            // The manual steps are chosen by an exact string match on
            // MultiPlatform.OperatingSystem; for a value other than WINDOWS or OSX the manual pane
            // is empty.
            if (MultiPlatform.OperatingSystem == "WINDOWS")
            {
                builder.OpenElement(30, "ol");
                builder.OpenElement(31, "li");
                builder.AddContent(32, "Please download the MongoDB Database from ");
                builder.OpenElement(33, "a");
                builder.AddAttribute(34, "href", "");
                // The link's click runs OpenMongoDbWebsite, which opens the download page in the
                // system browser.
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.OpenMongoDbWebsite));
                builder.AddContent(36, "here");
                builder.CloseElement();
                builder.AddContent(37, ".");
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n");
                builder.AddMarkupContent(39, "<li>Once downloaded, please run the installer and follow the on-screen instructions.</li>\r\n");
                builder.AddMarkupContent(40, "<li>Restart BreatheXS to enable the Database.</li>");
                builder.CloseElement();
            }

            if (MultiPlatform.OperatingSystem == "OSX")
            {
                // These macOS steps are only shown as text for the user to run in a terminal; this
                // component runs none of them.
                builder.AddMarkupContent(41,
                    "<ol><li>Open the <b>Terminal</b> app.</li>\r\n" +
                    "<li>Enter the following command: <b>xcode-select --install</b></li>\r\n" +
                    "<li>Enter the following command: <b>/bin/bash -c \"$(curl -fsSL https://raw.githubusercontent.com/Homebrew/install/HEAD/install.sh)\"</b></li>\r\n" +
                    "<li>Enter the following command: <b>brew tap mongodb/brew</b></li>\r\n" +
                    "<li>Enter the following command: <b>brew install mongodb-community@8.2</b></li>\r\n" +
                    "<li>Enter the following command: <b>brew services start mongodb-community@8.2</b></li></ol>");
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style", "margin-top: 10px;");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Cancel));
            builder.AddAttribute(47, "class", "btn btn-primary");
            builder.AddContent(48, "Close");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Also called after a successful install, so the opener gets a cancelled result in both
        /// cases and can't tell them apart from it.
        /// </summary>
        private void Cancel()
        {
            this.BlazoredModal.CancelAsync();
        }

        /// <summary>
        /// Runs once per component instance; the fields are reset before subscribing, so output
        /// that arrives later always has a list to go into.
        /// </summary>
        protected override void OnInitialized()
        {
            this.isInstalling = false;
            this.debugData = [];

            // Every string published on the message hub is treated as installer output and shown
            // here, until Dispose unsubscribes.
            this.subscriptionToken = this.messageHub.Subscribe<string>(async output => await UpdateDisplayAsync(output));
        }

        public void Dispose()
        {
            this.messageHub.Unsubscribe(this.subscriptionToken);
        }

        private void OpenMongoDbWebsite()
        {
            try
            {
                // UseShellExecute = true makes the OS open the URL with its default handler; in
                // .NET Core the default is false, and Process.Start can't start a URL without the
                // shell.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.mongodb.com/try/download/community",
                    UseShellExecute = true
                };

                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // Failing to open the browser only shows a toast; the modal stays as it is.
                this.toastService.ShowError("An error as occurred: " + ex.Message + ".");
            }
        }

        private async Task UpdateDisplayAsync(string text)
        {
            // Messages can arrive off the render thread, so the list is changed and re-rendered
            // through InvokeAsync. Insert at 0 and remove the last item so the list keeps the
            // newest 10 lines. With 10 lines present, an 11th pushes the oldest out.
            await InvokeAsync(() =>
            {
                this.debugData.Insert(0, text);

                if (this.debugData.Count > 10)
                {
                    this.debugData.RemoveAt(this.debugData.Count - 1);
                }

                StateHasChanged();
            });
        }

        /// <summary>
        /// On Windows the download is awaited and then the install step is called; a failure at
        /// either step shows a toast, resets isInstalling and returns before going further. On OSX
        /// a single awaited call covers the whole install.
        /// </summary>
        private async Task InstallDatabaseAsync()
        {
            // Installation can take some time so change indicator
            this.isInstalling = true;

            if (MultiPlatform.OperatingSystem == "WINDOWS")
            {
                var downloaded_db = await this.DatabaseInstallerService.WindowsDownloadDatabaseAsync();

                if (!downloaded_db)
                {
                    this.toastService.ShowError("There was an error trying to download the database. Please manually install the database.");
                    this.isInstalling = false;

                    return;
                }

                // Called without await, so the handler doesn't yield while this step runs.
                var installed_db = this.DatabaseInstallerService.WindowsInstallDatabase();

                if (!installed_db)
                {
                    this.toastService.ShowError("There was an error trying to download the database. Please manually install the database.");
                    this.isInstalling = false;

                    return;
                }

                this.toastService.ShowSuccess("The database has been successfully installed");

                this.Cancel();
            }

            if (MultiPlatform.OperatingSystem == "OSX")
            {
                var installed_db = await this.DatabaseInstallerService.MacInstallDatabaseAsync();

                if (!installed_db)
                {
                    this.toastService.ShowError("There was an error trying to download the database. Please manually install the database.");
                    this.isInstalling = false;

                    return;
                }

                this.toastService.ShowSuccess("The database has been successfully installed");

                this.Cancel();
            }
        }
    }
}
