/*
 * Builds and runs the generic host for the service. A mode check runs first, then the host
 * registers logging, Windows service support, shared singletons, typed HTTP clients with
 * per-client timeouts and the background workers. Run then blocks until shutdown.
 */
using DalsaBex.Service;
using DalsaBex.Service.DFe;
using DalsaBex.Service.Fusion;
using DalsaBex.Service.Fusion.Food99;
using DalsaBex.Service.Fusion.Ifood;
using Microsoft.Extensions.Configuration;

// Runs before the builder exists, so it finishes ahead of any configuration read or service
// construction.
ModeTransitionService.VerificarEAplicar();

var builder = Host.CreateApplicationBuilder(args);

builder.Logging.AddProvider(new FileLoggerProvider());

// Suporta execução como Windows Service
builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "DalsaBex.Service";
});

// Each singleton is one shared instance per process for every consumer, including the typed
// clients and hosted services below.
builder.Services.AddSingleton<HashService>();
builder.Services.AddSingleton<ModoInstalacaoService>();
builder.Services.AddSingleton<OpenConfigService>();
builder.Services.AddSingleton<OpenDatabaseBackupService>();
builder.Services.AddSingleton<EmpresaService>();
builder.Services.AddSingleton<FilaService>();
builder.Services.AddSingleton<ConfigService>();
builder.Services.AddSingleton<InstalacaoService>();
builder.Services.AddSingleton<CloudClientSettingsService>();
builder.Services.AddSingleton<FusionRepository>();
builder.Services.AddSingleton<FusionRuntimeState>();
builder.Services.AddSingleton<DFeCertificateService>();
builder.Services.AddSingleton<DFeRepository>();
builder.Services.AddSingleton<DFeSefazClient>();
builder.Services.AddSingleton<DFeService>();
builder.Services.AddSingleton<DFeCommandProcessor>();
// Each typed client gets its HttpClient from the factory with the timeout set here, so a slower
// request fails with a timeout.
builder.Services.AddHttpClient<IfoodAuthService>(c => c.Timeout = TimeSpan.FromSeconds(20));
builder.Services.AddHttpClient<IfoodApiClient>(c => c.Timeout = TimeSpan.FromSeconds(20));
// Registered as singletons rather than hosted services, so the host does not start them on its
// own.
builder.Services.AddSingleton<IfoodWorker>();
builder.Services.AddHttpClient<Food99AuthService>(c => c.Timeout = TimeSpan.FromSeconds(20));
builder.Services.AddHttpClient<Food99QueueClient>(c => c.Timeout = TimeSpan.FromSeconds(15));
// TrimEnd followed by "/" leaves exactly one trailing slash, so relative request paths append to
// the configured base. A setting ending in "//" still ends with a single slash.
builder.Services.AddHttpClient<Food99ApiClient>(c => { c.Timeout = TimeSpan.FromSeconds(20); c.BaseAddress = new Uri((builder.Configuration["DalsaBex:Food99ApiUrl"] ?? "https://openapi.99food.com").TrimEnd('/') + "/"); });
builder.Services.AddSingleton<Food99Worker>();
builder.Services.AddHttpClient<AtivacaoService>(c => c.Timeout = TimeSpan.FromSeconds(30));
builder.Services.AddHttpClient<CloudUploadService>(c => c.Timeout = TimeSpan.FromMinutes(30));
builder.Services.AddHttpClient<PlanoService>(c => c.Timeout = TimeSpan.FromSeconds(30));
// The host starts hosted services in registration order, so DFeSchemaStartupWorker starts before
// the workers after it.
builder.Services.AddHostedService<DFeSchemaStartupWorker>();
builder.Services.AddHostedService<CloudCommandWorker>();
builder.Services.AddHostedService<Food99TokenMaintenanceWorker>();
builder.Services.AddHostedService<FusionWorker>();
builder.Services.AddHostedService<HealthWatchdogService>();
builder.Services.AddHostedService<AutoBackupService>();
builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();
