/*
 * Shows a modal form that collects a date, a text and two pixel offsets, and turns them into a
 * chart annotation through the chart service. Each form field writes into a private field through
 * a binder, so those fields hold the latest committed input. Add checks the text, asks
 * IChartService.CreateChartAnnotation for the annotation and closes the Blazored modal with that
 * object as its Ok result, so the code that opened the modal receives it when it awaits the
 * result. An empty text keeps the modal open with an error toast, and Cancel closes it without a
 * result.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Blazored.Modal;
using Blazored.Modal.Services;
using Blazored.Toast.Services;
using Breathe.Blazor.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Plotly.Blazor.LayoutLib;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Breathe.Blazor.Shared
{
    public class AddChartAnnotation : ComponentBase
    {
        [CascadingParameter]
        private BlazoredModalInstance BlazoredModal { get; set; } = default!;

        [Inject]
        private IToastService toastService { get; set; } = default!;

        [Inject]
        private IChartService chartService { get; set; } = default!;

        /// <summary>
        /// Set once when the component instance is created, so the picker starts on the moment the
        /// modal was opened rather than on a fixed date.
        /// </summary>
        private DateTime date = DateTime.Now;

        private string text = string.Empty;

        private int xOffset;

        /// <summary>
        /// Starting value shown in the Y offset field, and passed on unchanged if the user doesn't
        /// edit it; xOffset starts at 0.
        /// </summary>
        private int yOffset = -40;

        /// <summary>
        /// The sequence numbers given to the builder are fixed per source position and must stay
        /// unique and constant, because the renderer diffs frames by them; new elements need new
        /// literal numbers, never numbers computed at run time.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The whole form is the child content of TelerikRootComponent, which Telerik
            // components such as the date-time picker expect as an ancestor.
            builder.OpenComponent<TelerikRootComponent>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(2, "div");
                content.AddMarkupContent(3, "<p>Please enter the details for the chart annotation.</p>\r\n");

                content.OpenElement(4, "div");
                content.AddAttribute(5, "class", "form-group");
                content.AddMarkupContent(6, "<label for=\"startDate\">Date</label>\r\n");
                content.OpenComponent<TelerikDateTimePicker<DateTime>>(7);
                content.AddAttribute(8, "Id", "startDate");
                content.AddAttribute(9, "Class", "form-control");
                // Value, ValueChanged and ValueExpression together form the two-way binding that
                // @bind-Value produces: the picker shows date, writes each change back through the
                // callback, and gets the field's expression to identify it.
                content.AddAttribute(10, "Value", this.date);
                content.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime value) => this.date = value));
                content.AddAttribute(12, "ValueExpression", (Expression<Func<DateTime>>)(() => this.date));
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(13, "\r\n");

                content.OpenElement(14, "div");
                content.AddAttribute(15, "class", "form-group");
                content.AddMarkupContent(16, "<label for=\"AnnotationText\">Text</label>\r\n");
                content.OpenElement(17, "input");
                content.AddAttribute(18, "id", "AnnotationText");
                content.AddAttribute(19, "type", "text");
                content.AddAttribute(20, "class", "form-control");
                content.AddAttribute(21, "value", BindConverter.FormatValue(this.text));
                // The text binds on change, so the field updates when the browser commits the
                // edit, while the offset fields below bind on every input event.
                content.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => this.text = value, this.text));
                // Marks value as the attribute this event updates, so the renderer keeps the DOM
                // value and its own copy in step.
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(23, "\r\n");

                content.OpenElement(24, "div");
                content.AddAttribute(25, "class", "form-group");
                content.AddMarkupContent(26, "<label for=\"XOffset\">X Offset (Pixels)</label>\r\n");
                content.OpenElement(27, "input");
                content.AddAttribute(28, "id", "XOffset");
                content.AddAttribute(29, "type", "number");
                content.AddAttribute(30, "min", int.MinValue);
                content.AddAttribute(31, "max", int.MaxValue);
                content.AddAttribute(32, "class", "form-control");
                // Formatting here and parsing in the binder both use the invariant culture, so the
                // number text is the same under any UI culture.
                content.AddAttribute(33, "value", BindConverter.FormatValue(this.xOffset, CultureInfo.InvariantCulture));
                content.AddAttribute(34, "oninput", EventCallback.Factory.CreateBinder(this, (int value) => this.xOffset = value, this.xOffset, CultureInfo.InvariantCulture));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(35, "\r\n");

                content.OpenElement(36, "div");
                content.AddAttribute(37, "class", "form-group");
                content.AddMarkupContent(38, "<label for=\"YOffset\">Y Offset (Pixels)</label>\r\n");
                content.OpenElement(39, "input");
                content.AddAttribute(40, "id", "YOffset");
                content.AddAttribute(41, "type", "number");
                content.AddAttribute(42, "min", int.MinValue);
                content.AddAttribute(43, "max", int.MaxValue);
                content.AddAttribute(44, "class", "form-control");
                content.AddAttribute(45, "value", BindConverter.FormatValue(this.yOffset, CultureInfo.InvariantCulture));
                content.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, (int value) => this.yOffset = value, this.yOffset, CultureInfo.InvariantCulture));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(47, "\r\n");

                content.OpenElement(48, "button");
                content.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.AddAsync));
                content.AddAttribute(50, "class", "btn btn-primary");
                content.AddContent(51, "Add");
                content.CloseElement();
                content.AddMarkupContent(52, "\r\n");

                content.OpenElement(53, "button");
                content.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Cancel));
                content.AddAttribute(55, "class", "btn btn-secondary");
                content.AddContent(56, "Cancel");
                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        private async Task AddAsync()
        {
            // Only a null or empty text is rejected; the modal stays open so the user can correct
            // it.
            if(string.IsNullOrEmpty(this.text))
            {
                this.toastService.ShowError("Please enter text.");
                return;
            }

            // The annotation is built only here, at the moment of Add, from the current date, text
            // and offsets.
            await this.BlazoredModal.CloseAsync(ModalResult.Ok(this.chartService.CreateChartAnnotation(this.date, this.text, this.xOffset, this.yOffset)));
        }

        private void Cancel()
        {
            // Closes the modal as cancelled, so the opener gets a cancelled result and no
            // annotation.
            this.BlazoredModal.CancelAsync();
        }
    }
}
