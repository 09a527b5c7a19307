/*
 * Checks the machine for an active VPN and prints its interfaces and clients. Then runs the
 * diagnostic in quick or extended mode, where Ctrl+C stops it and the console shows progress.
 * Saves the report as indented camelCase JSON in a timestamped file in the working directory and,
 * with --upload, also sends it.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using FenviRa;

// Запуск: FenviRa [quick|extended] [--upload]; без режима — quick.
var extended = args.Contains("extended");
var upload = args.Contains("--upload");

var vpn = DiagnosticRunner.DetectVpn();
Console.WriteLine($"VPN: {(vpn.VpnActive ? "активен" : "не обнаружен")}; тип подключения: {vpn.ConnectionType}");
Console.WriteLine($"VPN-интерфейсы: {(vpn.Interfaces.Count > 0 ? string.Join(", ", vpn.Interfaces) : "нет")}");
Console.WriteLine($"VPN-клиенты: {(vpn.Clients.Count > 0 ? string.Join(", ", vpn.Clients) : "нет")}");

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Keeps the process alive after Ctrl+C so the runner can stop and its partial report is still
    // saved.
    e.Cancel = true;
    stop.Cancel();
};

var lastProgress = -1;
var report = await new DiagnosticRunner().RunAsync(extended, stop.Token, Console.WriteLine, value =>
{
    // The runner may report the same percentage more than once, so only changes are printed.
    if (value == lastProgress) return;
    lastProgress = value;
    Console.WriteLine($"Прогресс: {value}%");
});

var json = JsonSerializer.Serialize(report, new JsonSerializerOptions
{
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
});
var path = Path.GetFullPath($"fenvira-report-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
await File.WriteAllTextAsync(path, json);
Console.WriteLine($"Отчёт: {path}; статус: {report.Summary.Status}");

if (upload)
{
    // Uses CancellationToken.None because stop may already be cancelled, and the upload should
    // still go through.
    var (ok, detail) = await DiagnosticRunner.UploadAsync(json, CancellationToken.None);
    Console.WriteLine($"Отправка отчёта: {(ok ? "принят" : "ошибка")}; {detail}");
}
