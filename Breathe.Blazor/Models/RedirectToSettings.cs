using Microsoft.AspNetCore.Components;

namespace Breathe.Blazor.Models
{
    /// <summary>
    /// Rendered by CheckDatabaseConnection when the database can't be reached: goes to Settings.
    /// </summary>
    public class RedirectToSettings : ComponentBase
    {
        [Inject]
        private NavigationManager navigationManager { get; set; } = default!;

        protected override void OnInitialized()
        {
            this.navigationManager.NavigateTo("/settings");
        }
    }
}
