/*
 * Starts the worker host with one hosted DataSynchronizerService, which gets the database
 * settings, the application folder, a single SharedLiteDbService and two configuration strings.
 */
using SylaTor.HubSynchronization.Service;
using SylaTor.HubSynchronization.WorkerService;
using SylaTor.HubSynchronization.WorkerService.Utility;

var builder = Host.CreateApplicationBuilder(args);
// Get returns null when the section is absent, and that null then reaches both constructors.
var databaseSettings = builder.Configuration.GetSection(nameof(DatabaseSettings)).Get<DatabaseSettings>();
var sharedDbService = new SharedLiteDbService(databaseSettings);
builder.Services.AddHostedService(services => new DataSynchronizerService(
    services.GetRequiredService<ILogger<DataSynchronizerService>>(),
    databaseSettings,
    AppContext.BaseDirectory,
    sharedDbService,
    builder.Configuration["StorageConnectionString"],
    builder.Configuration["ConnectivityUrl"]));
builder.Build().Run();
