/*
 * Builds and runs the generic host as a Windows service. A console Serilog logger is created first
 * so that startup failures are recorded. Storage, counter collection, the typed API client and the
 * Worker are then registered, and the host runs until it is stopped. Any startup exception is
 * logged as fatal and rethrown, and the log is flushed on every exit path.
 */
using System;
using OjX.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;

// Serilog 초기 부트스트랩 로거
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateLogger();

try
{
    // 환경 변수에서 잠재적인 런타임 환경 체크
    string env = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
        ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
        ?? "Production";
    
    Log.Information("=== BRIRETO.Service 초기화 시작 ===");
    Log.Information("환경: {Environment}", env);
    Log.Information("실행 경로: {Path}", AppContext.BaseDirectory);

    var builder = Host.CreateApplicationBuilder(args);

    // API 서버 주소
    var apiUrl = "https://printer-counter.example";
    Log.Information("API 서버 주소: {ApiUrl}", apiUrl);

    // Serilog 설정
    builder.Services.AddSerilog();
    builder.Services.AddWindowsService(options =>
    {
        options.ServiceName = "BRIRETO Counter Collection Service";
    });

    // 서비스 등록
    builder.Services.AddSingleton<IStorageService, StorageService>();
    builder.Services.AddSingleton<ICounterCollectionService, CounterCollectionService>();
    
    // Typed client registration: the Worker is a singleton hosted service, so the one
    // PrinterApiService it receives keeps the base URL that the Worker constructor sets.
    builder.Services.AddHttpClient<IPrinterApiService, PrinterApiService>();
    builder.Services.AddHttpClient();
    
    builder.Services.AddHostedService<BRIRETO.Service.Worker>();

    var host = builder.Build();

    Log.Information("BRIRETO.Service 시작");
    host.Run();
}
catch (Exception ex)
{
    Log.Fatal(ex, "BRIRETO.Service 시작 실패");
    throw;
}
finally
{
    Log.CloseAndFlush();
}
