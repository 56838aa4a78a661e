using Uplink.Core;

// A Windows service named Uplink on Windows, a console program elsewhere (stopped with Ctrl+C).
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "Uplink");
builder.Services.AddHostedService<RecorderService>();
builder.Build().Run();

/// <summary>Runs the recorder all the time, until the service is stopped.</summary>
sealed class RecorderService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.Factory.StartNew(() => new Recorder("service").Run(stoppingToken), TaskCreationOptions.LongRunning);
}
