/*
 * Positional record for one heat sheet; with-expression copies share the same mutable Lines list
 * instance.
 */
using System.Collections.Generic;

namespace Talvetix.Application.DTOs
{
    public record HeatSheetDto(
        int SalesOrderId,
        string SoNumber,
        string CustomerName,
        PartDto Part,
        string PrerequisiteName,
        List<HeatSheetLine> Lines);
}
