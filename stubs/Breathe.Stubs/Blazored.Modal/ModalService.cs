// Stand-in for the Blazored.Modal package, which no registry here serves.
// Only the members the pages call: IModalService.Show, ModalResult, ModalParameters, ModalOptions,
// the cascaded BlazoredModalInstance, and the BlazoredModal container that shows open modals.
using Blazored.Modal;
using Microsoft.AspNetCore.Components;

namespace Blazored.Modal.Services
{
    public interface IModalService
    {
        IModalReference Show<T>(string title) where T : IComponent;
        IModalReference Show<T>(string title, ModalParameters parameters) where T : IComponent;
        IModalReference Show<T>(string title, ModalParameters parameters, ModalOptions options) where T : IComponent;
    }

    public interface IModalReference
    {
        Task<ModalResult> Result { get; }
    }

    public class ModalResult
    {
        public object? Data { get; private init; }
        public bool Cancelled { get; private init; }

        public static ModalResult Ok(object data) => new() { Data = data };
        public static ModalResult Cancel() => new() { Cancelled = true };
    }

    public class ModalService : IModalService
    {
        /// <summary>Raised when a modal opens or closes; the BlazoredModal container listens.</summary>
        internal event Action? Changed;

        internal List<BlazoredModalInstance> Open { get; } = new();

        public IModalReference Show<T>(string title) where T : IComponent => Show<T>(title, new ModalParameters(), new ModalOptions());

        public IModalReference Show<T>(string title, ModalParameters parameters) where T : IComponent => Show<T>(title, parameters, new ModalOptions());

        public IModalReference Show<T>(string title, ModalParameters parameters, ModalOptions options) where T : IComponent
        {
            var instance = new BlazoredModalInstance(typeof(T), title, parameters, options, Close);
            Open.Add(instance);
            Changed?.Invoke();
            return instance;
        }

        private void Close(BlazoredModalInstance instance)
        {
            Open.Remove(instance);
            Changed?.Invoke();
        }
    }
}

namespace Blazored.Modal
{
    using Blazored.Modal.Services;

    /// <summary>
    /// This stub defines only None; the library's ModalAnimationType also has an animated value.
    /// </summary>
    public enum ModalAnimationType
    {
        None
    }

    /// <summary>
    /// This stub defines only Large; the library's ModalSize also has other sizes such as Small and
    /// Medium.
    /// </summary>
    public enum ModalSize
    {
        Large
    }

    public class ModalOptions
    {
        public bool? HideCloseButton { get; set; }
        public bool? DisableBackgroundCancel { get; set; }
        public ModalAnimationType? AnimationType { get; set; }
        public ModalSize? Size { get; set; }
    }

    /// <summary>Values for the shown component's parameters, by parameter name.</summary>
    public class ModalParameters
    {
        internal Dictionary<string, object?> Values { get; } = new();

        public void Add(string parameterName, object? value) => Values[parameterName] = value;
    }

    /// <summary>One open modal; cascaded to the component it shows.</summary>
    public class BlazoredModalInstance : IModalReference
    {
        private readonly TaskCompletionSource<ModalResult> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Action<BlazoredModalInstance> _close;

        internal BlazoredModalInstance(Type componentType, string title, ModalParameters parameters, ModalOptions options,
            Action<BlazoredModalInstance> close)
        {
            ComponentType = componentType;
            Title = title;
            Parameters = parameters;
            Options = options;
            _close = close;
        }

        internal Type ComponentType { get; }
        internal string Title { get; }
        internal ModalParameters Parameters { get; }
        internal ModalOptions Options { get; }

        public Task<ModalResult> Result => _result.Task;

        public Task CloseAsync(ModalResult result)
        {
            _close(this);
            _result.TrySetResult(result);
            return Task.CompletedTask;
        }

        public Task CancelAsync() => CloseAsync(ModalResult.Cancel());
    }
}
