#nullable disable

internal sealed partial class Peripheral
{
    private int Run()
    {
        // Input runs in the background, so a pending read of standard input never keeps the
        // process alive after the end.
        new System.Threading.Thread(Input) { IsBackground = true }.Start();
        // A failed start ends the run with the catch-all reason, so nothing is left waiting.
        StartAsync().ContinueWith(
            start => End("unavailable"),
            System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        ended.Wait();
        return exitCode;
    }
}
