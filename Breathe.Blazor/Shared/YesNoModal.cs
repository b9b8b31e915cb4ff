/*
 * Renders a confirmation dialog body for the modal service: the Message parameter in a paragraph,
 * and two buttons that settle the open modal's result through the cascaded BlazoredModalInstance.
 */
using Blazored.Modal;
using Blazored.Modal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Breathe.Blazor.Shared
{
    /// <summary>
    /// Shows Message with Yes and No buttons. Yes closes with Ok(true); No cancels.
    /// </summary>
    public class YesNoModal : ComponentBase
    {
        [Parameter]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Supplied by the modal container that renders this component; the buttons need it to
        /// close the right modal.
        /// </summary>
        [CascadingParameter]
        private BlazoredModalInstance BlazoredModal { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");

            builder.OpenElement(1, "p");
            // AddContent encodes the message as text, so any HTML in Message shows literally.
            builder.AddContent(2, this.Message);
            builder.CloseElement();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "button");
            // A caller awaiting Result gets Data true and Cancelled false here. No gives Cancelled
            // true with no Data, so Cancelled tells the two answers apart.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.BlazoredModal.CloseAsync(ModalResult.Ok(true))));
            builder.AddAttribute(6, "class", "btn btn-primary");
            builder.AddContent(7, "Yes");
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n");

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.BlazoredModal.CancelAsync()));
            builder.AddAttribute(11, "class", "btn btn-secondary");
            builder.AddContent(12, "No");
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
