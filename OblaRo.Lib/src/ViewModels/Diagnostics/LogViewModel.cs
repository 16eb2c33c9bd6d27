using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// View model for displaying log messages.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ILogViewModel))]
public class LogViewModel : DockableViewModelBase, ILogViewModel
{
    // Constructors.
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="LogViewModel"/> class.
    /// </summary>
    /// <param name="logger">The application's log manager.</param>
    public LogViewModel(ILogger logger, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // The instance is registered as a single instance, so these lists are created once and
        // reused each time the view appears.
        this.Logger = logger;
        this.DisplayName = "Log";
        this.SelectedMessages = [];
        this.Messages = [];

        // Enable view synchronization.
        this.SetViewSynchronizationEnabled(this.SelectedMessages, true);
        // Both lists are synchronized with the view, so the bound list and selection follow the
        // changes made here.
        this.SetViewSynchronizationEnabled(this.Messages, true);
    }

    #endregion

    // View events.
    #region View events

    /// <summary>
    /// Called when the view appears.
    /// </summary>
    protected override void OnViewAppeared()
    {
        // Call the base method.
        base.OnViewAppeared();

        // Add event handlers.
        OblaRoContext.AppSettings.Diagnostics.LogViewLevels.ItemsChanged += this.HandleLogViewLevelsChanged;
        OblaRoContext.AppSettings.Diagnostics.PropertyChanged += this.HandleDiagnosticSettingsPropertyChanged;
        // The handlers are attached before the refresh, so settings or log changes that happen
        // while the view is shown keep the flags and list current. The flags only follow the
        // settings while subscribed, so the refresh re-reads them on every appearance.
        this.SelectedMessages.ItemsChanged += this.HandleSelectedMessagesChanged;
        this.Logger.MessageCountChanged += this.HandleMessagesChanged;

        // Refresh.
        this.RefreshLogViewLevels();
        this.RefreshMessages();
    }

    /// <summary>
    /// Called when the view disappears.
    /// </summary>
    protected override void OnViewDisappeared()
    {
        // Remove event handlers.
        this.SelectedMessages.ItemsChanged -= this.HandleSelectedMessagesChanged;
        // The handlers are detached before the cleanup below, so clearing SelectedMessages does
        // not run the selection handler. Neither the settings nor the log manager reaches this
        // instance while the view is hidden.
        OblaRoContext.AppSettings.Diagnostics.LogViewLevels.ItemsChanged -= this.HandleLogViewLevelsChanged;
        OblaRoContext.AppSettings.Diagnostics.PropertyChanged -= this.HandleDiagnosticSettingsPropertyChanged;
        this.Logger.MessageCountChanged -= this.HandleMessagesChanged;

        // Cleanup.
        this.RefreshMessages(true);

        // Call the base method.
        base.OnViewDisappeared();
    }

    #endregion

    // Logger events.
    #region Logger events

    /// <summary>
    /// Called when the log manager's <see cref="ILogger.MessageCountChanged"/> event is raised.
    /// </summary>
    private void HandleMessagesChanged(object? sender, EventArgs e) => this.RefreshMessages();

    #endregion

    // Settings events.
    #region Settings events

    /// <summary>
    /// Called when the <see cref="Settings.Diagnostics.LogViewLevels"/> collection's
    /// <see cref="ObservableList{T}.ItemsChanged"/> event is raised.
    /// </summary>
    private void HandleLogViewLevelsChanged(object? sender, CollectionChangeEventArgs<LogLevel> e) => this.RefreshLogViewLevels();

    /// <summary>
    /// Called when the <see cref="SelectedMessages"/> collection's <see cref="ObservableList{T}.ItemsChanged"/> event
    /// is raised.
    /// </summary>
    private void HandleSelectedMessagesChanged(object? sender, CollectionChangeEventArgs<LogMessage> e) => this.HasAnySelectedMessages = this.SelectedMessages.Any();

    /// <summary>
    /// Called when the diagnostic settings' <see cref="INotifyPropertyChanged.PropertyChanged"/> event is raised.
    /// </summary>
    private void HandleDiagnosticSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // React to changes.
        if (e.PropertyName == nameof(DiagnosticSettings.LogLevel))
        {
            // The six notifications are raised inside one suspension scope, so bindings get them
            // as a batch rather than one by one.
            using (this.BeginNotifySuspensionScope(false))
            {
                this.OnPropertyChanged(nameof(this.IsDiagnosticEnabled));
                this.OnPropertyChanged(nameof(this.IsWarningEnabled));
                this.OnPropertyChanged(nameof(this.IsErrorEnabled));
                this.OnPropertyChanged(nameof(this.IsDiagnosticVisible));
                this.OnPropertyChanged(nameof(this.IsWarningVisible));
                this.OnPropertyChanged(nameof(this.IsErrorVisible));
            }
        }

