/*
 * Runs CliApp on the console streams through CliProcess, returning its exit code.
 */
using ElsaLor.Cli;
using ElsaLor.Cli.Observability;

return await CliProcess.RunAsync(Environment.GetEnvironmentVariable,
    () => CliApp.RunAsync(args, Console.In, Console.Out, Console.Error));
