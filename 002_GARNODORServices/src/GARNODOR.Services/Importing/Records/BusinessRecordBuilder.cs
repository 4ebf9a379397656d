/*
 * Turns CSV rows into BusinessRecord objects by position: cell i of a row goes to the field named
 * by mapping i. BuildRecordsFromFileAsync streams the whole file on a worker thread, skipping the
 * header and reporting progress. BuildRecords does the same for preview rows already in memory.
 * After a row's values are applied, CompleteNames runs on the record.
 */
using GARNODOR.Core.Importing.Mapping;
using GARNODOR.Core.Importing.Preview;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Services.Importing.Csv;

namespace GARNODOR.Services.Importing.Records;

public class BusinessRecordBuilder : IBusinessRecordBuilder
{
    private readonly ICsvStreamReader csvStreamReader;

    public BusinessRecordBuilder(ICsvStreamReader csvStreamReader)
    {
        this.csvStreamReader = csvStreamReader;
    }

    public Task<List<BusinessRecord>> BuildRecordsFromFileAsync(
        string filePath,
        string delimiter,
        IEnumerable<ColumnMappingResult> mappings,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Copied to a list before the background task starts, so adding or removing mappings in
        // the caller's collection later does not affect the build. The list is indexed by column
        // position.
        List<ColumnMappingResult> mappingList = mappings.ToList();

        // Moves streaming and parsing off the calling thread. The token can stop the task before
        // it starts and is also passed to the reader.
        return Task.Run(
            async () =>
            {
                List<BusinessRecord> records = new();

                int processed = 0;

                await foreach (CsvStreamRecord row in csvStreamReader.ReadAsync(filePath, delimiter, cancellationToken))
                {
                    // Checked for every row as well as inside the reader, so cancellation ends the
                    // build with an OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Skip the header row itself.
                    if (row.RowNumber == 1)
                    {
                        // Record 1 is the first non-blank record, and it is treated as the header
                        // whatever it contains.
                        continue;
                    }

                    // SourceRowNumber keeps the file's record number so validation issues can
                    // point back to it; the first data record is 2.
                    BusinessRecord record = new()
                    {
                        SourceRowNumber = row.RowNumber
                    };

                    for (int i = 0; i < row.Values.Count; i++)
                    {
                        // Cells beyond the number of mappings are ignored. When a row has fewer
                        // cells than mappings, the remaining fields keep their defaults.
                        if (i >= mappingList.Count)
                        {
                            continue;
                        }

                        ColumnMappingResult mapping = mappingList[i];

                        // A blank target key means the column is skipped.
                        if (string.IsNullOrWhiteSpace(mapping.TargetFieldKey))
                        {
                            continue;
                        }

                        // Cells are trimmed, and a null cell becomes empty.
                        string value = row.Values[i]?.Trim() ?? "";

                        ApplyValue(record, mapping.TargetFieldKey, value);
                    }

                    // Runs after every mapped value for the row has been applied.
                    record.CompleteNames();

                    records.Add(record);

                    processed++;

                    // Progress every 500 records, then once more with the final count. A
                    // 1,200-record file therefore reports 500, 1000 and 1200.
                    if (processed % 500 == 0)
                    {
                        progress?.Report(processed);
                    }
                }

                progress?.Report(processed);

                return records;
            },
            cancellationToken);
    }

    /// <summary>
    /// Applies the same mapping as the file path, but to preview rows. There is no header skip, no
    /// progress and no cancellation, and every given row becomes a record.
    /// </summary>
    public List<BusinessRecord> BuildRecords(
        IEnumerable<PreviewRow> previewRows,
        IEnumerable<ColumnMappingResult> mappings)
    {
        List<ColumnMappingResult> mappingList = mappings.ToList();

        List<BusinessRecord> records = new();

        foreach (PreviewRow previewRow in previewRows)
        {
            BusinessRecord record = new()
            {
                SourceRowNumber = previewRow.RowNumber
            };

            for (int i = 0; i < previewRow.Cells.Count; i++)
            {
                if (i >= mappingList.Count)
                {
                    continue;
                }

                ColumnMappingResult mapping = mappingList[i];

                if (string.IsNullOrWhiteSpace(mapping.TargetFieldKey))
                {
                    continue;
                }

                string value = previewRow.Cells[i]?.Trim() ?? "";

                ApplyValue(record, mapping.TargetFieldKey, value);
            }

            record.CompleteNames();

            records.Add(record);
        }

        return records;
    }

    /// <summary>
    /// Maps a field key to its property by exact, case-sensitive name. An unknown key is ignored,
    /// and a later column mapped to the same key overwrites an earlier one.
    /// </summary>
    private static void ApplyValue(
        BusinessRecord record,
        string fieldKey,
        string value)
    {
        switch (fieldKey)
        {
            case "BusinessName":
                record.BusinessName = value;
                break;

            case "RecordType":
                record.RecordType = value;
                break;

            case "Status":
                record.Status = value;
                break;

            case "CrmStatus":
                record.CrmStatus = value;
                break;

            case "FirstName":
                record.FirstName = value;
                break;

            case "LastName":
                record.LastName = value;
                break;

            case "Birthday":
                record.Birthday = value;
                break;

            case "Anniversary":
                record.Anniversary = value;
                break;

            case "RenewalDate":
                record.RenewalDate = value;
                break;

            case "Address":
                record.Address = value;
                break;

            case "City":
                record.City = value;
                break;

            case "Province":
                record.Province = value;
                break;

            case "PostalCode":
                record.PostalCode = value;
                break;

            case "Phone":
                record.Phone = value;
                break;

            case "Email":
                record.Email = value;
                break;

            case "Website":
                record.Website = value;
                break;

            case "Industry":
                record.Industry = value;
                break;

            case "RegistrationDate":
                record.RegistrationDate = value;
                break;

            case "BusinessNumber":
                record.BusinessNumber = value;
                break;

            case "CorporationNumber":
                record.CorporationNumber = value;
                break;

            case "Country":
                record.Country = value;
                break;

            case "ContactPerson":
                record.ContactPerson = value;
                break;

            case "MobileNo":
                record.MobileNo = value;
                break;

            case "FaxNo":
                record.FaxNo = value;
                break;

            case "Other1":
                record.Other1 = value;
                break;

            case "Other2":
                record.Other2 = value;
                break;

            case "Other3":
                record.Other3 = value;
                break;

            case "YouTube":
                record.YouTube = value;
                break;

            case "Facebook":
                record.Facebook = value;
                break;

            case "WhatsApp":
                record.WhatsApp = value;
                break;

            case "Instagram":
                record.Instagram = value;
                break;

            case "XTwitter":
                record.XTwitter = value;
                break;

            case "LinkedIn":
                record.LinkedIn = value;
                break;

            case "TikTok":
                record.TikTok = value;
                break;

            case "WeChat":
                record.WeChat = value;
                break;

            case "Threads":
                record.Threads = value;
                break;
        }
    }
}