        // Refresh.
        this.RefreshMessages();
    }

    #endregion

    // Properties.
    #region Properties

    /// <summary>
    /// Gets the application's log manager.
    /// </summary>
    protected ILogger Logger { get; }

    /// <summary>
    /// Gets a collection of visible log messages.
    /// </summary>
    public ObservableList<LogMessage> Messages { get; }

    /// <summary>
    /// Gets a collection of selected log messages.
    /// </summary>
    public ObservableList<LogMessage> SelectedMessages { get; }

    /// <summary>
    /// Gets a flag indicating whether any visible log messages exist.
    /// </summary>
    public bool HasAnyMessages
    {
        get => _hasAnyMessages;
        private set => this.Notifier.SetProperty(ref _hasAnyMessages, value);
    }
    private bool _hasAnyMessages = false;

    /// <summary>
    /// Gets a flag indicating whether any selected log messages exist.
    /// </summary>
    public bool HasAnySelectedMessages
    {
        get => _hasAnySelectedMessages;
        private set => this.Notifier.SetProperty(ref _hasAnySelectedMessages, value);
    }
    private bool _hasAnySelectedMessages = false;

    #endregion

    // Log level properties.
    #region Log level properties

    /// <summary>
    /// Gets or sets a flag indicating whether diagnostic messages are visible.
    /// </summary>
    public bool IsDiagnosticVisible
    {
        // The stored flag is combined with the enabled flag. Because IsDiagnosticEnabled is always
        // true, this returns the stored flag as it is.
        get { return _isDiagnosticVisible && IsDiagnosticEnabled; }
        private set
        {
            if (SetLogViewLevel(LogLevel.Information, ref _isDiagnosticVisible, value))
            {
                this.OnPropertyChanged();
            }
        }
    }
    private bool _isDiagnosticVisible = false;

    /// <summary>
    /// Gets or sets a flag indicating whether warning messages are visible.
    /// </summary>
    public bool IsWarningVisible
    {
        get { return _isWarningVisible && IsWarningEnabled; }
        private set
        {
            if (SetLogViewLevel(LogLevel.Warning, ref _isWarningVisible, value))
            {
                this.OnPropertyChanged();
            }
        }
    }
    private bool _isWarningVisible = false;

    /// <summary>
    /// Gets or sets a flag indicating whether error messages are visible.
    /// </summary>
    public bool IsErrorVisible
    {
        get { return _isErrorVisible && IsErrorEnabled; }
        private set
        {
            if (SetLogViewLevel(LogLevel.Error, ref _isErrorVisible, value))
            {
                this.OnPropertyChanged();
            }
        }
    }
    private bool _isErrorVisible = false;

    /// <summary>
    /// Gets a flag indicating whether diagnostic log messages can be displayed.
    /// </summary>
    public bool IsDiagnosticEnabled => true;

    /// <summary>
    /// Gets a flag indicating whether warning log messages can be displayed.
    /// </summary>
    public bool IsWarningEnabled => true;

    /// <summary>
    /// Gets a flag indicating whether error log messages can be displayed.
    /// </summary>
    public bool IsErrorEnabled => true;

    #endregion

    // Methods.
    #region Methods

    /// <summary>
    /// Logs a test message.
    /// </summary>
    /// <param name="level">The log level.</param>
    public void LogMessage(LogLevel level) => Log.Message("This is a test message.", "Test", level);

    /// <summary>
    /// Toggles a filter.
    /// </summary>
    /// <param name="level">The log filter to toggle.</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void ToggleFilter(LogLevel level)
    {
        // Toggle.
        switch (level)
        {
            // The current value comes from the getter, which includes the enabled flag, so the
            // toggle inverts what the view shows.
            case LogLevel.Information:
                this.IsDiagnosticVisible = !this.IsDiagnosticVisible;
                break;

            case LogLevel.Warning:
                this.IsWarningVisible = !this.IsWarningVisible;
                break;

            case LogLevel.Error:
                this.IsErrorVisible = !this.IsErrorVisible;
                break;

            default:
                // Only the three displayed levels can be toggled. Any other LogLevel value throws
                // before the messages are refreshed.
                throw new ArgumentOutOfRangeException(nameof(level), level, null);
        }

        // Refresh messages.
        this.RefreshMessages();
    }

    /// <summary>
    /// Shows all log messages.
    /// </summary>
    public void ShowAll()
    {
        // Show all.
        this.IsDiagnosticVisible = this.IsWarningVisible = this.IsErrorVisible = true;

        // Refresh messages.
        this.RefreshMessages();
    }

    /// <summary>
    /// Shows only error log messages.
    /// </summary>
    public void ShowErrors()
    {
        // Show errors.
        this.IsDiagnosticVisible = this.IsWarningVisible = false;
        // Each assignment goes through the setter, so the chosen filters are written to the
        // settings list and persist.
        this.IsErrorVisible = true;

        // Refresh messages.
        this.RefreshMessages();
    }

    /// <summary>
    /// Copies the selected messages to the clipboard.
    /// </summary>
    public void CopyMessage()
    {
        // Copy message.
        try
        {
            // With nothing selected, the clipboard is left unchanged. Lines are joined without a
            // trailing newline.
            if (this.SelectedMessages.Any())
            {
                // Copy selected messages.
                var text = string.Join(Str.Nl, this.SelectedMessages.Select(m => m.ToString(true)));
                // Clipboard failures are passed to Log.Handle instead of propagating to the view.
                this.ViewModelContext.Clipboard.Set(text);
            }
        }
        catch (Exception e) { Log.Handle(e); }
    }

    /// <summary>
    /// Clears the log messages.
    /// </summary>
    public void ClearMessages() => this.Logger.Clear();

    /// <summary>
    /// Copies all messages to the clipboard.
    /// </summary>
    public void CopyAllMessages()
    {
        // Copy all messages.
        try
        {
            // Build message string.
            var sb = new StringBuilder();

            // Add messages.
            foreach (var message in this.Messages)
            {
                // AppendLine ends every line with a newline, so the text has a trailing one. With
                // an empty list the clipboard is set to an empty string and the toast is still
                // shown.
                _ = sb.AppendLine(message.ToString(true));
            }

            // Set clipboard text.
            this.ViewModelContext.Clipboard.Set(sb.ToString());

            // Show toast.
            this.ViewModelContext.AppMessenger.Notify("All messages have been copied to the clipboard.");
        }
        catch (Exception e) { Log.Handle(e); }
    }

    #endregion

    // Helpers.
    #region Helpers

    /// <summary>
    /// Refreshes the diagnostic visibility.
    /// </summary>
    protected void RefreshLogViewLevels()
    {
        // Get the current log levels.
        var logLevels = OblaRoContext.AppSettings.Diagnostics.LogViewLevels;

        // Refresh.
        _isDiagnosticVisible = logLevels.Contains(LogLevel.Information);
        // The fields are assigned directly, not through the setters, so reloading from settings
        // never writes back to the settings list. That would raise ItemsChanged again and call
        // back into this method.
        _isWarningVisible = logLevels.Contains(LogLevel.Warning);
        _isErrorVisible = logLevels.Contains(LogLevel.Error);
    }

    /// <summary>
    /// Reloads log messages from the log manager.
    /// </summary>
    protected void RefreshMessages(bool removeAll = false)
    {
        // Check for cleanup.
        if (removeAll)
        {
            // The cleanup path empties both lists and returns early. It does not reload from the
            // log manager or update HasAnyMessages.
            this.Messages.Clear();
            this.SelectedMessages.Clear();
            return;
        }

        // Get log messages.
        var filteredMessages = this.Logger.GetMessages()
            .Where(m =>
                (this.IsDiagnosticVisible && m.Level == LogLevel.Information) ||
                (this.IsWarningVisible && m.Level == LogLevel.Warning) ||
                (this.IsErrorVisible && m.Level == LogLevel.Error))
            .ToReadOnly();

        // Clear and set messages.
        _ = this.Messages.SetItems(filteredMessages);
        // This is computed from the list after SetItems, so it reflects the filtered messages, not
        // the full log. For example, 5 logged warnings with warnings hidden give false.
        this.HasAnyMessages = this.Messages.Any();

        // Clear selections.
        this.SelectedMessages.Clear();
    }

    /// <summary>
    /// Sets the log view level display flags.
    /// </summary>
    /// <param name="level">The log level to update.</param>
    /// <param name="property">The property storage field.</param>
    /// <param name="visible">If <see langword="true"/>, the log level should be displayed.</param>
    /// <returns><see langword="true"/> if the property was changed.</returns>
    protected bool SetLogViewLevel(LogLevel level, ref bool property, bool visible)
    {
        // Add or remove.
        var logLevels = OblaRoContext.AppSettings.Diagnostics.LogViewLevels;
        // Adding only when absent keeps each level at most once in the settings list. Removal uses
        // RemoveAll, so every copy goes even if the list holds duplicates. Either write raises the
        // list's ItemsChanged event, and while the view is shown that reloads all three flags from
        // the list.
        if (visible && !logLevels.Contains(level))
        {
            property = true;
            logLevels.Add(level);
        }
        else if (!visible && logLevels.Contains(level))
        {
            property = false;
            _ = logLevels.RemoveAll(level);
        }

        return true;
    }

    /// <summary>
    /// Gets the visibility of the specified log level.
    /// </summary>
    /// <param name="level">The log level to check.</param>
    /// <returns><see langword="true"/> if the specified log level is visible.</returns>
    protected bool GetLogViewLevel(LogLevel level) => OblaRoContext.AppSettings.Diagnostics.LogViewLevels.Contains(level);

    #endregion
}
