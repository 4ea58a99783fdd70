/*
 * Holds the binding plumbing for the main window and its view model. ObservableObject raises
 * PropertyChanged only when a value really changes, and RelayCommand adapts plain delegates to
 * WPF's ICommand. MainViewModel exposes a memory count, a storage label and a collector status
 * string for binding. It opens the add and palette windows owned by the main window and forwards
 * navigation keys through an event. RefreshCounts has to run again after the repository changes,
 * because nothing here watches the store.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Torveto.Views;

namespace Torveto.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Compares with the default equality comparer, so assigning an equal value returns false and
    /// raises no event. The property name is filled in from the caller by CallerMemberName.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Wraps the parameterless delegates so the command parameter is ignored. A null canExecute
    /// stays null, which makes CanExecute return true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    /// <summary>
    /// Handlers are passed straight to CommandManager.RequerySuggested, so WPF re-queries
    /// CanExecute on its own triggers; this class never raises the event itself.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

public class MainViewModel : ObservableObject
{
    private int _libraryCount;
    public int LibraryCount
    {
        get => _libraryCount;
        set => Set(ref _libraryCount, value);
    }

    private string _storageLabel = "私密保存";
    public string StorageLabel
    {
        get => _storageLabel;
        set => Set(ref _storageLabel, value);
    }

    private string _collectorStatus = "采集未启动";
    public string CollectorStatus
    {
        get => _collectorStatus;
        set => Set(ref _collectorStatus, value);
    }

    public event Action<string>? NavigateRequested;

    /// <summary>
    /// Each read of these properties builds a new RelayCommand bound to the method below.
    /// </summary>
    public ICommand OpenAddCmd => new RelayCommand(OpenAdd);
    public ICommand OpenPaletteCmd => new RelayCommand(OpenPalette);

    public void OpenAdd()
    {
        var win = new AddMemoryWindow { Owner = Application.Current.MainWindow };
        // ShowDialog blocks until the window closes. Counts are reloaded only when the dialog
        // result is true, not on cancel or close.
        var ok = win.ShowDialog() == true;
        if (ok) RefreshCounts();
    }

    public void OpenPalette()
    {
        var win = new PaletteWindow { Owner = Application.Current.MainWindow };
        // Show returns at once, so the palette stays modeless beside the main window.
        win.Show();
    }

    public void RefreshCounts()
    {
        LibraryCount = App.Memory.Repo.Count();
        var todos = App.Memory.Repo.CountWithTodo();
        StorageLabel = todos > 0
            ? $"{LibraryCount} 条记忆 · {todos} 项待办"
            : $"{LibraryCount} 条记忆";
    }

    /// <summary>
    /// All the work is synchronous; a completed task is returned so callers can still await it.
    /// </summary>
    public Task RefreshAsync()
    {
        RefreshCounts();
        var config = App.Config;
        CollectorStatus = config.AutoCollect
            ? $"自动采集每 {config.CollectIntervalMinutes} 分钟"
            : "自动采集已关闭";
        return Task.CompletedTask;
    }

    /// <summary>
    /// With no subscriber the key is dropped silently.
    /// </summary>
    public void Navigate(string key) => NavigateRequested?.Invoke(key);
}
