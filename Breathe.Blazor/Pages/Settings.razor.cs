/*
 * Settings page for the app: it shows editable app settings and email settings, offers actions to
 * save them or clear the database, and displays a static licence agreement card. On initialization
 * it reads the app settings from appSettingsService, then checks the database connection. If the
 * connection works it loads the email settings; if not, it sets loadFailed and either shows a
 * toast or opens the install modal. The two settings objects are the shared state: the render tree
 * binds form inputs to their properties, SaveSettingsAsync writes them back, and then the settings
 * are reloaded. Each handler catches its own exceptions, logs them under its method name and shows
 * a toast instead of rethrowing.
 */
using Blazored.Modal;
using Blazored.Modal.Services;
using Blazored.Toast.Services;
using Breathe.Blazor.Shared;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Threading.Tasks;

namespace Breathe.Blazor.Pages
{
    /// <summary>
    /// The component answers at the "/settings" route and renders inside MainLayout; its markup
    /// comes entirely from BuildRenderTree below.
    /// </summary>
    [Route("/settings")]
    [Layout(typeof(MainLayout))]
    public class Settings : ComponentBase
    {
        /// <summary>
        /// Used for three separate calls: the connection check, the check for whether the database
        /// is installed, and clearing the database.
        /// </summary>
        [Inject] IGenericRepository genericRepository { get; set; }
        [Inject] ILogger<Settings> logger { get; set; }
        [Inject] IEmailService emailService { get; set; }
        /// <summary>
        /// Supplies and stores the app settings (logging interval and connection string) without
        /// going through genericRepository.
        /// </summary>
        [Inject] IAppSettingsService appSettingsService { get; set; }
        /// <summary>
        /// Every failure path in this class ends in a toast from this service as well as a log
        /// entry.
        /// </summary>
        [Inject] IToastService toastService { get; set; }
        /// <summary>
        /// Opens both the yes/no confirmation and the install modal; each Show returns a reference
        /// whose Result task completes only when that modal closes.
        /// </summary>
        [Inject] IModalService Modal { get; set; }

        /// <summary>
        /// Both settings objects start as empty instances so the first render can bind to their
        /// properties before the awaited load in OnInitializedAsync has finished.
        /// </summary>
        IAppSettings appSettings = new AppSettings();
        IEmailSettings emailSettings = new EmailSettings();
        /// <summary>
        /// Set to true when the database connection fails. It drives the warning icon on the App
        /// Settings pill and the connection error alert, and it returns to false only after a later
        /// successful connection in LoadSettingsAsync.
        /// </summary>
        private bool loadFailed = false;

