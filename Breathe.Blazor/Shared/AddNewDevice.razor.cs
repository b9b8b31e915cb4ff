/*
 * Modal that registers a new device by serial number: the text field binds into serialNumber, and
 * Add checks it, saves a new Device through IDeviceService and closes the modal with Ok(true) only
 * when the save reports success. Empty input, a serial number shorter than the minimum, and a
 * failed save each leave the modal open with a toast, so the user can try again; Cancel closes it
 * without a result.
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
    public class AddNewDevice : ComponentBase
    {
        /// <summary>
        /// Inclusive lower bound on serial number length: a 7-character value is accepted, while a
        /// 6-character one gets the Invalid Serial Number warning.
        /// </summary>
        const int MinimumSerialNumberLength = 7;
        private string serialNumber = string.Empty;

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
            builder.AddContent(2, "Please enter the serial number of the new device.");
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "text");
            builder.AddAttribute(5, "class", "form-control");
            builder.AddAttribute(6, "value", BindConverter.FormatValue(this.serialNumber));
            builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => this.serialNumber = value, this.serialNumber));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n\r\n");

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.AddAsync));
            builder.AddAttribute(11, "class", "btn btn-primary");
            builder.AddContent(12, "Add");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n");

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Cancel));
            builder.AddAttribute(16, "class", "btn btn-secondary");
            builder.AddContent(17, "Cancel");
            builder.CloseElement();

            builder.CloseElement();
        }

        private async Task AddAsync()
        {
            if(string.IsNullOrEmpty(this.serialNumber))
            {
                this.toastService.ShowError("Please enter a valid serial number.");
                return;
            }

            // Checked after the empty test, so only non-empty values reach this comparison.
            if (this.serialNumber.Length >= MinimumSerialNumberLength)
            {
                var device = new Device(this.serialNumber);
                // SaveAsync reports success as a bool; false leads to a warning instead of
                // closing, so nothing is passed back to the opener.
                var device_saved = await this.deviceService.SaveAsync(device);

                if(device_saved)
                {
                    this.toastService.ShowSuccess(this.serialNumber + " has been successfully added.");
                    // The opener only learns that a device was added through this Ok(true) result.
                    await this.BlazoredModal.CloseAsync(ModalResult.Ok(true));
                }
                else
                {
                    this.toastService.ShowWarning(this.serialNumber + " has not been saved, please try again.");
                }  
            }
            else
            {
                this.toastService.ShowWarning("Invalid Serial Number");
            }
        }

        private void Cancel()
        {
            // Closes the modal as cancelled; nothing is saved.
            this.BlazoredModal.CancelAsync();
        }
    }
}
