/*
 * Provides a base class for raising property-change notifications and two ICommand
 * implementations, one synchronous and one that runs an async delegate.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Lornelix.Windows;

public abstract class Observable:INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
    /// <summary>
    /// Returns false and raises nothing when the new value equals the old one under the type's
    /// default equality.
    /// </summary>
    protected bool Set<T>(ref T field,T value,[CallerMemberName] string? name=null)
    {
        if(EqualityComparer<T>.Default.Equals(field,value))return false;
        field=value;Changed(name);return true;
    }
}

public sealed class RelayCommand:ICommand
{
    private readonly Action _action; private readonly Func<bool>? _can;
    public RelayCommand(Action action,Func<bool>? can=null){_action=action;_can=can;}
    /// <summary>
    /// Subscriptions go to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own
    /// input events instead of this command raising anything.
    /// </summary>
    public event EventHandler? CanExecuteChanged{add=>CommandManager.RequerySuggested+=value;remove=>CommandManager.RequerySuggested-=value;}
    public bool CanExecute(object? parameter)=>_can?.Invoke()??true;
    public void Execute(object? parameter)=>_action();
}

public sealed class AsyncCommand:ICommand
{
    private readonly Func<Task> _action; private readonly Action<Exception> _error; private bool _busy;
    public AsyncCommand(Func<Task> action,Action<Exception> error){_action=action;_error=error;}
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter)=>!_busy;
    /// <summary>
    /// Repeat calls are ignored while one run is active; CanExecuteChanged fires at the start and
    /// end so bound controls disable and re-enable. Cancellation is swallowed, and any other error
    /// goes to the callback given in the constructor.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if(_busy)return;
        _busy=true;CanExecuteChanged?.Invoke(this,EventArgs.Empty);
        try{await _action();}
        catch(OperationCanceledException){}
        catch(Exception ex){_error(ex);}
        finally{_busy=false;CanExecuteChanged?.Invoke(this,EventArgs.Empty);}
    }
}