        /// <summary>
        /// Blazor renders once while this task is pending and again when it completes, so the form
        /// first shows the empty defaults and then the loaded values.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await LoadSettingsAsync();
            }
            catch (System.Exception ex)
            {
                // The method name is passed as the log message, so entries are told apart by where
                // they failed rather than by free text.
                logger.LogError(ex, nameof(OnInitializedAsync));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the app and email settings
        /// </summary>
        /// <returns></returns>
        private async Task LoadSettingsAsync()
        {
            try
            {
                // App settings are read before and regardless of the database check, so the
                // connection string field is filled in even when the database is unreachable and
                // the user can correct it and save.
                appSettings = appSettingsService.Get();

                // The connection result, together with IsDatabaseInstalled, picks one of three
                // outcomes: connected (email settings load), installed but unreachable (error
                // toast), or not installed (install modal).
                if (genericRepository.ConnectToDatabase())  // Check if connected to the database
                {
                    // Only this branch replaces emailSettings. In the failure branches it keeps
                    // its previous value, which is the empty instance on first load or the last
                    // loaded object after a save.
                    emailSettings = await emailService.GetEmailSettingsAsync();
                    loadFailed = false;
                }
                else  // Could not connect to mongo (it's probably not installed), prompt to install it
                {
                    // Setting the flag before the install check means the page shows the failed
                    // state even if the check below throws.
                    loadFailed = true;

                    if (genericRepository.IsDatabaseInstalled()) // If database is installed
                    {
                        toastService.ShowError("Could not connect to the database, please check the database connection string.");
                    }
                    else // If database is not installed
                    {
                        // Because the modal is awaited, this method (and OnInitializedAsync or
                        // SaveSettingsAsync above it) does not finish until the modal closes.
                        // Settings are not reloaded here afterwards, so loadFailed stays true
                        // until a later load succeeds.
                        await ShowInstallDbModal();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the service, the repository or the modal are handled here, so
                // callers of LoadSettingsAsync see it complete normally.
                logger.LogError(ex, nameof(LoadSettingsAsync));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the email and app settings
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            try
            {
                // The connection is checked again here rather than trusting loadFailed, because
                // the database state may have changed since the last load.
                if (genericRepository.ConnectToDatabase())  // Check if connected to the database
                {
                    // Email settings are saved only when connected; when the database is
                    // unreachable, any edits to them are not stored, but the app settings below
                    // are still saved.
                    await emailService.SaveEmailSettingsAsync(emailSettings);
                }

                // App settings are saved in every case, which lets a corrected connection string
                // be stored while the database cannot be reached. If the email save above throws,
                // this line and the reload are skipped.
                appSettingsService.Save(appSettings);

                // Reloading after both saves reruns the connection check and refreshes loadFailed
                // and both settings objects, so the form shows what was stored. The click handler
                // then triggers a re-render to display them.
                await LoadSettingsAsync();
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, nameof(SaveSettingsAsync));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the mongo database if confirmed
        /// </summary>
        private async Task DeleteDatabaseAsync()
        {
            try
            {
                // Nothing is cleared unless the confirmation returns true; ShowYesNoModal also
                // returns false when the modal itself fails.
                var yesOrNo = await ShowYesNoModal("Are you sure you want to delete the database? Once deleted, the data will not be recoverable!", "Delete App Database?");

                if (yesOrNo) // If they want to delete the db
                {
                    // ClearDatabaseAsync reports failure in two ways: a false return gets the
                    // generic error toast below, and a thrown exception gets its message shown by
                    // the catch.
                    var deleted = await genericRepository.ClearDatabaseAsync();

                    // The page is not reloaded after deleting, so the form keeps showing the
                    // values it held before.
                    if (deleted)
                    {
                        toastService.ShowSuccess("The database has been successfully deleted"); // Show success message
                    }
                    else
                    {
                        toastService.ShowError("There was an error deleting the database, please try again."); // Show error message
                    }
                }
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, nameof(DeleteDatabaseAsync));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        #region Modals

        /// <summary>
        /// Opens a modal with a yes / no button and the title / message populated with the paramters passed
        /// </summary>
        /// <param name="message"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        private async Task<bool> ShowYesNoModal(string message, string title)
        {
            // Any exception in here, including from the cast below, ends as false, so a failing
            // modal is treated the same as "no".
            try
            {
                // Show a modal asking the user to confirm
                var modalOptions = new ModalOptions()
                {
                    HideCloseButton = true,
                    AnimationType = ModalAnimationType.None,
                    DisableBackgroundCancel = true
                };

                // The "Message" key is matched by name to a parameter on YesNoModal, so renaming
                // either side breaks the message.
                var parameters = new ModalParameters();
                parameters.Add("Message", message);

                // With the close button hidden and background clicks disabled, the user can only
                // leave through the modal's own buttons.
                var modal = Modal.Show<YesNoModal>(title, parameters, modalOptions);
                // The await lasts until the user answers, so DeleteDatabaseAsync stays paused at
                // its confirmation until then.
                var result = await modal.Result;

                // The result is true only when the modal was not cancelled and its data unboxes to
                // true. For example, closing with Data true gives true, while cancelling gives
                // false without reading Data. If Data is not a boxed bool, the cast throws and the
                // catch returns false.
                return !result.Cancelled && (bool)result.Data;
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, nameof(ShowYesNoModal));
                toastService.ShowError("An error has occurred: " + ex.Message);
                // Returning false after logging lets the caller carry on as if the user had
                // declined.
                return false;
            }
        }

        /// <summary>
        /// Opens a modal to install mongo db, once installed it loads the app and email settings
        /// </summary>
        /// <returns></returns>
        private async Task ShowInstallDbModal()
        {
            // The options match the yes/no modal, plus a large size, so the install modal cannot
            // be dismissed by the close button or by clicking the background.
            try
            {
                // Show a modal to install / update the database
                var modalOptions = new ModalOptions()
                {
                    HideCloseButton = true,
                    AnimationType = ModalAnimationType.None,
                    DisableBackgroundCancel = true,
                    Size = ModalSize.Large
                };

                // No parameters are passed; the modal receives only its title and options.
                var parameters = new ModalParameters();

                var modal = Modal.Show<InstallDatabaseModal>("BreatheXS Database", parameters, modalOptions);
                // The result is awaited only so this method finishes when the modal closes; its
                // value is not used.
                await modal.Result;
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, nameof(ShowInstallDbModal));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// The markup is built by hand. Each sequence number is a fixed literal tied to its place
        /// in this method, and the renderer's diff matches frames between renders by these numbers,
        /// so they must stay constant and must not be computed at run time.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The page heading is static, so it is emitted as one markup frame instead of separate
            // elements.
            builder.AddMarkupContent(0, "<div class=\"d-sm-flex align-items-center justify-content-between mb-4\"><h1 class=\"h3 mb-0 text-gray-800\">Settings</h1></div>\r\n");

            // Outer structure: row, then column, then card, with a header holding the tab pills
            // and Actions menu and a body holding the two tab panes. Every OpenElement needs a
            // matching CloseElement below.
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "row");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-xl-12 col-lg-12");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card shadow mb-4");

            // Card header with the tab pills and the actions menu
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "card-header py-3 d-flex flex-row align-items-center justify-content-between");
            builder.OpenElement(9, "ul");
            builder.AddAttribute(10, "class", "nav nav-pills card-header-pills");
            builder.AddAttribute(11, "id", "cardPill");
            builder.AddAttribute(12, "role", "tablist");
            // The two branches use different sequence numbers (13 and 14), so the diff treats the
            // pill with the warning icon and the pill without it as distinct frames when
            // loadFailed changes.
            if (loadFailed)
            {
                builder.AddMarkupContent(13, "<li class=\"nav-item\"><a class=\"nav-link active\" id=\"appSettings-pill\" href=\"#appSettingsPill\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"appSettings\" aria-selected=\"true\">App Settings <i class=\"fas fa-exclamation-triangle text-danger\"></i></a></li>");
            }
            else
            {
                builder.AddMarkupContent(14, "<li class=\"nav-item\"><a class=\"nav-link active\" id=\"appSettings-pill\" href=\"#appSettingsPill\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"appSettings\" aria-selected=\"true\">App Settings</a></li>");
            }
            // The tabs switch on the client through data-toggle and the href targets that match
            // the pane ids below, without a server round trip.
            builder.AddMarkupContent(15, "<li class=\"nav-item\"><a class=\"nav-link\" id=\"emailSettings-pill\" href=\"#emailSettingsPill\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"emailSettings\" aria-selected=\"false\">Email Settings</a></li>");
            // Closes the ul pill list.
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                ");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "dropdown text-right");
            builder.AddMarkupContent(19, "<button class=\"btn btn-primary dropdown-toggle\" id=\"settingsDropDownMenu\" type=\"button\" data-toggle=\"dropdown\" aria-haspopup=\"true\" aria-expanded=\"false\">Actions</button>\r\n                    ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "dropdown-menu");
            builder.AddAttribute(22, "aria-labelledby", "dropdownMenuButton");
            builder.OpenElement(23, "a");
            builder.AddAttribute(24, "class", "dropdown-item");
            // Creating the callback with this as receiver makes the component re-render after
            // SaveSettingsAsync completes, which is how the reloaded values reach the screen.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettingsAsync));
            builder.AddMarkupContent(26, "<i class=\"far fa-save\"></i> Save Settings");
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n                        ");
            builder.OpenElement(28, "a");
            builder.AddAttribute(29, "class", "dropdown-item");
            // Also re-renders after DeleteDatabaseAsync completes, but because that method does
            // not reload anything, the fields look unchanged.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteDatabaseAsync));
            builder.AddMarkupContent(31, "<i class=\"far fa-trash-alt\"></i> Delete Database");
            builder.CloseElement();
            // These three calls close, in order, the dropdown-menu div, the dropdown div and the
            // card header.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n            ");

            // Card body with the app and email settings tabs
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "card-body");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "tab-content");
            builder.AddAttribute(37, "id", "cardPillContent");

            // App settings tab
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "tab-pane fade active show");
            builder.AddAttribute(40, "id", "appSettingsPill");
            builder.AddAttribute(41, "role", "tabpanel");
            builder.AddAttribute(42, "aria-labelledby", "appSettings-pill");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "form-group");
            builder.AddMarkupContent(45, "<label for=\"serNo\">Logging Interval</label>\r\n                            ");
            builder.OpenElement(46, "select");
            builder.AddAttribute(47, "class", "form-control");
            // The value, the onchange binder and SetUpdatesAttributeName together make a two-way
            // bind. Rendering writes the current LoggingInterval as the select's value, and a
            // change parses the chosen option's value string to int and assigns it.
            builder.AddAttribute(48, "value", BindConverter.FormatValue(appSettings.LoggingInterval));
            builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => appSettings.LoggingInterval = value, appSettings.LoggingInterval));
            // This tells the renderer that the browser itself updates "value" on this element, so
            // the bound value and the DOM stay in step between renders.
            builder.SetUpdatesAttributeName("value");
            if (appSettings != null)
            {
                // Each pair becomes one option, with Key as its visible text and Value as its
                // value. The option whose value matches the formatted LoggingInterval is shown as
                // selected. Sequence numbers 50 to 52 repeat on every pass, which is the expected
                // form for frames emitted in a loop.
                foreach (var interval in appSettings.LoggingIntervals)
                {
                    builder.OpenElement(50, "option");
                    builder.AddAttribute(51, "value", interval.Value);
                    builder.AddContent(52, interval.Key);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n                        ");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "form-group");
            builder.AddMarkupContent(56, "<label for=\"ConnectionString\">Connection String</label>\r\n                            ");
            builder.OpenElement(57, "input");
            builder.AddAttribute(58, "id", "ConnectionString");
            builder.AddAttribute(59, "type", "text");
            builder.AddAttribute(60, "class", "form-control");
            // The connection string binds as text with no conversion; it is stored only by the
            // Save Settings action, not when the field changes.
            builder.AddAttribute(61, "value", BindConverter.FormatValue(appSettings.ConnectionString));
            builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => appSettings.ConnectionString = value, appSettings.ConnectionString));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // The error alert appears under the connection string field only while the last load
            // failed to connect.
            if (loadFailed)
            {
                builder.AddMarkupContent(63, "<div class=\"alert alert-danger\" role=\"alert\">\r\n                                    Connection String Error - Could not connect to the database, please check MongoDB is installed and operational.\r\n                                </div>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\r\n                    ");

            // Email settings tab
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "tab-pane fade");
            builder.AddAttribute(67, "id", "emailSettingsPill");
            builder.AddAttribute(68, "role", "tabpanel");
            builder.AddAttribute(69, "aria-labelledby", "emailSettings-pill");
            // When emailSettings is null, the Email Settings pane is still emitted but is empty,
            // and the tab shows nothing.
            if (emailSettings != null)
            {
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "form-group");
                builder.AddMarkupContent(72, "<label for=\"emailAddress\">Email Address</label>\r\n                                ");
                builder.OpenElement(73, "input");
                builder.AddAttribute(74, "id", "emailAddress");
                builder.AddAttribute(75, "type", "text");
                builder.AddAttribute(76, "class", "form-control");
                builder.AddAttribute(77, "value", BindConverter.FormatValue(emailSettings.EmailAddress));
                builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => emailSettings.EmailAddress = value, emailSettings.EmailAddress));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n                            ");

                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "form-group");
                builder.AddMarkupContent(82, "<label for=\"smtpServer\">SMTP Server</label>\r\n                                ");
                builder.OpenElement(83, "input");
                builder.AddAttribute(84, "id", "smtpServer");
                builder.AddAttribute(85, "type", "text");
                builder.AddAttribute(86, "class", "form-control");
                builder.AddAttribute(87, "value", BindConverter.FormatValue(emailSettings.SmtpServer));
                builder.AddAttribute(88, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => emailSettings.SmtpServer = value, emailSettings.SmtpServer));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(89, "\r\n                            ");

                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "form-group");
                builder.AddMarkupContent(92, "<label for=\"port\">Port</label>\r\n                                ");
                builder.OpenElement(93, "input");
                builder.AddAttribute(94, "class", "form-control");
                builder.AddAttribute(95, "type", "number");
                builder.AddAttribute(96, "min", "1");
                // The min and max attributes limit only the browser's number input; the binder
                // assigns any text that parses as an int.
                builder.AddAttribute(97, "max", int.MaxValue);
                builder.AddAttribute(98, "id", "port");
                // Port is formatted and parsed with the invariant culture, so the number is
                // written and read the same way whatever the UI culture is.
                builder.AddAttribute(99, "value", BindConverter.FormatValue(emailSettings.Port, CultureInfo.InvariantCulture));
                builder.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => emailSettings.Port = value, emailSettings.Port, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(101, "\r\n                            ");

                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "form-group");
                builder.AddMarkupContent(104, "<label for=\"username\">Username</label>\r\n                                ");
                builder.OpenElement(105, "input");
                builder.AddAttribute(106, "id", "username");
                builder.AddAttribute(107, "type", "text");
                builder.AddAttribute(108, "class", "form-control");
                builder.AddAttribute(109, "value", BindConverter.FormatValue(emailSettings.Username));
                builder.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => emailSettings.Username = value, emailSettings.Username));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(111, "\r\n                            ");

                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "form-group");
                builder.AddMarkupContent(114, "<label for=\"password\">Password</label>\r\n                                ");
                builder.OpenElement(115, "input");
                builder.AddAttribute(116, "id", "password");
                builder.AddAttribute(117, "type", "password");
                builder.AddAttribute(118, "class", "form-control");
                // The stored password is written into the field's value, so leaving the field
                // untouched saves the same password back on the next save.
                builder.AddAttribute(119, "value", BindConverter.FormatValue(emailSettings.Password));
                builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => emailSettings.Password = value, emailSettings.Password));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            // These six calls close, in order, the email tab pane, tab-content, card-body, card,
            // column and row opened above.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // After the settings card, the licence agreement card follows as one static markup
            // frame with fixed text. It uses no component state, so it never changes between
            // renders.
            builder.AddMarkupContent(121, "\r\n");

            // End user licence agreement card
            builder.AddMarkupContent(122,
                "<div class=\"row\"><div class=\"col-xl-12 col-lg-12\"><div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">End User Licence Agreement</h6></div>\r\n" +
                "            <div class=\"card-body\"><p>End-User Licence Agreement ('EULA') is a legal agreement between you (either an individual or a single entity) and Jalmebex Limited (JALMEBEX) in relation to the software obtained by you following the purchase of equipment from JALMEBEX. The software obtained may include associated software components, media, printed materials, and 'online' or electronic documentation ('SOFTWARE PRODUCT(S)'). By installing, copying, or otherwise using the SOFTWARE PRODUCT, you agree that you and all employees authorised by you to use the SOFTWARE PRODUCTS ('AUTHORISED USERS') are bound by the terms of this EULA. This EULA represents the entire agreement concerning the SOFTWARE PRODUCT(S) between you and JALMEBEX, and it supersedes any prior proposal, representation, or understanding between the parties. By clicking on the 'Accept' button below, you agree to the terms of this EULA which will bind you and your employees.</p>\r\n" +
                "                <p>If you do not agree to the terms of this EULA, JALMEBEX does not agree to license the SOFTWARE PRODUCT to you and you must discontinue the installation process now.</p>\r\n" +
                "                <p>The SOFTWARE PRODUCT is protected by copyright laws and international copyright treaties, as well as other intellectual property laws and treaties. The SOFTWARE PRODUCT is licensed (not sold) to you on the terms set out below.</p>\r\n" +
                "                <p>1. GRANT OF LICENCE.</p>\r\n" +
                "                <p>JALMEBEX grants to you on and subject to the terms and conditions of this agreement a non-exclusive, non-transferable licence to allow you to access and to use the SOFTWARE PRODUCT solely for your business purposes and as follows:</p>\r\n" +
                "                <p>(a) Installation and Use. </p>\r\n" +
                "                <p>JALMEBEX grants you the right to install and use copies of the SOFTWARE PRODUCT on any number of servers, personal computers and media on a single premises (e.g. single mine location or single business site) running a validly licensed copy of the operating system for which the SOFTWARE PRODUCT was designed.</p>\r\n" +
                "                <p>The hardware and software required to run this SOFTWARE PRODUCT is specified in the user manual.</p>\r\n" +
                "                <p>(b) Backup Copies. </p>\r\n" +
                "                <p>You may make copies of the SOFTWARE PRODUCT as may be necessary for backup and archival purposes.</p>\r\n" +
                "                <p>2. DESCRIPTION OF OTHER RIGHTS AND LIMITATIONS. </p>\r\n" +
                "                <p>(a) Maintenance of Copyright Notices.</p>\r\n" +
                "                <p>You must not remove or alter any copyright notices on any and all copies of the SOFTWARE PRODUCT.</p>\r\n" +
                "                <p>(b) Prohibition on Distribution and Tampering with the SOFTWARE PRODUCT</p>\r\n" +
                "                <p>You may not:</p>\r\n" +
                "                <p>i)  distribute registered copies of the SOFTWARE PRODUCT to third parties (evaluation versions available for download from the JALMEBEX website may be freely distributed); and/or</p>\r\n" +
                "                <p>ii) access all or any part of the SOFTWARE PRODUCT in order to build a product or service which competes with the SOFTWARE PRODUCT</p>\r\n" +
                "                <p>(c) Prohibition on Reverse Engineering, Decompilation, and Disassembly.</p>\r\n" +
                "                <p>You may not reverse engineer, decompile, or disassemble the SOFTWARE PRODUCT, except and only to the extent that such activity is expressly permitted by applicable law notwithstanding this limitation.</p>\r\n" +
                "                <p>(d) Rental.</p>\r\n" +
                "                <p>You may not rent, lease, or lend the SOFTWARE PRODUCT to any other individual or entity.</p>\r\n" +
                "                <p>(e) Support Services.</p>\r\n" +
                "                <p>JALMEBEX may provide you with support services related to the SOFTWARE PRODUCT ('SUPPORT SERVICES'). Any supplemental software code provided to you as part of the SUPPORT SERVICES shall be considered part of the SOFTWARE PRODUCT and subject to the terms and conditions of this EULA.</p>\r\n" +
                "                <p>(f) Authorised Users.</p>\r\n" +
                "                <p>Only Authorised Users on the Site may access the SOFTWARE PRODUCT. You may authorise as many employees as are appropriate to your business requirements to access the Software at the Site.</p>\r\n" +
                "                <p>You shall use reasonable endeavours to prevent any unauthorised access to, or use of, the SOFTWARE PRODUCT and notify JALMEBEX promptly of any such unauthorised access or use.</p>\r\n" +
                "                <p>(g) Rights under this EULA</p>\r\n" +
                "                <p>The rights provided under this EULA are granted to you only and shall not be considered granted to any subsidiary or holding company.</p>\r\n" +
                "                <p>3. TERMINATION</p>\r\n" +
                "                <p>Without prejudice to any other rights or remedies, JALMEBEX may, in its sole discretion, immediately terminate this EULA if you fail to comply with the terms and conditions of this EULA. In such event, you must destroy all copies of the SOFTWARE PRODUCT in your possession and confirm the same in writing to JALMEBEX.</p>\r\n" +
                "                <p>4. INTELLECTUAL PROPERTY RIGHTS</p>\r\n" +
                "                <p>In using the SOFTWARE PRODUCT, you accept and acknowledge that all intellectual property rights in the SOFTWARE PRODUCT (and any copies made of the SOFTWARE PRODUCT for whatever purpose) belong and shall belong to JALMEBEX, and you shall have no rights in or to the SOFTWARE PRODUCT other than the right to use it in accordance with the terms of this EULA.</p>\r\n" +
                "                <p>You acknowledge and accept that you have no right to have access to the SOFTWARE PRODUCT in source code form or in unlocked coding or with comments.</p>\r\n" +
                "                <p>5. WARRANTY</p>\r\n" +
                "                <p>IMPORTANT:  The SOFTWARE PRODUCT is not intended to be used as a stand-alone product. It is provided as one means of detecting strata movement and you should always rely on your own measures and validation before acting on the outputs of the SOFTWARE PRODUCT.</p>\r\n" +
                "                <p>JALMEBEX warrants that:</p>\r\n" +
                "                <p>a)  the SOFTWARE PRODUCT shall when properly used, perform substantially in accordance with the functions described in our user manual (providing that the SOFTWARE PRODUCT is properly used on the computer and with the operating system for which it was designed as outlined above) for a period of 90 days from the date of installation of the SOFTWARE PRODUCT (Warranty Period); and</p>\r\n" +
                "                <p>b)  it shall use reasonable skill and care in the provision any services supplied under this EULA.</p>\r\n" +
                "                <p>You acknowledge and accept that the SOFTWARE PRODUCT has not been designed to meet your individual business requirements and that it is your responsibility to ensure the SOFTWARE PRODUCT achieves its intended results.</p>\r\n" +
                "                <p>You acknowledge and agree that the SOFTWARE PRODUCT may not be free of bugs or errors, nor uninterrupted and that the existence of minor errors in the SOFTWARE PRODUCT shall not constitute a breach of this EULA.</p>\r\n" +
                "                <p>If, within the Warranty Period, you notify JALMEBEX in writing of any defect or fault in the SOFTWARE PRODUCT in consequence of which it fails to perform substantially in accordance with the functions described in the user manual, and such defect or fault does not result from you, or anyone acting under your authority, having amended the SOFTWARE PRODUCT or used it outside the terms of this EULA, for a purpose or in a context other than the purpose or context for which it was designed or in combination with any other software not provided by JALMEBEX, JALMEBEX shall, at JALMEBEX´s option, do one of the following:</p>\r\n" +
                "                <p>a)  repair the Software; or</p>\r\n" +
                "                <p>b)  replace the Software</p>\r\n" +
                "                <p>provided you provide all the information that may be necessary to assist JALMEBEX in resolving the defect or fault, including sufficient information to enable JALMEBEX to re-create the defect or fault.</p>\r\n" +
                "                <p>All other conditions, warranties or other terms which might have effect between the parties or be implied or incorporated into this licence or any collateral contract, whether by statute, common law or otherwise, are hereby excluded, including, without limitation, the implied conditions, warranties or other terms as to satisfactory quality, fitness for purpose or the use of reasonable skill and care.</p>\r\n" +
                "                <p>6. LIMITATION OF LIABILITY</p>\r\n" +
                "                <p>Except as expressly stated in this clause:</p>\r\n" +
                "                <p>a)  JALMEBEX´s liability, whether under this EULA or any collateral contract, for loss of or damage to your tangible property caused by the negligence of JALMEBEX, its officers, employees, contractors or agents, shall not exceed the Fee paid under the Licence Agreement.</p>\r\n" +
                "                <p>b)  JALMEBEX shall have no liability for any losses or damages which may be suffered by you (or any person claiming under or through you), whether  suffered directly or indirectly or are immediate or consequential arising in contract, tort, negligence or otherwise, which fall within the following categories:</p>\r\n" +
                "                <p>(i) special damage even though JALMEBEX was aware of the circumstances in which such special damage could arise;</p>\r\n" +
                "                <p>(ii) loss of profits, anticipated savings, business opportunity or goodwill; and</p>\r\n" +
                "                <p>(iii) loss of data.</p>\r\n" +
                "                <p>c)  the total liability of JALMEBEX, whether in contract, tort, negligence or otherwise and whether in connection with this licence or any collateral contract, shall in no circumstances exceed the Fee paid under the Licence Agreement and</p>\r\n" +
                "                <p>d)  you accept and acknowledge that no representations were made prior to entering into this EULA. You agree that, in entering into this EULA, you did not rely on any representations (whether written or oral) of any kind or of any person other than those expressly set out in this EULA. You shall have no remedy in respect of any representation (whether written or oral) made to you on which you relied in entering into this EULA and JALMEBEX shall have no liability otherwise than pursuant to the express terms of this EULA.</p>\r\n" +
                "                <p>The exclusions in this clause shall apply to the fullest extent permissible at law, but JALMEBEX does not exclude liability for death or personal injury caused by the negligence of JALMEBEX, its officers, employees, contractors or agents for fraud or any other liability which may not be excluded by law.</p>\r\n" +
                "                <p>7. LAW AND JURISDICTION</p>\r\n" +
                "                <p>This EULA, its subject matter or its formation (including non-contractual disputes or claims) shall be governed by and construed in accordance with English law and submitted to the exclusive jurisdiction of the English courts.</p></div></div></div></div>");
        }
    }
}
