/*
 * Imports files dropped onto an upload zone. InputFile hands the selected files to ProcessFiles,
 * which walks them in order. For each .trx entry within the size limit, it reads the stream into a
 * string, passes that text with the file name to ICsvService.ProcessCsvFileAsync, and then shows a
 * toast for the returned status. The status and isImporting fields drive the text and the spinner
 * that BuildRenderTree shows, and a hub message after the loop lets other components react to the
 * import.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BlazorInputFile;
using BlazorPro.Spinkit;
using Blazored.Toast.Services;
using Breathe.Core.Enums;
using Breathe.Core.Models;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Breathe.Blazor.Shared
{
    /// <summary>
    /// Drop zone that imports .trx files one at a time through the CSV service, then publishes
    /// Status.Success once all files are handled.
    /// </summary>
    public class ImportFiles : ComponentBase
    {
        private const string DefaultFileStatus = "Drop files here, or click to import...";
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; the check uses &gt;, so a file of exactly that size
        /// is still imported.
        /// </summary>
        private const int MaxFileSize = 5 * 1024 * 1024; // ~5 MB
        private bool isImporting;
        private int fileCount;

        [Inject]
        private ILogger<ImportFiles> logger { get; set; } = default!;

        [Inject]
        private ICsvService csvService { get; set; } = default!;

        [Inject]
        private IMessageHub messageHub { get; set; } = default!;

        [Inject]
        private IToastService toastService { get; set; } = default!;

        private string status = DefaultFileStatus;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "drag-drop-zone");

            builder.OpenComponent<InputFile>(2);
            builder.AddAttribute(3, "multiple", true);
            builder.AddAttribute(4, "OnChange", EventCallback.Factory.Create<IFileListEntry[]>(this, this.ProcessFiles));
            builder.CloseComponent();

            builder.AddMarkupContent(5, "\r\n");
            builder.AddContent(6, this.status);
            builder.AddMarkupContent(7, " &nbsp;\r\n");

            if (this.isImporting)
            {
                builder.OpenComponent<Plane>(8);
                builder.AddAttribute(9, "Color", "#0088CE");
                builder.AddAttribute(10, "Size", "20px");
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private async Task ProcessFiles(IFileListEntry[] files)
        {
            try
            {
                // Counts position among all dropped files, skipped ones included: with four files
                // where the second isn't .trx, the third shows "Importing 3 of 4".
                fileCount = 1;

                foreach (IFileListEntry file in files)
                {
                    // Contains is case-sensitive and matches anywhere in the name, so a name
                    // ending in .TRX is reported as unsupported.
                    if (file != null && file.Name.Contains(".trx"))
                    {
                        if (file.Size > MaxFileSize)
                        {
                            // An oversized file gets no toast; this text stays on screen until a
                            // later file sets status again.
                            status = $"That's too big. Max size: {MaxFileSize} bytes.";
                        }
                        else
                        {
                            isImporting = true;
                            status = $"Importing {fileCount} of {files.Length} ";

                            // Forces a render before the long read and import, so the progress
                            // text and spinner show for each file instead of only when the handler
                            // finishes.
                            await InvokeAsync(StateHasChanged);

                            var importedFile = await CreateFileAsync(file.Data);
                            var importStatus = await csvService.ProcessCsvFileAsync(importedFile, file.Name);

                            DisplayToast(importStatus, file.Name);

                            status = DefaultFileStatus;
                        }
                    }
                    else
                    {
                        toastService.ShowWarning(file.Name + " is not supported by the app.");
                    }

                    isImporting = false;
                    fileCount++;
                }

                // Reached only when no file threw, whatever the per-file results; subscribers get
                // Status.Success even when some files were skipped or reported an error.
                messageHub.Publish(Status.Success);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, null);

                // An exception stops the remaining files; resetting here lets the re-render that
                // follows the event callback show the default text without a spinner.
                isImporting = false;
                status = DefaultFileStatus;
                this.toastService.ShowError("An error has occurred - " + ex.Message);
            }
        }

        private void DisplayToast(ImportStatus importStatus, string filename)
        {
            // Statuses other than Success, Duplicate and Error show no toast.
            switch(importStatus.Status)
            {
                case Status.Success: 
                    toastService.ShowSuccess(filename + " imported"); break;

                case Status.Duplicate:
                    toastService.ShowWarning(filename + " has already been imported"); break;

                case Status.Error:
                    toastService.ShowError("There was an error importing the file " + filename); break;
            }
        }

        private async Task<string> CreateFileAsync(Stream data)
        {
            // Reads the whole file into memory as text, bounded by the size check above; disposing
            // the reader also disposes the stream.
            using var reader = new StreamReader(data);
            return await reader.ReadToEndAsync();
        }
    }
}
