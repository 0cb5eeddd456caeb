/*
 * Builds a generic host that can run as a Windows service and registers the certificate, IIS, ACME
 * and settings services as singletons, so the worker and every service share one instance of each
 * for the process lifetime. The hosted worker then drives renewal until the host stops.
 */
using IisCertManager.Core.Services;
using IisCertManager.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "IIS Cert Manager";
});

builder.Services.AddSingleton<AppPaths>();
builder.Services.AddSingleton<SecretProtector>();
builder.Services.AddSingleton<SettingsRepository>();
builder.Services.AddSingleton<CertificateStoreService>();
builder.Services.AddSingleton<IisDiscoveryService>();
builder.Services.AddSingleton<IisCertificateInstaller>();
builder.Services.AddSingleton<ZeroSslApiClient>();
builder.Services.AddSingleton<AcmeCertificateManager>();
builder.Services.AddSingleton<RenewalService>();
builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();
