// Host stand-in: the timeline editor wizard's model and the UI helpers that the wizard pages call.
// Plain types that need no WPF; the pages are registered and followed through the code, not run.
using System.ComponentModel;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Views
{
    /// <summary>What the timeline editor wizard edits: the timeline being edited, or none when one is added.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline? EditedTimeline { get; set; }

        public void AddTimeline(Timeline timeline)
        {
        }

        public void UpdateTimeline(Timeline timeline)
        {
        }
    }

    /// <summary>A page of a wizard over the state <typeparamref name="TState"/>.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : new()
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action<MessageButtons>? CloseRequested;

        public string? Name { get; set; }
        public string? HelpTopic { get; set; }
        public TState State { get; set; } = new();
        public object? WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set
            {
                _showCancelButton = value;
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState>? GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>The host's dialogs; here they go to the log.</summary>
    public static class ViewHelper
    {
        public static void ShowError(object? owner, Exception? exception)
        {
            if (exception != null)
                ApplicationLog.WriteError(exception);
        }

        public static MessageButtons ShowMessage(object? owner, string message, string caption, MessageButtons buttons)
        {
            ApplicationLog.WriteInfo(caption + ": " + message);
            return buttons;
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute)
    {
        public bool CanExecute { get; set; } = true;

        public void Execute()
        {
            if (CanExecute)
                execute();
        }
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's translations; the stand-in has none and gives each key back.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Client.Shared.Utils
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => Finkit.ManicTime.Common.Localization.Translation.Current[key];
    }
}

namespace Finkit.ManicTime.Common
{
    /// <summary>Help pages of the host's web site.</summary>
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/timelines/office-calendar";
        public const string HelpAddGoogleTimeline = "help/timelines/google-calendar";
        public const string HelpAddOutlookTimeline = "help/timelines/outlook-calendar";
        public const string AuthenticationIssues = "help/timelines/authentication";
    }
}
