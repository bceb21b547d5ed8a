/*
 * Handles the Excel data-sheet workflow. A GET returns the blank workbook as an .xlsx download,
 * another GET lists past uploads, and two POSTs accept a multipart file for preview or import.
 * Both POSTs run the same Check guard, open the upload as a stream and hand it to the data-sheet
 * service.
 */
using Talvetix.Application.Abstractions;
using Talvetix.Application.DTOs;
using Talvetix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;

namespace Talvetix.Api.Controllers;

/// <summary>
/// Valve Data Sheet: downloads the blank template, previews an uploaded data sheet and imports it.
/// </summary>
[ApiController]
[Route("api/data-sheet")]
public class DataSheetController : ControllerBase
{
    private readonly DataSheetService _sheets;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; RequestSizeLimit applies this to the whole request
    /// body, so multipart framing counts against the limit too.
    /// </summary>
    private const long MaxBytes = 10 * 1024 * 1024; // 10 MB

    public DataSheetController(DataSheetService sheets) => _sheets = sheets;

    [HttpGet("template")]
    public IActionResult Template()
        => File(_sheets.Template(),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "Data-Sheet-Template.xlsx");

    /// <summary>Previous data-sheet uploads.</summary>
    [HttpGet("uploads")]
    public Task<List<DataSheetUploadDto>> History(CancellationToken ct) => _sheets.HistoryAsync(ct);

    [HttpPost("preview")]
    [Authorize(Policy = Policies.CanEdit)]
    [RequestSizeLimit(MaxBytes)]
    public async Task<DataSheetPreview> Preview(IFormFile file, CancellationToken ct)
    {
        Check(file);
        await using var s = file.OpenReadStream();
        return await _sheets.PreviewAsync(s, file.FileName, ct);
    }

    [HttpPost("import")]
    [Authorize(Policy = Policies.CanEdit)]
    [RequestSizeLimit(MaxBytes)]
    public async Task<DataSheetImportResult> Import(IFormFile file, CancellationToken ct)
    {
        Check(file);
        await using var s = file.OpenReadStream();
        // Path.GetFileName keeps only the last segment of the client-supplied name, so
        // "uploads/Sheet.xlsx" is passed on as "Sheet.xlsx".
        return await _sheets.ImportAsync(s, Path.GetFileName(file.FileName), ct);
    }

    private static void Check(IFormFile file)
    {
        if (file is null || file.Length == 0)
            throw new AppException("Choose the Data Sheet Excel file.");
        // Accepts names ending in .xlsx or .xlsm in any case, so Sheet.XLSM passes while Sheet.xls
        // and Sheet.csv are rejected; only the name is checked here.
        if (!file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
            && !file.FileName.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase))
            throw new AppException("Upload an .xlsx file (save older .xls files as .xlsx first).");
    }
}
