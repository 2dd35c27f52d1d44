/*
 * AsyncCommand's rule of one run at a time, with runs that the test holds open.
 */
using FenriVan.Desktop;
using Xunit;

namespace FenriVan.Tests;

public class AsyncCommandTests
{
    [Fact]
    public async Task ARepeatGoesToOnRepeatOrIsDisabled()
    {
        var hold = new TaskCompletionSource();
        var runs = 0;
        var repeats = 0;
        var withRepeat = new AsyncCommand(() => { runs++; return hold.Task; }, _ => { }, () => repeats++);
        var withoutRepeat = new AsyncCommand(() => hold.Task, _ => { });
        var ended = new TaskCompletionSource();
        withoutRepeat.CanExecuteChanged += (_, _) => { if (withoutRepeat.CanExecute(null)) ended.TrySetResult(); };

        withRepeat.Execute(null);
        withRepeat.Execute(null);
        withoutRepeat.Execute(null);

        Assert.Equal((1, 1), (runs, repeats));
        Assert.True(withRepeat.CanExecute(null));
        Assert.False(withoutRepeat.CanExecute(null));
        hold.SetResult();
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(withoutRepeat.CanExecute(null));
    }

    [Fact]
    public void AFailureGoesToOnErrorAndEndsTheRun()
    {
        Exception? reported = null;
        var command = new AsyncCommand(() => throw new IOException("panne"), error => reported = error);

        command.Execute(null);

        Assert.Equal("panne", reported?.Message);
        Assert.True(command.CanExecute(null));
    }
}
