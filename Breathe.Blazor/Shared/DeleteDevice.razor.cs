/*
 * Confirmation modal for deleting the device whose serial number the opener passes in as SerNo.
 * Yes looks the device up by serial number, deletes it by its Id through IDeviceService, and on
 * success closes the modal with Ok(true); a failed delete shows an error toast and leaves the
 * modal open. Cancel closes it as cancelled without deleting anything.
 */
using System;
using System.Threading.Tasks;
using Blazored.Modal;
using Blazored.Modal.Services;
using Breathe.Core.Services;
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Breathe.Core.Models;

namespace Breathe.Blazor.Shared
{
    public class DeleteDevice : ComponentBase
    {
        /// <summary>
        /// Set by the code that opens the modal; an empty value is refused in DeleteAsync before
        /// any service call.
        /// </summary>
        [Parameter]
        public string SerNo { get; set; } = string.Empty;

        [CascadingParameter]
        private BlazoredModalInstance BlazoredModal { get; set; } = default!;

        [Inject]
        private IToastService toastService { get; set; } = default!;

        [Inject]
        private IDeviceService deviceService { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");

            builder.OpenElement(1, "p");
            builder.AddContent(2, "Are you sure you want to delete ");
            builder.AddContent(3, this.SerNo);
            builder.AddContent(4, "?");
            builder.CloseElement();
            builder.AddMarkupContent(5, "\r\n\r\n");

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.DeleteAsync));
            builder.AddAttribute(8, "class", "btn btn-primary");
            builder.AddContent(9, "Yes");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n");

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Cancel));
            builder.AddAttribute(13, "class", "btn btn-secondary");
            builder.AddContent(14, "Cancel");
            builder.CloseElement();

            builder.CloseElement();
        }

        private async Task DeleteAsync()
        {
            if(string.IsNullOrEmpty(this.SerNo))
            {
                this.toastService.ShowError("Please enter a valid serial number.");
                return;
            }

            // Two awaited calls in sequence: the lookup turns the serial number into the device
            // record, and only that record's Id goes to DeleteAsync.
            var deleted = await this.deviceService.DeleteAsync((await this.deviceService.GetBySerialNumberAsync(this.SerNo)).Id);

            if (deleted)
            {
                this.toastService.ShowSuccess("The device, " + this.SerNo + " has been successfully deleted.");
                // Ok(true) is the opener's only signal that the device is gone.
                await this.BlazoredModal.CloseAsync(ModalResult.Ok(true));
            }
            else
            {
                this.toastService.ShowError("An error occurred whilst trying to delete the device, please try again");
            }
        }

        private void Cancel()
        {
            // Closes as cancelled; the device stays.
            this.BlazoredModal.CancelAsync();
        }
    }
}
