namespace Talvetix.Application.DTOs;

/// <summary>
/// Preview of parsed data BEFORE saving (for user review)
/// </summary>
public record DataSheetPreview(
    string FileName,
    int SalesOrders,
    int ValidRows,
    int ErrorRows,
    List<DataSheetRow> Rows
);

/// <summary>
/// Result of actual import operation
/// </summary>
public record DataSheetImportResult(
    int UploadId,
    int SalesOrdersCreated,
    int SalesOrdersUpdated,
    int LinesImported,
    List<string> Messages,
    List<int> SalesOrderIds
);

/// <summary>
/// Historical record of data sheet uploads
/// </summary>
public record DataSheetUploadDto(
    int Id,
    string FileName,
    int RowsTotal,
    int RowsImported,
    int SalesOrdersCreated,
    int SalesOrdersUpdated,
    string? Messages,
    DateTime CreatedAt,
    string UploadedBy
);
