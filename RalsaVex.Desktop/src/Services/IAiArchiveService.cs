/*
 * Contract for listing the AI data archives on offer and for downloading and installing a chosen
 * one, with progress reports and cancellation.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

public interface IAiArchiveService
{
    string TargetDir { get; }
    Task<List<AiDataArchive>> GetAvailableArchivesAsync(CancellationToken ct = default);
    Task DownloadAndInstallArchiveAsync(AiDataArchive archive, IProgress<DownloadProgress> progress, CancellationToken ct);
}
