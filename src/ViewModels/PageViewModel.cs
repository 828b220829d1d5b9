/*
 * Base for the app's pages: a fixed title and subtitle, plus IsBusy and ErrorMessage, which
 * RunAsync manages around each action.
 */
namespace Pelretia.Telemetry.ViewModels;

public abstract class PageViewModel : ObservableObject
{
    bool _isBusy;
    string? _errorMessage;

    protected PageViewModel(string title, string subtitle)
    {
        Title = title;
        Subtitle = subtitle;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public bool IsBusy { get => _isBusy; protected set => SetProperty(ref _isBusy, value); }
    public string? ErrorMessage { get => _errorMessage; protected set => SetProperty(ref _errorMessage, value); }

    public abstract Task RefreshAsync();

    protected async Task RunAsync(Func<Task> action)
    {
        // A call made while busy is dropped, not queued; its task completes at once without
        // running the action.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            // Any exception becomes the shown message instead of reaching the caller.
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
