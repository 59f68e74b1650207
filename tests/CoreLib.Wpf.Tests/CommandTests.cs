using CoreLib.Wpf.Domain;

namespace CoreLib.Wpf.Tests;

public class CommandTests
{
    [Fact]
    public void AnotherCommand_executes_with_the_parameter_and_asks_canExecute()
    {
        object? got = null;
        var command = new AnotherCommandImplementation(p => got = p, p => p is int);

        command.Execute(5);

        Assert.Equal((5, true, false), (got, command.CanExecute(1), command.CanExecute("x")));
    }

    [Fact]
    public async Task AsyncCommand_cannot_execute_while_running()
    {
        var gate = new TaskCompletionSource();
        var runs = 0;
        var command = new AsyncAnotherCommandImplementation(async _ => { runs++; await gate.Task; });

        // The gate holds the first run open. While it runs, CanExecute is false and a second
        // ExecuteAsync does not call the delegate, so runs stays 1.
        var first = command.ExecuteAsync(null);
        var duringRun = command.CanExecute(null);
        await command.ExecuteAsync(null);
        gate.SetResult();
        await first;

        Assert.Equal((false, true, 1), (duringRun, command.CanExecute(null), runs));
    }

    [Fact]
    public async Task AsyncCommand_is_executable_again_after_a_failed_run()
    {
        var command = new AsyncAnotherCommandImplementation(_ => Task.FromException(new InvalidOperationException()));

        // A failed run must still clear the running state.
        await Assert.ThrowsAsync<InvalidOperationException>(() => command.ExecuteAsync(null));

        Assert.True(command.CanExecute(null));
    }

    [Fact]
    public void AsyncCommand_uses_canExecute_when_idle()
    {
        // When idle, CanExecute defers to the given predicate.
        var command = new AsyncAnotherCommandImplementation(_ => Task.CompletedTask, p => p is null);

        Assert.Equal((true, false), (command.CanExecute(null), command.CanExecute(1)));
    }
}
