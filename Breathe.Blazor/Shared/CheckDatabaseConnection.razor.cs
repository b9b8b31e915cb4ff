/*
 * Tries the database connection once when the component initializes and, if
 * IGenericRepository.ConnectToDatabase returns false, renders RedirectToSettings; with a working
 * connection it renders nothing.
 */
using Breathe.Blazor.Models;
using Breathe.Core.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace Breathe.Blazor.Shared
{
    public class CheckDatabaseConnection : ComponentBase
    {
        private bool databaseConnection;

        [Inject]
        private ILogger<CheckDatabaseConnection> logger { get; set; } = default!;

        [Inject]
        private IGenericRepository genericRepository { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!this.databaseConnection)
            {
                builder.OpenComponent<RedirectToSettings>(0);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Runs before the first render, so the result is set when BuildRenderTree first reads it;
        /// the check isn't repeated afterwards.
        /// </summary>
        protected override void OnInitialized()
        {
            this.databaseConnection = this.genericRepository.ConnectToDatabase();
        }
    }
}
